/*
 * Holds the project-wide animation settings: a frame rate that the setter limits to 1–60 fps, the
 * frame list, a loop flag and playback tracks. The frame list starts with one frame whose time
 * falls back to that rate. FrameCount reads the list's live count.
 */
namespace PSet.Core.Model;

/// <summary>プロジェクトのアニメーション情報。</summary>
public sealed class AnimationInfo
{
    /// <summary>フレームレートの最小値。</summary>
    public const double MinFps = 1.0;

    /// <summary>フレームレートの最大値。</summary>
    public const double MaxFps = 60.0;

    /// <summary>フレームレートの既定値。</summary>
    public const double DefaultFps = 12.0;

    private double _fps = DefaultFps;

    /// <summary>フレーム数。</summary>
    public int FrameCount => Frames.Count;

    /// <summary>フレームレート（fps）。</summary>
    public double Fps
    {
        get => _fps;
        set
        {
            // Both limits are inclusive, so 1.0 and 60.0 are accepted. The field's initial 12.0 is
            // set directly and never passes through this check.
            if (value < MinFps || value > MaxFps)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Fps must be between {MinFps} and {MaxFps}.");
            }

            _fps = value;
        }
    }

    /// <summary>フレームの一覧。初期状態で1フレームを持つ。</summary>
    public IList<AnimationFrame> Frames { get; } = new List<AnimationFrame> { new AnimationFrame() };

    /// <summary>ループ再生するかどうか。</summary>
    public bool Loop { get; set; } = true;

    /// <summary>アニメーショントラックの一覧。</summary>
    public IList<AnimationTrack> Tracks { get; } = new List<AnimationTrack>();
}
