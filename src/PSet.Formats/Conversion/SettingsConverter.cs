/*
 * Maps settings.json DTOs to AppSettings and back, including the CRT filter with its three stored
 * presets and the separate state of each tool. Loading and saving use matching private pairs
 * (CrtFilterFromDto/CrtFilterToDto, ToolStateFromDto/ToolStateToDto and the two CRT value
 * overloads), and the public FromDto and ToDto call them. Loading is strict for some fields and
 * lenient for others. Top-level enum names go through Enum.Parse and colors through
 * RgbColorText.Parse, both of which throw on bad text. Tool-state enums fall back to defaults
 * instead, and the language falls back to Automatic.
 */
using PSet.Core.Imaging;
using PSet.Core.Services;
using PSet.Core.Tools;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// <c>settings.json</c>（DOC-03 §4.8.2）DTOと、Coreの <see cref="AppSettings"/> を相互変換する
/// 静的ヘルパー群。ファイルI/Oには触れず、値の写像のみを行う。
/// </summary>
public static class SettingsConverter
{
    /// <summary>
    /// Text forms of AppLanguage, written by LanguageToText and matched case-insensitively by
    /// LanguageFromText.
    /// </summary>
    private const string LanguageAuto = "auto";
    private const string LanguageJapanese = "ja";
    private const string LanguageEnglish = "en";

    /// <summary>
    /// <see cref="AppSettingsDto"/> → <see cref="AppSettings"/>。
    /// </summary>
    public static AppSettings FromDto(AppSettingsDto dto)
    {
        // Enum.Parse is case-sensitive and throws ArgumentException on an unknown fill neighbor
        // mode or background kind, and a malformed color throws FormatException, so one bad field
        // fails the whole conversion. A missing crtFilter section gives default filter settings,
        // while a missing toolState stays null so ToDto writes it back as null.
        AppSettings settings = new AppSettings
        {
            Language = LanguageFromText(dto.Language),
            UndoLimit = dto.UndoLimit,
            DefaultBrushSize = dto.DefaultBrushSize,
            DefaultEraserSize = dto.DefaultEraserSize,
            FillNeighborMode = Enum.Parse<FillNeighborhood>(dto.FillNeighborMode),
            ShowDotGridByDefault = dto.ShowDotGridByDefault,
            PreviewBackground = new PreviewBackgroundSettings
            {
                Kind = Enum.Parse<PreviewBackgroundKind>(dto.PreviewBackground.Kind),
                Color = RgbColorText.Parse(dto.PreviewBackground.Color)
            },
            CanvasBackground = new CanvasBackgroundSettings
            {
                Kind = Enum.Parse<PreviewBackgroundKind>(dto.CanvasBackground.Kind),
                Color = RgbColorText.Parse(dto.CanvasBackground.Color)
            },
            CrtFilter = dto.CrtFilter is { } crtFilterDto ? CrtFilterFromDto(crtFilterDto) : new CrtFilterSettings(),
            WarnOnLargeReferenceImages = dto.WarnOnLargeReferenceImages,
            ToolState = dto.ToolState is { } toolStateDto ? ToolStateFromDto(toolStateDto) : null
        };

        // 最近使ったファイルは最大10件までに打ち切って取り込む。
        // The limit is checked before each add, so the loop stops once RecentFiles holds 10
        // entries; from an empty list, 12 saved files keep the first 10 and drop the last 2.
        foreach (string fileName in dto.RecentFiles)
        {
            if (settings.RecentFiles.Count >= AppSettings.MaxRecentFiles)
            {
                break;
            }
            settings.RecentFiles.Add(fileName);
        }
        return settings;
    }

    /// <summary>
    /// <see cref="CrtFilterDto"/> → <see cref="CrtFilterSettings"/>（3種のプリセット・補助設定
    /// を含む）。現在値は <see cref="CrtFilterValues.Clamp"/> で丸めてから設定する。
    /// </summary>
    private static CrtFilterSettings CrtFilterFromDto(CrtFilterDto dto)
    {
        // Only the current values pass through Clamp; a negative native-height override is raised
        // to 0 (-3 becomes 0), while zero and positive values pass unchanged.
        CrtFilterSettings settings = new CrtFilterSettings
        {
            IsEnabled = dto.Enabled,
            Values = FromDto(dto.Values).Clamp(),
            SmoothstepEnabled = dto.SmoothstepEnabled,
            ScanlineNativeHeightOverride = Math.Max(0, dto.ScanlineNativeHeightOverride)
        };
        // The three presets are handed to SavePreset just as they are read from the DTO.
        settings.SavePreset(CrtPreset.Weak, FromDto(dto.Presets.Weak));
        settings.SavePreset(CrtPreset.Medium, FromDto(dto.Presets.Medium));
        settings.SavePreset(CrtPreset.Strong, FromDto(dto.Presets.Strong));
        return settings;
    }

    public static AppLanguage LanguageFromText(string text)
    {
        // The static string.Equals returns false for null, so a null, empty, 'auto' or unknown
        // code all map to Automatic, while 'JA' still matches Japanese.
        if (string.Equals(text, LanguageJapanese, StringComparison.OrdinalIgnoreCase))
        {
            return AppLanguage.Japanese;
        }
        if (string.Equals(text, LanguageEnglish, StringComparison.OrdinalIgnoreCase))
        {
            return AppLanguage.English;
        }
        return AppLanguage.Automatic;
    }

    /// <summary>
    /// <see cref="CrtFilterSettings"/> → <see cref="CrtFilterDto"/>（プリセット・補助設定
    /// を含む）。<see cref="ToDto(AppSettings)"/>から呼ばれる。
    /// </summary>
    private static CrtFilterDto CrtFilterToDto(CrtFilterSettings settings)
    {
        // Presets are read with GetPreset under the same three keys CrtFilterFromDto stores them
        // under, so a load followed by a save keeps each one in its place.
        return new CrtFilterDto
        {
            Enabled = settings.IsEnabled,
            Values = ToDto(settings.Values),
            SmoothstepEnabled = settings.SmoothstepEnabled,
            ScanlineNativeHeightOverride = settings.ScanlineNativeHeightOverride,
            Presets = new CrtPresetsDto
            {
                Weak = ToDto(settings.GetPreset(CrtPreset.Weak)),
                Medium = ToDto(settings.GetPreset(CrtPreset.Medium)),
                Strong = ToDto(settings.GetPreset(CrtPreset.Strong))
            }
        };
    }

    /// <summary>
    /// Enums are written by member name to match the Enum.Parse and Enum.TryParse calls on the load
    /// side, and colors by Rgb24.ToString for RgbColorText.Parse to read back. RecentFiles is
    /// written as a new list, so later changes to the settings list do not change the DTO.
    /// </summary>
    public static AppSettingsDto ToDto(AppSettings settings)
    {
        return new AppSettingsDto
        {
            UndoLimit = settings.UndoLimit,
            Language = LanguageToText(settings.Language),
            DefaultBrushSize = settings.DefaultBrushSize,
            DefaultEraserSize = settings.DefaultEraserSize,
            FillNeighborMode = settings.FillNeighborMode.ToString(),
            ShowDotGridByDefault = settings.ShowDotGridByDefault,
            PreviewBackground = new PreviewBackgroundDto
            {
                Kind = settings.PreviewBackground.Kind.ToString(),
                Color = settings.PreviewBackground.Color.ToString()
            },
            CanvasBackground = new CanvasBackgroundDto
            {
                Kind = settings.CanvasBackground.Kind.ToString(),
                Color = settings.CanvasBackground.Color.ToString()
            },
            CrtFilter = CrtFilterToDto(settings.CrtFilter),
            WarnOnLargeReferenceImages = settings.WarnOnLargeReferenceImages,
            ToolState = settings.ToolState is { } toolState ? ToolStateToDto(toolState) : null,
            RecentFiles = new List<string>(settings.RecentFiles)
        };
    }

    private static string LanguageToText(AppLanguage language)
    {
        // Every language value other than Japanese or English is written as 'auto'.
        return language switch
        {
            AppLanguage.Japanese => LanguageJapanese,
            AppLanguage.English => LanguageEnglish,
            _ => LanguageAuto
        };
    }

    /// <summary>
    /// <see cref="CrtFilterValues"/> → <see cref="CrtFilterValuesDto"/>。
    /// </summary>
    private static CrtFilterValuesDto ToDto(CrtFilterValues values)
    {
        return new CrtFilterValuesDto
        {
            ScanlineStrength = values.ScanlineStrength,
            VignetteStrength = values.VignetteStrength,
            AberrationPx = values.AberrationPx,
            CurvatureAmount = values.CurvatureAmount
        };
    }

    /// <summary>
    /// ツールの状態（<see cref="ToolStateSettings"/>）→ <see cref="ToolStateDto"/>。
    /// ブラシ・消しゴム・パターンスタンプはツールごとに独立した状態を
    /// <see cref="PaintToolStateDto"/> へ写す。
    /// </summary>
    private static ToolStateDto ToolStateToDto(ToolStateSettings toolState)
    {
        // Brush, eraser and pattern stamp each get their own PaintToolStateDto, so their sizes and
        // overwrite options stay independent of one another.
        return new ToolStateDto
        {
            Brush = PaintToolStateToDto(toolState.Brush),
            Eraser = PaintToolStateToDto(toolState.Eraser),
            PatternStamp = PaintToolStateToDto(toolState.PatternStamp),
            Fill = new FillToolStateDto
            {
                Contiguous = toolState.Fill.Contiguous,
                Neighborhood = toolState.Fill.Neighborhood.ToString(),
                SampleAllLayers = toolState.Fill.SampleAllLayers,
                Content = toolState.Fill.Content
            },
            Eyedropper = new EyedropperToolStateDto
            {
                Source = toolState.Eyedropper.Source.ToString()
            }
        };
    }

    private static PaintToolStateDto PaintToolStateToDto(PaintToolStateSettings settings)
    {
        return new PaintToolStateDto
        {
            Size = settings.Size,
            RestrictOverwrite = settings.RestrictOverwrite,
            OverwriteTargetIndex = settings.OverwriteTargetIndex,
            PixelPerfect = settings.PixelPerfect
        };
    }

    /// <summary>
    /// <see cref="ToolStateDto"/> → <see cref="ToolStateSettings"/>。<see cref="ToolStateToDto"/>
    /// と対称の変換。解釈できない列挙名は規定値へ戻す。
    /// </summary>
    private static ToolStateSettings ToolStateFromDto(ToolStateDto dto)
    {
        // Unlike the top-level enums in FromDto, an unknown or null neighborhood or eyedropper
        // name does not throw: TryParse fails and Four or ActiveLayer is used
        // instead.
        return new ToolStateSettings
        {
            Brush = PaintToolStateFromDto(dto.Brush),
            Eraser = PaintToolStateFromDto(dto.Eraser),
            PatternStamp = PaintToolStateFromDto(dto.PatternStamp),
            Fill = new FillToolStateSettings
            {
                Contiguous = dto.Fill.Contiguous,
                Neighborhood = Enum.TryParse(dto.Fill.Neighborhood, out FillNeighborhood neighborhood) ? neighborhood : FillNeighborhood.Four,
                SampleAllLayers = dto.Fill.SampleAllLayers,
                Content = dto.Fill.Content
            },
            Eyedropper = new EyedropperToolStateSettings
            {
                Source = Enum.TryParse(dto.Eyedropper.Source, out EyedropperSource source) ? source : EyedropperSource.ActiveLayer
            }
        };
    }

    private static PaintToolStateSettings PaintToolStateFromDto(PaintToolStateDto dto)
    {
        // Values are copied without range checks, including the overwrite target index.
        return new PaintToolStateSettings
        {
            Size = dto.Size,
            RestrictOverwrite = dto.RestrictOverwrite,
            OverwriteTargetIndex = dto.OverwriteTargetIndex,
            PixelPerfect = dto.PixelPerfect
        };
    }

    /// <summary>
    /// <see cref="CrtFilterValuesDto"/> → <see cref="CrtFilterValues"/>。
    /// </summary>
    private static CrtFilterValues FromDto(CrtFilterValuesDto dto)
    {
        // The constructor takes scanline, vignette, aberration and curvature in that order, the
        // same field order ToDto writes.
        return new CrtFilterValues(dto.ScanlineStrength, dto.VignetteStrength, dto.AberrationPx, dto.CurvatureAmount);
    }
}
