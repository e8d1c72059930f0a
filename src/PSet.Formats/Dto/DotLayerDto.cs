/*
 * Extends the layer node with two clipping flags and its per-frame cels, which start as an empty
 * list.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

public sealed class DotLayerDto : LayerNodeDto
{
    /// <summary>欠落のときfalseで解釈する。</summary>
    public bool Clipped { get; set; }

    /// <summary>欠落のときfalse（レイヤーを限定しない）で解釈する（SPEC 3.7.3）。</summary>
    public bool ClipTransparent { get; set; }

    public List<CelDto> Cels { get; set; } = new();
}
