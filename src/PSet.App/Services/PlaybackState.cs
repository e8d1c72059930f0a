/*
 * Holds the playback frame and running flag for one document. It raises a single Changed event
 * when either value actually changes.
 */
namespace PSet.App.Services;

// ドキュメント単位の再生状態。
public sealed class PlaybackState
{
    private int _frame;
    private bool _isPlaying;

    // Frame/IsPlaying どちらかの変更を通知する。
    public event EventHandler? Changed;

    // 再生中の表示位置（表示専用。ドキュメントの CurrentFrameIndex とは独立）。
    public int Frame
    {
        get => _frame;
        set
        {
            // Assigning the same value raises no event, so listeners run only on real changes.
            if (_frame == value)
            {
                return;
            }

            _frame = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (_isPlaying == value)
            {
                return;
            }

            _isPlaying = value;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
