/*
 * Maps presets and preset collections between the core model and DTOs. Loading a collection
 * converts each preset on its own: a FormatException or ArgumentException from one preset becomes
 * a warning and that preset is skipped. A default preset id that exists among the loaded presets
 * is then chosen. Legacy profile palette references are rewritten to a fixed file reference with a
 * warning. File and inline palette sources convert one to one, with inline palettes going through
 * PaletteConverter.
 */
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Formats.Dto;
namespace PSet.Formats.Conversion;
/// <summary>
/// プリセット DTO（<see cref="PresetDto"/> / <see cref="PresetPaletteSourceDto"/>）と
/// 中核モデルの <see cref="Preset"/> / <see cref="PresetCollection"/> /
/// <see cref="PresetPaletteSource"/> の相互変換を行う。
/// </summary>
public static class PresetConverter
{
    /// <summary>標準パレットの参照先。旧「プロファイル参照」の読み替え先。</summary>
    private const string StandardPaletteFileName = "palettes/pc8801_digital8.psetpal";

    /// <summary>プリセット 1 件を DTO に変換する。</summary>
    public static PresetDto ToDto(Preset preset)
    {
        // DotAspect is stored as enum text and read back with Enum.Parse, which throws
        // ArgumentException for an unknown or null name.
        return new PresetDto
        {
            Id = preset.Id,
            Name = preset.Name,
            Canvas = new CanvasDto
            {
                Width = preset.CanvasWidth,
                Height = preset.CanvasHeight,
            },
            DotAspect = preset.DotAspect.ToString(),
            Palette = ToPaletteSourceDto(preset.Palette),
            GuideGrid = new GuideGridDto
            {
                X = preset.GuideGridX,
                Y = preset.GuideGridY,
            },
        };
    }

    /// <summary>プリセット 1 件の DTO をモデルに変換する。</summary>
    public static Preset FromDto(PresetDto dto) => FromDto(dto, null);

    /// <summary>
    /// プリセット 1 件の DTO をモデルに変換する。プロファイル参照は標準パレットの参照へ読み替え、
    /// <paramref name="warnings"/> が渡されていれば警告を積む。
    /// </summary>
    private static Preset FromDto(PresetDto dto, List<string>? warnings)
        => new()
        {
            Id = dto.Id,
            Name = dto.Name,
            CanvasWidth = dto.Canvas.Width,
            CanvasHeight = dto.Canvas.Height,
            DotAspect = Enum.Parse<DotAspect>(dto.DotAspect),
            Palette = FromPaletteSourceDto(dto.Palette, dto.Name, warnings),
            GuideGridX = dto.GuideGrid.X,
            GuideGridY = dto.GuideGrid.Y,
        };

    /// <summary>
    /// DTO 列をモデルのコレクションに変換する。個々のプリセットの解析に失敗した場合は警告を残して
    /// 当該プリセットを読み飛ばす。
    /// </summary>
    public static PresetCollection FromFileDto(PresetsFileDto dto, List<string> warnings)
    {
        var collection = new PresetCollection();
        foreach (var presetDto in dto.Presets)
        {
            try
            {
                // Caught failures include Enum.Parse errors and GUID or color parse errors inside
                // inline palettes. Other exceptions, such as NotSupportedException for an unknown
                // palette source DTO, still abort the whole load.
                collection.Presets.Add(FromDto(presetDto, warnings));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException)
            {
                warnings.Add(
                    $"プリセット '{presetDto.Name}' ('{presetDto.Id}') を読み込めませんでした（{ex.Message}）。");
            }
        }
        // The default is resolved after loading, so an id that points to a skipped or absent
        // preset falls back to the first loaded preset, or to null when none loaded.
        collection.DefaultPresetId =
            ResolveDefaultPresetId(dto.DefaultPresetId, collection);
        return collection;
    }

    /// <summary>モデルのコレクションを DTO 列に変換する。</summary>
    public static PresetsFileDto ToFileDto(PresetCollection collection)
    {
        // The default id is written as it is, with no check that it matches a preset in the
        // collection.
        var dto = new PresetsFileDto
        {
            DefaultPresetId = collection.DefaultPresetId,
        };
        foreach (var preset in collection.Presets)
        {
            dto.Presets.Add(ToDto(preset));
        }
        return dto;
    }

    private static string? ResolveDefaultPresetId(
        string? defaultPresetId, PresetCollection collection)
    {
        // String equality here is ordinal, so ids that differ only in case do not match.
        if (defaultPresetId is not null && ContainsId(collection, defaultPresetId))
        {
            return defaultPresetId;
        }
        // For example, loaded presets [a, b] with a stored default "x" resolve to "a".
        return collection.Presets.Count > 0 ? collection.Presets[0].Id : null;
    }

    private static bool ContainsId(PresetCollection collection, string id)
    {
        foreach (var item in collection.Presets)
        {
            if (item.Id == id)
                return true;
        }
        return false;
    }

    /// <summary>
    /// プリセットのパレット参照を DTO（<see cref="PresetPaletteSourceDto"/>）に変換する。
    /// </summary>
    private static PresetPaletteSourceDto ToPaletteSourceDto(PresetPaletteSource source)
        => source switch
        {
            FilePaletteSource file => new FilePaletteSourceDto { Path = file.Path },
            InlinePaletteSource inline => new InlinePaletteSourceDto { Palette = PaletteConverter.ToDto(inline.Palette) },
            _ => throw new NotSupportedException($"Unknown preset palette source type: {source.GetType()}."),
        };

    /// <summary>
    /// パレット参照 DTO を <see cref="PresetPaletteSource"/> に変換する。
    /// プロファイル参照は標準パレットの参照へ読み替える。
    /// </summary>
    private static PresetPaletteSource FromPaletteSourceDto(
        PresetPaletteSourceDto dto, string presetName, List<string>? warnings)
        => dto switch
        {
            ProfilePaletteSourceDto => MigrateLegacyProfileSource(presetName, warnings),
            FilePaletteSourceDto file => new FilePaletteSource { Path = file.Path },
            InlinePaletteSourceDto inline => new InlinePaletteSource { Palette = PaletteConverter.FromDto(inline.Palette) },
            _ => throw new NotSupportedException($"Unknown preset palette source DTO type: {dto.GetType()}."),
        };

    /// <summary>
    /// 旧「プロファイル参照」を標準パレットのファイル参照へ読み替え、
    /// <paramref name="warnings"/> が渡されていれば警告を積む。
    /// </summary>
    private static FilePaletteSource MigrateLegacyProfileSource(
        string presetName, List<string>? warnings)
    {
        // The warning is added only when a list is given. The public FromDto(PresetDto) passes
        // null, so single-preset conversions change the reference without a warning.
        warnings?.Add(
            $"プリセット '{presetName}' はプロファイル参照（kind: \"profile\"）のため、標準パレットの参照へ読み替えました。");
        return new FilePaletteSource { Path = StandardPaletteFileName };
    }
}
