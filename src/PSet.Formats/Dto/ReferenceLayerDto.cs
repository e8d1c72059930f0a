namespace PSet.Formats.Dto;

/// <summary>
/// 下絵レイヤー（DOC-03 3.6）。The image itself is a binary entry named by Source.Path.
/// </summary>
public sealed class ReferenceLayerDto : LayerNodeDto
{
    public ReferenceSourceDto Source { get; set; } = new();

    public TransformDto Transform { get; set; } = new();
}
