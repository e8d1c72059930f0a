/*
 * Groups per-tool settings. Brush, eraser and pattern stamp share one paint settings shape, but
 * each gets its own instance, so changing one leaves the others alone.
 */
using PSet.Core.Tools;

namespace PSet.Core.Services;

public sealed class ToolStateSettings
{
    public PaintToolStateSettings Brush { get; set; } = new PaintToolStateSettings();

    public PaintToolStateSettings Eraser { get; set; } = new PaintToolStateSettings();

    public PaintToolStateSettings PatternStamp { get; set; } = new PaintToolStateSettings();

    public FillToolStateSettings Fill { get; set; } = new FillToolStateSettings();

    public EyedropperToolStateSettings Eyedropper { get; set; } = new EyedropperToolStateSettings();
}

public sealed class PaintToolStateSettings
{
    /// <summary>
    /// Defaults to 1; no range is enforced here.
    /// </summary>
    public int Size { get; set; } = 1;

    public bool RestrictOverwrite { get; set; }

    /// <summary>
    /// Defaults to 0 and is kept even while RestrictOverwrite is false.
    /// </summary>
    public int OverwriteTargetIndex { get; set; }

    public bool PixelPerfect { get; set; } = true;
}

public sealed class FillToolStateSettings
{
    public bool Contiguous { get; set; } = true;

    /// <summary>
    /// Content is stored as a string rather than an enum and defaults to "PrimaryIndex".
    /// </summary>
    public string Content { get; set; } = "PrimaryIndex";

    /// <summary>
    /// Neighborhood and the eyedropper Source start at their enum default values.
    /// </summary>
    public FillNeighborhood Neighborhood { get; set; }

    public bool SampleAllLayers { get; set; }
}

public sealed class EyedropperToolStateSettings
{
    public EyedropperSource Source { get; set; }
}
