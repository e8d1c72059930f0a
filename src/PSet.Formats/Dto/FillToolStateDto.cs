namespace PSet.Formats.Dto;

public sealed class FillToolStateDto
{
    public bool Contiguous { get; set; } = true;

    /// <summary>
    /// The FillNeighborhood member name; unknown text falls back on load.
    /// </summary>
    public string? Neighborhood { get; set; }

    public bool SampleAllLayers { get; set; }

    public string Content { get; set; } = "PrimaryIndex";
}
