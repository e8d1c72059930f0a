/*
 * Defines a named track as an ordered list of frame numbers. It has an optional rate of its own
 * and a looping flag that defaults to true.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

public sealed class AnimationTrackDto
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public List<int> Frames { get; set; } = [];

    /// <summary>存在しなければnull。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Fps { get; set; }

    public bool Loop { get; set; } = true;
}
