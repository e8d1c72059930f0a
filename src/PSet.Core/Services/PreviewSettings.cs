/*
 * Holds the preview background choice and the timeline and preview window layouts.
 * PreviewBackgroundSettings is the only observable type: each setter returns early on an equal
 * value and otherwise stores it and raises Changed. The layout classes are plain mutable settings
 * with defaults.
 */
using PSet.Core.Model;

namespace PSet.Core.Services;

public enum PreviewBackgroundKind
{
    ProjectBackground,
    Color,
    Transparent,
    Checkerboard
}

public sealed class PreviewBackgroundSettings
{
    /// <summary>
    /// Starts as ProjectBackground, the enum's first member.
    /// </summary>
    private PreviewBackgroundKind _kind;
    /// <summary>
    /// Defaults to mid-grey. Setting a new colour raises Changed whatever Kind is active.
    /// </summary>
    private Rgb24 _color = new Rgb24(128, 128, 128);

    /// <summary>Raised like <see cref="CanvasBackgroundSettings.Changed"/>, only on a real change.</summary>
    public event EventHandler? Changed;

    public PreviewBackgroundKind Kind
    {
        get => _kind;
        set { if (_kind == value) return; _kind = value; Changed?.Invoke(this, EventArgs.Empty); }
    }

    public Rgb24 Color
    {
        get => _color;
        set { if (_color.Equals(value)) return; _color = value; Changed?.Invoke(this, EventArgs.Empty); }
    }
}

public sealed class TimelineWindowLayout
{
    /// <summary>
    /// Left and Top are nullable, so a layout can carry a size without any position.
    /// </summary>
    public double? Left { get; set; }

    public double? Top { get; set; }

    public double Width { get; set; } = 720;

    public double Height { get; set; } = 420;

    public bool Visible { get; set; }

    public bool Topmost { get; set; }

    /// <summary>
    /// Starts at the enum's default value.
    /// </summary>
    public PreviewZoomChoice ZoomChoice { get; set; }

    public double PreviewAreaHeight { get; set; } = 150;

    /// <summary>Whether the timeline content sits in the main window's dock row.</summary>
    public bool Docked { get; set; }

    /// <summary>
    /// DockHeight is kept separately from Height, so docking and floating each keep their own size.
    /// </summary>
    public double DockHeight { get; set; } = 240;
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
