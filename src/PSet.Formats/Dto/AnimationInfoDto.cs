/*
 * Carries the animation settings: frame count, rate, looping, per-frame entries and named tracks.
 * Left unset, they default to one frame at 12 fps, looping.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

public sealed class AnimationInfoDto
{
    public int FrameCount { get; set; } = 1;

    public double Fps { get; set; } = 12.0;

    public bool Loop { get; set; } = true;

    public List<AnimationFrameDto>? Frames { get; set; }

    /// <summary>常時存在（互換性維持形式）。生成側は常に書き込む（DOC-03 5.8.2、2.2）。既存ファイル（作成者不明・常時存在
    /// 形式以前）はnullまたは空リスト。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<AnimationTrackDto>? Tracks { get; set; }
}
