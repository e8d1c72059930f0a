/*
 * Holds one animation frame's optional duration; a null duration is omitted from written JSON.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

public sealed class AnimationFrameDto
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DurationMs { get; set; }
}
