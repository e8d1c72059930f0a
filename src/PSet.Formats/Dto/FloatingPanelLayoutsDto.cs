namespace PSet.Formats.Dto;

/// <summary>
/// The layer, palette and pattern panels share one shape.
/// </summary>
public sealed class FloatingPanelLayoutsDto
{
    public FloatingPanelLayoutDto Layer { get; set; } = new();

    public FloatingPanelLayoutDto Palette { get; set; } = new();

    public FloatingPanelLayoutDto Pattern { get; set; } = new();
}
