namespace PSet.Formats.Dto;

/// <summary>
/// Kind is the PreviewBackgroundKind member name and Color is "#RRGGBB" text.
/// </summary>
public sealed class CanvasBackgroundDto
{
    public string Kind { get; set; } = "Checkerboard";

    public string Color { get; set; } = "#808080";
}
