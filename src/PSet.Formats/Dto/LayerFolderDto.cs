namespace PSet.Formats.Dto;

public sealed class LayerFolderDto : LayerNodeDto
{
    /// <summary>
    /// Children in sibling order; an absent list reads as empty.
    /// </summary>
    public List<LayerNodeDto> Children { get; set; } = new();
}
