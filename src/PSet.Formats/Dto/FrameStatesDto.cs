/*
 * Lists the disabled frame numbers; the list starts empty when the key is absent.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

public sealed class FrameStatesDto
{
    public List<int> Disabled { get; set; } = new();
}
