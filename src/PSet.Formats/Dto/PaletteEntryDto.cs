namespace PSet.Formats.Dto;

public sealed class PaletteEntryDto
{
    /// <summary>
    /// "#RRGGBB" text.
    /// </summary>
    public string Color { get; set; } = "#000000";

    public int Alpha { get; set; } = 255;

    public bool Transparent { get; set; }

    public bool ShowInPalette { get; set; } = true;

    public string Note { get; set; } = string.Empty;
}
