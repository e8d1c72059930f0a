/*
 * Holds main-window placement, panel heights and panel visibility as mutable settings. The
 * defaults are a maximized 1000x700 window at (100,100) with all three panels shown.
 */
namespace PSet.Core.Services;

public sealed class PanelHeights
{
    public double Palette { get; set; } = 240;

    public double Pattern { get; set; } = 200;
}

public sealed class PanelVisibility
{
    public bool Layer { get; set; } = true;

    public bool Palette { get; set; } = true;

    public bool Pattern { get; set; } = true;
}

public sealed class MainWindowLayout
{
    public double Left { get; set; } = 100;

    public double Top { get; set; } = 100;

    public double Width { get; set; } = 1000;

    public double Height { get; set; } = 700;

    public bool Maximized { get; set; } = true;
}
