/*
 * Exposes the project's animation frame rate and loop flag for two-way binding, turning each
 * change into an undoable command, and forwards play and stop requests to the playback controller.
 * It listens to playback state changes to refresh whether stopping is possible, and to session
 * structure changes to re-read the two values, which live in the project rather than here. Dispose
 * detaches both handlers once.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.App.Services;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Model;

namespace PSet.App.ViewModels;

/// <summary>
/// 再生バー（fps、ループ、再生・停止ボタン）の ViewModel。
/// 再生そのものは PlaybackController が担う。
/// </summary>
public sealed class PlaybackBarViewModel : ObservableObject, IDisposable
{
    private readonly DocumentSession _session;
    private readonly UndoStack _undo;
    private readonly PlaybackState _state;
    private readonly PlaybackController _controller;
    private bool _disposed;

    public PlaybackBarViewModel(
        DocumentSession session,
        UndoStack undo,
        PlaybackState state,
        PlaybackController controller)
    {
        _session = session;
        _undo = undo;
        _state = state;
        _controller = controller;
        _state.Changed += OnPlaybackChanged;
        _session.StructureChanged += OnStructureChanged;
    }

    /// <summary>
    /// Read on each access, so a project replaced in the session is picked up.
    /// </summary>
    private Project Project => _session.Project;

    public bool CanStop => _state.IsPlaying;

    /// <summary>
    /// fps（1〜60 にクランプする）。プロジェクトに保存され、変更はアンドゥスタックに積む
    /// （AnimationPropertyCommand）。
    /// </summary>
    public double Fps
    {
        get => Project.Animation.Fps;
        set
        {
            var current = Project.Animation.Fps;
            // Example: 75 becomes 60 and 0.5 becomes 1; when the clamped value equals the stored
            // one, no command is executed.
            var clamped = Math.Clamp(value, AnimationInfo.MinFps, AnimationInfo.MaxFps);
            if (clamped == current)
            {
                return;
            }

            _undo.Execute(new AnimationPropertyCommand("fps変更", AnimationPropertyKind.Fps, current, clamped));
            // Raised even when the clamped value differs from what was typed, so the bound field
            // shows the clamped value.
            OnPropertyChanged(nameof(Fps));
        }
    }

    /// <summary>
    /// ループ。プロジェクトに保存され、変更はアンドゥスタックに積む（AnimationPropertyCommand）。
    /// </summary>
    public bool Loop
    {
        get => Project.Animation.Loop;
        set
        {
            var current = Project.Animation.Loop;
            if (value == current)
            {
                return;
            }

            _undo.Execute(new AnimationPropertyCommand("ループ切替", AnimationPropertyKind.Loop, current, value));
            OnPropertyChanged(nameof(Loop));
        }
    }

    /// <summary>
    /// 順再生。
    /// </summary>
    public void PlayForward()
    {
        _controller.PlayForward();
    }

    /// <summary>
    /// 逆順再生。
    /// </summary>
    public void PlayReverse()
    {
        _controller.PlayReverse();
    }

    public void Stop()
    {
        _controller.Stop();
    }

    private void OnPlaybackChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanStop));
    }

    /// <summary>
    /// Undo, redo or a project change can alter both values without going through the setters, so
    /// both are re-raised here.
    /// </summary>
    private void OnStructureChanged()
    {
        OnPropertyChanged(nameof(Fps));
        OnPropertyChanged(nameof(Loop));
    }

    public void Dispose()
    {
        // Repeated calls return early, so the handlers are removed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _state.Changed -= OnPlaybackChanged;
        _session.StructureChanged -= OnStructureChanged;
    }
}
