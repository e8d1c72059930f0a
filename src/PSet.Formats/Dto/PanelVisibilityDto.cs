namespace PSet.Formats.Dto;

public sealed class PanelVisibilityDto
{
    public bool Layer { get; set; } = true;

    public bool Palette { get; set; } = true;

    public bool Pattern { get; set; } = true;
}
