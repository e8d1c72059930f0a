namespace PSet.Formats.Dto;

/// <summary>
/// プリセット1件（DOC-03 §4.12.2）。
/// </summary>
public sealed class PresetDto
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public CanvasDto Canvas { get; set; } = new();

    /// <summary>
    /// The DotAspect member name.
    /// </summary>
    public string DotAspect { get; set; } = string.Empty;

    public PresetPaletteSourceDto Palette { get; set; } = null!;

    public GuideGridDto GuideGrid { get; set; } = new();
}
