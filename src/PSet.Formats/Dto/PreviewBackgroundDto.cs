namespace PSet.Formats.Dto;

/// <summary>
/// Kind is the PreviewBackgroundKind member name and Color is "#RRGGBB" text.
/// </summary>
public sealed class PreviewBackgroundDto
{
    public string Kind { get; set; } = "ProjectBackground";

    public string Color { get; set; } = "#808080";
}
