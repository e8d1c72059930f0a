/*
 * Groups the main window's eight sub-ViewModels into one object, exposing each as a read-only
 * property; it holds no other state and does not connect the sub-ViewModels to each other.
 */
namespace PSet.App.ViewModels;

/// <summary>Composes the major sub-ViewModels used by the main window.</summary>
public sealed class MainWindowViewModel
{
    /// <summary>
    /// Stores each argument exactly as given, with no null checks.
    /// </summary>
    public MainWindowViewModel(
        CanvasViewModel canvas,
        StatusBarViewModel statusBar,
        ToolboxViewModel toolbox,
        PaletteViewModel palette,
        LayerPanelViewModel layers,
        PatternPanelViewModel patterns,
        PreviewWindowViewModel preview,
        TimelineWindowViewModel timeline)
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

    /// <summary>
    /// The properties have no setters, so each keeps the instance passed to the constructor for the
    /// object's whole lifetime.
    /// </summary>
    public CanvasViewModel Canvas { get; }
    public StatusBarViewModel StatusBar { get; }
    public ToolboxViewModel Toolbox { get; }
    public PaletteViewModel Palette { get; }
    public LayerPanelViewModel Layers { get; }
    public PatternPanelViewModel Patterns { get; }
    public PreviewWindowViewModel Preview { get; }
    public TimelineWindowViewModel Timeline { get; }
}
