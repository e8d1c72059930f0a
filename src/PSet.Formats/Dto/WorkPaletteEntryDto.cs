namespace PSet.Formats.Dto;

public sealed class WorkPaletteEntryDto
{
    /// <summary>
    /// "#RRGGBB" text.
    /// </summary>
    public string Color { get; set; } = "#000000";
}
