/*
 * Copies window and panel layout between LayoutSettings and its DTO field by field, in both
 * directions. This covers the main window, right panel width, panel visibility, floating panels,
 * panel heights, preview window and timeline window. Nothing is clamped or validated here; values
 * pass through as they are. The preview zoom choice is the one field stored as text: its enum name
 * is written out and parsed back on load. The private ToDto and FromDto overloads handle the three
 * floating panels, which share one shape.
 */
using PSet.Core.Services;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>レイアウト設定 ⇔ <see cref="LayoutSettingsDto"/> の変換（DOC-03 3.7）。</summary>
public static class LayoutConverter
{
    /// <summary>
    /// The zoom choice is written with Enum.ToString, which gives the member name such as "Fit", so
    /// the DTO holds text rather than a number.
    /// </summary>
    public static LayoutSettingsDto ToDto(LayoutSettings layout) => new()
    {
        MainWindow = new MainWindowLayoutDto
        {
            Left = layout.MainWindow.Left,
            Top = layout.MainWindow.Top,
            Width = layout.MainWindow.Width,
            Height = layout.MainWindow.Height,
            Maximized = layout.MainWindow.Maximized
        },
        RightPanelWidth = layout.RightPanelWidth,
        PanelVisibility = new PanelVisibilityDto
        {
            Layer = layout.PanelVisibility.Layer,
            Palette = layout.PanelVisibility.Palette,
            Pattern = layout.PanelVisibility.Pattern
        },
        FloatingPanels = new FloatingPanelLayoutsDto
        {
            Layer = ToDto(layout.FloatingPanels.Layer),
            Palette = ToDto(layout.FloatingPanels.Palette),
            Pattern = ToDto(layout.FloatingPanels.Pattern)
        },
        PanelHeights = new PanelHeightsDto
        {
            Palette = layout.PanelHeights.Palette,
            Pattern = layout.PanelHeights.Pattern
        },
        PreviewWindow = new PreviewWindowLayoutDto
        {
            Left = layout.PreviewWindow.Left,
            Top = layout.PreviewWindow.Top,
            Width = layout.PreviewWindow.Width,
            Height = layout.PreviewWindow.Height,
            Visible = layout.PreviewWindow.Visible,
            Topmost = layout.PreviewWindow.Topmost,
            ZoomChoice = layout.PreviewWindow.ZoomChoice.ToString()
        },
        TimelineWindow = new TimelineWindowLayoutDto
        {
            Left = layout.TimelineWindow.Left,
            Top = layout.TimelineWindow.Top,
            Width = layout.TimelineWindow.Width,
            Height = layout.TimelineWindow.Height,
            Visible = layout.TimelineWindow.Visible,
            Topmost = layout.TimelineWindow.Topmost,
            Docked = layout.TimelineWindow.Docked,
            DockHeight = layout.TimelineWindow.DockHeight
        }
    };

    /// <summary>
    /// Enum.TryParse is case-sensitive here and also accepts numeric strings. Text it cannot parse,
    /// such as a misspelled name, falls back to Fit instead of failing the load.
    /// </summary>
    public static LayoutSettings FromDto(LayoutSettingsDto dto) => new()
    {
        MainWindow = new MainWindowLayout
        {
            Left = dto.MainWindow.Left,
            Top = dto.MainWindow.Top,
            Width = dto.MainWindow.Width,
            Height = dto.MainWindow.Height,
            Maximized = dto.MainWindow.Maximized
        },
        RightPanelWidth = dto.RightPanelWidth,
        PanelVisibility = new PanelVisibility
        {
            Layer = dto.PanelVisibility.Layer,
            Palette = dto.PanelVisibility.Palette,
            Pattern = dto.PanelVisibility.Pattern
        },
        FloatingPanels = new FloatingPanelLayouts
        {
            Layer = FromDto(dto.FloatingPanels.Layer),
            Palette = FromDto(dto.FloatingPanels.Palette),
            Pattern = FromDto(dto.FloatingPanels.Pattern)
        },
        PanelHeights = new PanelHeights
        {
            Palette = dto.PanelHeights.Palette,
            Pattern = dto.PanelHeights.Pattern
        },
        PreviewWindow = new PreviewWindowLayout
        {
            Left = dto.PreviewWindow.Left,
            Top = dto.PreviewWindow.Top,
            Width = dto.PreviewWindow.Width,
            Height = dto.PreviewWindow.Height,
            Visible = dto.PreviewWindow.Visible,
            Topmost = dto.PreviewWindow.Topmost,
            ZoomChoice = Enum.TryParse<PreviewZoomChoice>(dto.PreviewWindow.ZoomChoice, out var zoom)
                ? zoom : PreviewZoomChoice.Fit
        },
        TimelineWindow = new TimelineWindowLayout
        {
            Left = dto.TimelineWindow.Left,
            Top = dto.TimelineWindow.Top,
            Width = dto.TimelineWindow.Width,
            Height = dto.TimelineWindow.Height,
            Visible = dto.TimelineWindow.Visible,
            Topmost = dto.TimelineWindow.Topmost,
            Docked = dto.TimelineWindow.Docked,
            DockHeight = dto.TimelineWindow.DockHeight
        }
    };

    /// <summary>
    /// Copies the five floating, position and size fields of one floating panel; the overload is
    /// chosen by parameter type.
    /// </summary>
    private static FloatingPanelLayoutDto ToDto(FloatingPanelLayout layout) => new()
    {
        Floating = layout.Floating,
        Left = layout.Left,
        Top = layout.Top,
        Width = layout.Width,
        Height = layout.Height
    };

    /// <summary>
    /// Mirror of the private ToDto, used for the layer, palette and pattern panels alike.
    /// </summary>
    private static FloatingPanelLayout FromDto(FloatingPanelLayoutDto dto) => new()
    {
        Floating = dto.Floating,
        Left = dto.Left,
        Top = dto.Top,
        Width = dto.Width,
        Height = dto.Height
    };
}
