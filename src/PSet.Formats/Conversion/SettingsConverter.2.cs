/*
 * Maps AppSettings to its JSON DTO and back. Enums are stored as their names, colors as "#RRGGBB"
 * text, and the CRT filter and tool state go through matching pairs of private helpers. Loading is
 * strict for some fields: the fill mode, the preview background kind and the background color
 * throw on bad text. Other fields tolerate bad input. Tool-state enums fall back to defaults,
 * current CRT values are clamped, and a negative scanline override becomes 0. Recent files are
 * capped at ten, a missing CRT block gives default CRT settings, and a missing tool state stays
 * null.
 */
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Tools;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// アプリケーション設定の DOC-03 2.2 で定めた JSON DTO 化とその復元を行う static クラス
/// （FUNC-10-1 5.8 <c>AppSettings</c>・DOC-03 2.2）。
/// </summary>
public static class SettingsConverter
{
    /// <summary><see cref="AppSettings"/> を DTO へ変換する。</summary>
    public static AppSettingsDto ToDto(AppSettings settings)
    {
        // RecentFiles is copied into a new list, so the DTO does not share the settings' list. A
        // null ToolState is written as null.
        return new AppSettingsDto
        {
            UndoLimit = settings.UndoLimit,
            DefaultBrushSize = settings.DefaultBrushSize,
            DefaultEraserSize = settings.DefaultEraserSize,
            FillNeighborMode = settings.FillNeighborMode.ToString(),
            ShowDotGridByDefault = settings.ShowDotGridByDefault,
            PreviewBackground = new PreviewBackgroundDto
            {
                Kind = settings.PreviewBackground.Kind.ToString(),
                // 「#RRGGBB」形式の大文字 16 進表記（DOC-03 表記方式）。
                Color = settings.PreviewBackground.Color.ToString(),
            },
            CrtFilter = CrtFilterToDto(settings.CrtFilter),
            WarnOnLargeReferenceImages = settings.WarnOnLargeReferenceImages,
            ToolState = settings.ToolState is { } toolState ? ToolStateToDto(toolState) : null,
            RecentFiles = new List<string>(settings.RecentFiles),
        };
    }

    /// <summary>DTO を <see cref="AppSettings"/> へ復元する。</summary>
    public static AppSettings FromDto(AppSettingsDto dto)
    {
        // Enum.Parse throws on an unrecognized name for FillNeighborMode and
        // PreviewBackground.Kind. The tool-state enums below use TryParse with defaults instead.
        var settings = new AppSettings
        {
            UndoLimit = dto.UndoLimit,
            DefaultBrushSize = dto.DefaultBrushSize,
            DefaultEraserSize = dto.DefaultEraserSize,
            FillNeighborMode = Enum.Parse<FillNeighborhood>(dto.FillNeighborMode),
            ShowDotGridByDefault = dto.ShowDotGridByDefault,
            PreviewBackground = new PreviewBackgroundSettings
            {
                Kind = Enum.Parse<PreviewBackgroundKind>(dto.PreviewBackground.Kind),
                Color = RgbColorText.Parse(dto.PreviewBackground.Color),
            },
            CrtFilter = dto.CrtFilter is { } crtFilter
                ? CrtFilterFromDto(crtFilter)
                : new CrtFilterSettings(),
            WarnOnLargeReferenceImages = dto.WarnOnLargeReferenceImages,
            ToolState = dto.ToolState is { } toolState ? ToolStateFromDto(toolState) : null,
        };

        // The cap counts entries already in settings.RecentFiles and keeps the first ten in DTO
        // order. For example, with 12 entries the last two are dropped.
        foreach (string recentFile in dto.RecentFiles)
        {
            if (settings.RecentFiles.Count >= 10)
            {
                break;
            }

            settings.RecentFiles.Add(recentFile);
        }

        return settings;
    }

    /// <summary>
    /// Presets are always written as the three fixed slots Weak, Medium and Strong, read through
    /// GetPreset.
    /// </summary>
    private static CrtFilterDto CrtFilterToDto(CrtFilterSettings settings)
    {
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
                Strong = ToDto(settings.GetPreset(CrtPreset.Strong)),
            },
        };
    }

    private static CrtFilterSettings CrtFilterFromDto(CrtFilterDto dto)
    {
        // The current values go through Clamp. The scanline override is floored at zero, so -3
        // becomes 0.
        var settings = new CrtFilterSettings
        {
            IsEnabled = dto.Enabled,
            Values = FromDto(dto.Values).Clamp(),
            SmoothstepEnabled = dto.SmoothstepEnabled,
            ScanlineNativeHeightOverride = Math.Max(0, dto.ScanlineNativeHeightOverride),
        };

        // Presets are passed to SavePreset as read, without the Clamp call used on the current
        // values.
        settings.SavePreset(CrtPreset.Weak, FromDto(dto.Presets.Weak));
        settings.SavePreset(CrtPreset.Medium, FromDto(dto.Presets.Medium));
        settings.SavePreset(CrtPreset.Strong, FromDto(dto.Presets.Strong));

        return settings;
    }

    /// <summary>
    /// Copies the four CRT values field by field, with no range checks in either direction.
    /// </summary>
    private static CrtFilterValuesDto ToDto(CrtFilterValues values)
    {
        return new CrtFilterValuesDto
        {
            ScanlineStrength = values.ScanlineStrength,
            VignetteStrength = values.VignetteStrength,
            AberrationPx = values.AberrationPx,
            CurvatureAmount = values.CurvatureAmount,
        };
    }

    private static CrtFilterValues FromDto(CrtFilterValuesDto dto)
    {
        return new CrtFilterValues(
            dto.ScanlineStrength,
            dto.VignetteStrength,
            dto.AberrationPx,
            dto.CurvatureAmount);
    }

    private static ToolStateDto ToolStateToDto(ToolStateSettings toolState)
    {
        return new ToolStateDto
        {
            Brush = ToDto(toolState.Brush),
            Eraser = ToDto(toolState.Eraser),
            PatternStamp = ToDto(toolState.PatternStamp),
            Fill = new FillToolStateDto
            {
                Contiguous = toolState.Fill.Contiguous,
                Neighborhood = toolState.Fill.Neighborhood.ToString(),
                SampleAllLayers = toolState.Fill.SampleAllLayers,
                Content = toolState.Fill.Content,
            },
            Eyedropper = new EyedropperToolStateDto
            {
                Source = toolState.Eyedropper.Source.ToString(),
            },
        };
    }

    /// <summary>
    /// An unrecognized fill neighborhood falls back to Four, and an unrecognized eyedropper source
    /// falls back to TopVisibleComposite. Loading does not fail in either case.
    /// </summary>
    private static ToolStateSettings ToolStateFromDto(ToolStateDto dto)
    {
        return new ToolStateSettings
        {
            Brush = FromDto(dto.Brush),
            Eraser = FromDto(dto.Eraser),
            PatternStamp = FromDto(dto.PatternStamp),
            Fill = new FillToolStateSettings
            {
                Contiguous = dto.Fill.Contiguous,
                Neighborhood = Enum.TryParse(dto.Fill.Neighborhood, out FillNeighborhood neighborhood)
                    ? neighborhood
                    : FillNeighborhood.Four,
                SampleAllLayers = dto.Fill.SampleAllLayers,
                Content = dto.Fill.Content,
            },
            Eyedropper = new EyedropperToolStateSettings
            {
                Source = Enum.TryParse(dto.Eyedropper.Source, out EyedropperSource source)
                    ? source
                    : EyedropperSource.TopVisibleComposite,
            },
        };
    }

    /// <summary>
    /// Size and OverwriteTargetIndex are copied unchanged, without validation in either direction.
    /// </summary>
    private static PaintToolStateDto ToDto(PaintToolStateSettings settings)
    {
        return new PaintToolStateDto
        {
            Size = settings.Size,
            RestrictOverwrite = settings.RestrictOverwrite,
            OverwriteTargetIndex = settings.OverwriteTargetIndex,
        };
    }

    private static PaintToolStateSettings FromDto(PaintToolStateDto dto)
    {
        return new PaintToolStateSettings
        {
            Size = dto.Size,
            RestrictOverwrite = dto.RestrictOverwrite,
            OverwriteTargetIndex = dto.OverwriteTargetIndex,
        };
    }
}
