/*
 * Drives frame-by-frame playback with a DispatcherTimer, so ticks run on the UI dispatcher.
 * Starting playback copies the document's current frame into PlaybackState. Each tick then moves
 * one frame forward or backward and rearms the timer with that frame's own duration. Playback
 * wraps or stops at either end, depending on the animation's Loop flag. The document's current
 * frame index is only read and never written.
 */
using System.Windows.Threading;
using PSet.Core;

namespace PSet.App.Services;

public sealed class PlaybackController : IDisposable
{
    private enum PlaybackDirection
    {
        Forward,
        Backward
    }

    private readonly DocumentSession _session;
    private readonly PlaybackState _state;
    private readonly DispatcherTimer _timer = new();
    private PlaybackDirection _direction = PlaybackDirection.Forward;
    private bool _disposed;

    public PlaybackController(DocumentSession session, PlaybackState state)
    {
        _session = session;
        _state = state;
        _timer.Tick += OnTick;
    }

    private PSet.Core.Model.Project Project => _session.Project;
    private int FrameCount => Project.Animation.FrameCount;
    public bool IsPlaying => _state.IsPlaying;

    public void PlayForward() => Play(PlaybackDirection.Forward);

    public void PlayReverse() => Play(PlaybackDirection.Backward);

    public void Toggle()
    {
        if (IsPlaying)
        {
            Stop();
        }
        else
        {
            PlayForward();
        }
    }

    public void Stop()
    {
        // The timer is stopped even when not playing. The display frame is reset to the document
        // frame only if playback was running.
        _timer.Stop();
        if (!IsPlaying)
        {
            return;
        }

        _state.Frame = Project.ViewState.CurrentFrameIndex;
        _state.IsPlaying = false;
    }

    public void SyncToCurrentFrame()
    {
        Stop();
        _state.Frame = Project.ViewState.CurrentFrameIndex;
    }

    private void Play(PlaybackDirection direction)
    {
        _direction = direction;
        _state.Frame = Project.ViewState.CurrentFrameIndex;
        _state.IsPlaying = true;
        ScheduleNextTick();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        int next = _direction == PlaybackDirection.Forward
            ? _state.Frame + 1
            : _state.Frame - 1;
        // Example with 4 frames: going forward from frame 3 gives 4, which is out of range. With
        // looping on it becomes 0. Going backward from 0 gives -1, which becomes 3.
        if (next < 0 || next >= FrameCount)
        {
            if (!Project.Animation.Loop)
            {
                Stop();
                return;
            }

            next = _direction == PlaybackDirection.Forward ? 0 : FrameCount - 1;
        }

        _state.Frame = next;
        ScheduleNextTick();
    }

    private void ScheduleNextTick()
    {
        _timer.Stop();
        IList<PSet.Core.Model.AnimationFrame> frames = Project.Animation.Frames;
        PSet.Core.Model.AnimationFrame frame =
            _state.Frame >= 0 && _state.Frame < frames.Count
                ? frames[_state.Frame]
                : new PSet.Core.Model.AnimationFrame();
        int intervalMs = frame.GetEffectiveDurationMs(Project.Animation.Fps);
        // The interval is clamped to at least 1 ms, so a zero or negative duration still schedules
        // a tick.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, intervalMs));
        _timer.Start();
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first; the tick handler is detached so the timer no
        // longer reaches this object.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _timer.Tick -= OnTick;
    }
}
