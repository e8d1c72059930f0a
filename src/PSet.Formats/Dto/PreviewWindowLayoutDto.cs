namespace PSet.Formats.Dto;

public sealed class PreviewWindowLayoutDto
{
    public double? Left { get; set; }

    public double? Top { get; set; }

    public double Width { get; set; } = 380;

    public double Height { get; set; } = 420;

    public bool Visible { get; set; }

    public bool Topmost { get; set; }

    /// <summary>
    /// The PreviewZoomChoice member name.
    /// </summary>
    public string? ZoomChoice { get; set; }
}
