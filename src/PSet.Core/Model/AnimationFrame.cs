/*
 * Holds one frame's optional display time and rejects values below 1 ms. It resolves the time
 * actually used, falling back to the frame rate when no time is set.
 */
namespace PSet.Core.Model;

/// <summary>アニメーションの1フレーム分の表示時間を保持する。</summary>
public sealed class AnimationFrame
{
    /// <summary>表示時間の最小値（ミリ秒）。</summary>
    public const int MinDurationMs = 1;

    private const double MillisecondsPerSecond = 1000.0;

    private int? _durationMs;

    /// <summary>個別の表示時間（ミリ秒）。null の場合はフレームレートから算出する。</summary>
    public int? DurationMs
    {
        get => _durationMs;
        set
        {
            if (value.HasValue && value.Value < MinDurationMs)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"DurationMs must be at least {MinDurationMs}.");
            }

            _durationMs = value;
        }
    }

    /// <summary>実際に使用する表示時間（ミリ秒）を返す。</summary>
    /// <param name="fps">個別指定がない場合に用いるフレームレート。</param>
    /// <returns>表示時間（ミリ秒）。</returns>
    public int GetEffectiveDurationMs(double fps)
    {
        // The fallback rounds 1000/fps to whole milliseconds: 12 fps gives 83.33 → 83 and 60 fps
        // gives 16.67 → 17. fps is not checked here.
        return DurationMs ?? (int)Math.Round(MillisecondsPerSecond / fps);
    }
}
