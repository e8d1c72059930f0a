/*
 * Maps editor presets to and from their saved DTO shape, one preset at a time through ToDto and
 * FromDto, and a whole file through ToFileDto and FromFileDto. Loading goes FromFileDto → private
 * FromDto → FromPaletteSourceDto. A shared warnings list is passed down that path, so a legacy
 * profile palette reference or an unreadable preset is reported instead of ending the load. After
 * every preset has been tried, the default preset id is resolved against the presets that actually
 * loaded. Saving is the plain reverse, and palette sources are dispatched by their concrete type
 * in both directions.
 */
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// プリセットファイル（<c>.psetpresets</c>）DTOとドメインオブジェクト（<see cref="Preset"/>）の変換。
/// DOC-03 §4.12.2・§4.12.3 に対応する。
/// </summary>
public static class PresetConverter
{
    // 旧kind: "profile" のパレット参照を読み替える先の標準パレットファイル。
    private const string StandardPaletteFileName = "palettes/pc8801_digital8.psetpal";

    /// <summary>
    /// Writes the dot aspect as its enum member name, which FromDto reads back with Enum.Parse;
    /// canvas size and guide grid are copied field for field.
    /// </summary>
    public static PresetDto ToDto(Preset preset)
    {
        return new PresetDto
        {
            Id = preset.Id,
            Name = preset.Name,
            Canvas = new CanvasDto
            {
                Width = preset.CanvasWidth,
                Height = preset.CanvasHeight
            },
            DotAspect = preset.DotAspect.ToString(),
            Palette = ToPaletteSourceDto(preset.Palette),
            GuideGrid = new GuideGridDto
            {
                X = preset.GuideGridX,
                Y = preset.GuideGridY
            }
        };
    }

    public static Preset FromDto(PresetDto dto)
    {
        // 警告集合が不要な呼び出し元（テスト等）向けの省略オーバーロード。
        return FromDto(dto, warnings: null);
    }

    // FromFileDto から呼ばれる DTO→プリセット変換。旧kind: "profile"の
    // パレット参照は warnings が非nullのときだけ「フォールバック」警告を足す。
    private static Preset FromDto(PresetDto dto, List<string>? warnings)
    {
        // Enum.Parse throws ArgumentException for a dot aspect name that is not a DotAspect
        // member, and FromFileDto catches that to skip this preset; the preset name is passed
        // along so a migration warning can say which preset it touched.
        return new Preset
        {
            Id = dto.Id,
            Name = dto.Name,
            CanvasWidth = dto.Canvas.Width,
            CanvasHeight = dto.Canvas.Height,
            DotAspect = Enum.Parse<DotAspect>(dto.DotAspect),
            Palette = FromPaletteSourceDto(dto.Palette, dto.Name, warnings),
            GuideGridX = dto.GuideGrid.X,
            GuideGridY = dto.GuideGrid.Y
        };
    }

    /// <summary>
    /// プリセットファイル全体のDTOから <see cref="PresetCollection"/> を復元する。
    /// <para>
    /// 既定プリセットIdの解決（DOC-03 §4.12.1：指定があり該当プリセットが存在すればそれ、
    /// 存在しなければ一覧の先頭プリセットへフォールバックする。一覧が空なら既定プリセットは
    /// ない＝null）もここで行う。
    /// </para>
    /// </summary>
    public static PresetCollection FromFileDto(PresetsFileDto dto, List<string> warnings)
    {
        PresetCollection collection = new PresetCollection();
        foreach (PresetDto presetDto in dto.Presets)
        {
            // Only FormatException and ArgumentException are caught, so any other exception, such
            // as the NotSupportedException for an unknown palette source DTO type, escapes and
            // ends the whole file load.
            try
            {
                // 読み込めないプリセットは警告を追加してスキップし、残りの読み込みを続ける。
                collection.Presets.Add(FromDto(presetDto, warnings));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                warnings.Add($"プリセット '{presetDto.Name}' ('{presetDto.Id}') を読み込めませんでした（{ex.Message}）。");
            }
        }

        // Resolving after the loop means a default id that named a skipped preset falls back to
        // the first preset that did load.
        collection.DefaultPresetId = ResolveDefaultPresetId(dto.DefaultPresetId, collection);
        return collection;
    }

    /// <summary>
    /// プリセットコレクション全体を、ファイルへ書き出すDTO（<see cref="PresetsFileDto"/>）へ変換する。
    /// </summary>
    /// <remarks>
    /// 読み込み経路の<see cref="FromFileDto"/>と対称に、ドメイン（<see cref="PresetCollection"/>）→
    /// DTO の変換をここに置く。
    /// </remarks>
    public static PresetsFileDto ToFileDto(PresetCollection collection)
    {
        // The default id is written as stored, without the resolution FromFileDto applies on load,
        // and presets keep their collection order.
        PresetsFileDto dto = new PresetsFileDto
        {
            DefaultPresetId = collection.DefaultPresetId
        };
        foreach (Preset preset in collection.Presets)
        {
            dto.Presets.Add(ToDto(preset));
        }
        return dto;
    }

    /// <summary>
    /// 既定プリセットIdを解決する（DOC-03 §4.12.1）。
    /// </summary>
    private static string? ResolveDefaultPresetId(string? defaultPresetId, PresetCollection collection)
    {
        if (defaultPresetId is not null && ContainsId(collection, defaultPresetId))
        {
            return defaultPresetId;
        }
        // Example: with presets a and b, a default of 'c' or null gives 'a', a default of 'b'
        // gives 'b', and an empty collection gives null; no warning is added for this fallback.
        return collection.Presets.Count > 0 ? collection.Presets[0].Id : null;
    }

    // 指定Idのプリセットが含まれるかを、見つかった時点で走査を止めて判定する。
    private static bool ContainsId(PresetCollection collection, string id)
    {
        foreach (Preset preset in collection.Presets)
        {
            // Ordinal string equality; with duplicate ids the first match is enough to answer
            // true.
            if (preset.Id == id)
            {
                return true;
            }
        }
        return false;
    }

    private static PresetPaletteSourceDto ToPaletteSourceDto(PresetPaletteSource source)
    {
        // Only file and inline sources can be written, and there is no branch back to the profile
        // kind, so a migrated preset is saved as a file reference.
        return source switch
        {
            FilePaletteSource file => new FilePaletteSourceDto { Path = file.Path },
            InlinePaletteSource inline => new InlinePaletteSourceDto { Palette = PaletteConverter.ToDto(inline.Palette) },
            _ => throw new NotSupportedException($"Unknown preset palette source type: {source.GetType()}.")
        };
    }

    // kind: "profile" は旧形式の残骸のため、標準パレットの参照へフォールバックし、
    // 警告を出す（DOC-03 §4.12.3）。
    private static PresetPaletteSource FromPaletteSourceDto(PresetPaletteSourceDto dto, string presetName, List<string>? warnings)
    {
        // The profile case is matched on its type alone because its contents are dropped in favour
        // of the standard palette path.
        return dto switch
        {
            ProfilePaletteSourceDto => MigrateLegacyProfileSource(presetName, warnings),
            FilePaletteSourceDto file => new FilePaletteSource { Path = file.Path },
            InlinePaletteSourceDto inline => new InlinePaletteSource { Palette = PaletteConverter.FromDto(inline.Palette) },
            _ => throw new NotSupportedException($"Unknown preset palette source DTO type: {dto.GetType()}.")
        };
    }

    private static FilePaletteSource MigrateLegacyProfileSource(string presetName, List<string>? warnings)
    {
        // The public FromDto passes null warnings, so on that path the migration happens with no
        // message.
        warnings?.Add($"プリセット '{presetName}' はプロファイル参照（kind: \"profile\"）のため、標準パレットの参照へ読み替えました。");
        return new FilePaletteSource
        {
            Path = StandardPaletteFileName
        };
    }
}
