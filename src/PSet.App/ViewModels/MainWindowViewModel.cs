/*
 * Gathers the eight panel and window view models into one root object whose read-only properties
 * the main window binds to; it stores references only and wires nothing between them.
 */
namespace PSet.App.ViewModels;

public sealed class MainWindowViewModel
{
    public MainWindowViewModel(CanvasViewModel canvas, StatusBarViewModel statusBar, ToolboxViewModel toolbox, PaletteViewModel palette, LayerPanelViewModel layers, PatternPanelViewModel patterns, PreviewWindowViewModel preview, TimelineWindowViewModel timeline)
    {
        Canvas = canvas;
        StatusBar = statusBar;
        Toolbox = toolbox;
        Palette = palette;
        Layers = layers;
        Patterns = patterns;
        Preview = preview;
        Timeline = timeline;
    }

    public CanvasViewModel Canvas { get; }

    public StatusBarViewModel StatusBar { get; }

    public ToolboxViewModel Toolbox { get; }

    public PaletteViewModel Palette { get; }

    public LayerPanelViewModel Layers { get; }

    public PatternPanelViewModel Patterns { get; }

    public PreviewWindowViewModel Preview { get; }

    public TimelineWindowViewModel Timeline { get; }
}
