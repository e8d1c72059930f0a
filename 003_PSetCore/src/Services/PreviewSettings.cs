using PSet.Core.Model;

namespace PSet.Core.Services;

public enum PreviewBackgroundKind
{
    /// <summary>
    /// As the first member, this is the Kind of a newly created settings object.
    /// </summary>
    ProjectBackground,
    Color,
    Transparent,
    Checkerboard
}

public sealed class PreviewBackgroundSettings
{
    public PreviewBackgroundKind Kind { get; set; }

    public Rgb24 Color { get; set; } = new Rgb24(128, 128, 128);
}

public sealed class TimelineWindowLayout
{
    /// <summary>
    /// Left and Top stay null until a position is stored; unlike the main window, no fixed start
    /// position is given.
    /// </summary>
    public double? Left { get; set; }

    public double? Top { get; set; }

    public double Width { get; set; } = 720;

    public double Height { get; set; } = 420;

    public bool Visible { get; set; }

    public bool Topmost { get; set; }

    public PreviewZoomChoice ZoomChoice { get; set; }

    public double PreviewAreaHeight { get; set; } = 150;
}

public sealed class PreviewWindowLayout
{
    public double? Left { get; set; }

    public double? Top { get; set; }

    public double Width { get; set; } = 380;

    public double Height { get; set; } = 420;

    public bool Visible { get; set; }

    public bool Topmost { get; set; }

    public PreviewZoomChoice ZoomChoice { get; set; }
}
