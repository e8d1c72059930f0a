/*
 * Plain settable record of a project's view settings; the initializers give a new instance its
 * starting values, among them zoom index 5, both grids shown, an 8 by 8 guide grid and the preview
 * mode held as text.
 */
namespace PSet.Formats.Dto;

/// <summary>
/// 表示状態（manifest.json の viewState。DOC-03 3.7）。
/// </summary>
public sealed class ViewStateDto
{
    public int ZoomLevelIndex { get; set; } = 5;

    public double ScrollX { get; set; }

    public double ScrollY { get; set; }

    public bool ShowDotGrid { get; set; } = true;

    public bool ShowGuideGrid { get; set; } = true;

    public bool ShowOnionSkinPrevious { get; set; }

    public bool ShowOnionSkinNext { get; set; }

    public int GuideGridX { get; set; } = 8;

    public int GuideGridY { get; set; } = 8;

    /// <summary>
    /// "#RRGGBB" text.
    /// </summary>
    public string GridColor { get; set; } = "#4A84FF";

    /// <summary>
    /// The PreviewMode member name.
    /// </summary>
    public string PreviewMode { get; set; } = "SameAsEditor";

    public int CurrentFrameIndex { get; set; }
}
