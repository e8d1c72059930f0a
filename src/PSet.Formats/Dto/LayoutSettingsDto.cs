namespace PSet.Formats.Dto;

/// <summary>
/// レイアウト設定（DOC-03 3.7）。Missing sections read as defaults.
/// </summary>
public sealed class LayoutSettingsDto
{
    public MainWindowLayoutDto MainWindow { get; set; } = new();

    public double RightPanelWidth { get; set; } = 280;

    public PanelVisibilityDto PanelVisibility { get; set; } = new();

    public FloatingPanelLayoutsDto FloatingPanels { get; set; } = new();

    public PanelHeightsDto PanelHeights { get; set; } = new();

    public PreviewWindowLayoutDto PreviewWindow { get; set; } = new();

    public TimelineWindowLayoutDto TimelineWindow { get; set; } = new();
}
