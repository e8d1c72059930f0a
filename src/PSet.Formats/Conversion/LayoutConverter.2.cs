/*
 * Copies window and panel layout settings between the core LayoutSettings model and its DTO, field
 * by field, in both directions. Only the zoom choice is transformed: it is written as enum text
 * and parsed back, falling back to FormUnit when the stored text is not a recognised value.
 */
using PSet.Core.Services;
using PSet.Formats.Dto;
namespace PSet.Formats.Conversion;
public static class LayoutConverter
{
    /// <summary>
    /// Every nested settings object is read without a null check, so layout and each of its
    /// sub-objects must be non-null. A new DTO graph is built on every call.
    /// </summary>
    public static LayoutSettingsDto ToDto(LayoutSettings layout)
    {
        // ZoomChoice is stored with ToString, which gives the member name for a defined value.
        // That name is what FromDto's Enum.TryParse reads back.
        return new LayoutSettingsDto
        {
            MainWindow = new MainWindowLayoutDto
            {
                Left = layout.MainWindow.Left,
                Top = layout.MainWindow.Top,
                Width = layout.MainWindow.Width,
                Height = layout.MainWindow.Height,
                Maximized = layout.MainWindow.Maximized,
            },
            RightPanelWidth = layout.RightPanelWidth,
            PanelVisibility = new PanelVisibilityDto
            {
                Layer = layout.PanelVisibility.Layer,
                Palette = layout.PanelVisibility.Palette,
                Pattern = layout.PanelVisibility.Pattern,
            },
            PanelHeights = new PanelHeightsDto
            {
                Palette = layout.PanelHeights.Palette,
                Pattern = layout.PanelHeights.Pattern,
            },
            PreviewWindow = new PreviewWindowLayoutDto
            {
                Left = layout.PreviewWindow.Left,
                Top = layout.PreviewWindow.Top,
                Width = layout.PreviewWindow.Width,
                Height = layout.PreviewWindow.Height,
                Visible = layout.PreviewWindow.Visible,
                Topmost = layout.PreviewWindow.Topmost,
                ZoomChoice = layout.PreviewWindow.ZoomChoice.ToString(),
            },
            TimelineWindow = new TimelineWindowLayoutDto
            {
                Left = layout.TimelineWindow.Left,
                Top = layout.TimelineWindow.Top,
                Width = layout.TimelineWindow.Width,
                Height = layout.TimelineWindow.Height,
                Visible = layout.TimelineWindow.Visible,
                Topmost = layout.TimelineWindow.Topmost,
                ZoomChoice = layout.TimelineWindow.ZoomChoice.ToString(),
                PreviewAreaHeight = layout.TimelineWindow.PreviewAreaHeight,
            },
        };
    }

    public static LayoutSettings FromDto(LayoutSettingsDto dto)
    {
        // A null DTO fails at once with ArgumentNullException. The nested DTO objects below are
        // still read without checks.
        _ = dto ?? throw new ArgumentNullException(nameof(dto));
        // Each window's ZoomChoice is parsed on its own. Null, unknown or differently cased text
        // falls back to FormUnit, since this TryParse overload is case-sensitive, so a bad value
        // never stops loading. Numeric text such as "2" is also accepted by Enum.TryParse and maps
        // to that number.
        return new LayoutSettings
        {
            MainWindow = new MainWindowLayout
            {
                Left = dto.MainWindow.Left,
                Top = dto.MainWindow.Top,
                Width = dto.MainWindow.Width,
                Height = dto.MainWindow.Height,
                Maximized = dto.MainWindow.Maximized,
            },
            RightPanelWidth = dto.RightPanelWidth,
            PanelVisibility = new PanelVisibility
            {
                Layer = dto.PanelVisibility.Layer,
                Palette = dto.PanelVisibility.Palette,
                Pattern = dto.PanelVisibility.Pattern,
            },
            PanelHeights = new PanelHeights
            {
                Palette = dto.PanelHeights.Palette,
                Pattern = dto.PanelHeights.Pattern,
            },
            PreviewWindow = new PreviewWindowLayout
            {
                Left = dto.PreviewWindow.Left,
                Top = dto.PreviewWindow.Top,
                Width = dto.PreviewWindow.Width,
                Height = dto.PreviewWindow.Height,
                Visible = dto.PreviewWindow.Visible,
                Topmost = dto.PreviewWindow.Topmost,
                ZoomChoice = Enum.TryParse<PreviewZoomChoice>(
                    dto.PreviewWindow.ZoomChoice, out var previewZoom)
                    ? previewZoom
                    : PreviewZoomChoice.FormUnit,
            },
            TimelineWindow = new TimelineWindowLayout
            {
                Left = dto.TimelineWindow.Left,
                Top = dto.TimelineWindow.Top,
                Width = dto.TimelineWindow.Width,
                Height = dto.TimelineWindow.Height,
                Visible = dto.TimelineWindow.Visible,
                Topmost = dto.TimelineWindow.Topmost,
                ZoomChoice = Enum.TryParse<PreviewZoomChoice>(
                    dto.TimelineWindow.ZoomChoice, out var timelineZoom)
                    ? timelineZoom
                    : PreviewZoomChoice.FormUnit,
                PreviewAreaHeight = dto.TimelineWindow.PreviewAreaHeight,
            },
        };
    }
}
