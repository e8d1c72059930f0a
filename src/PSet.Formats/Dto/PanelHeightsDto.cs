namespace PSet.Formats.Dto;

public sealed class PanelHeightsDto
{
    public double Palette { get; set; } = 240;

    public double Pattern { get; set; } = 200;
}
