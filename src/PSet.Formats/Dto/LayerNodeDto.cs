using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

/// <summary>
/// レイヤーツリーのノード（DOC-03 3.4）。The "kind" key tells dot layers, reference layers and
/// folders apart.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(DotLayerDto), "dot")]
[JsonDerivedType(typeof(ReferenceLayerDto), "reference")]
[JsonDerivedType(typeof(LayerFolderDto), "folder")]
public abstract class LayerNodeDto
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Visible { get; set; } = true;

    public bool Locked { get; set; }

    public double Opacity { get; set; } = 1.0;

    /// <summary>
    /// Written only when at least one frame is disabled; absent means every frame applies.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FrameStatesDto? FrameStates { get; set; }
}
