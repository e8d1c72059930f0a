/*
 * Keeps the timeline window in step with the open document by reading frame state from
 * Project.ViewState and Project.Animation and sending edits through the undo stack. Frame edits
 * write ViewState.CurrentFrameIndex first, then run their command, then call SyncLocalFrameState
 * to copy the index into CurrentFrameIndex and the playback controller. Cell drags and pastes run
 * each command at once without recording, collect them, and push a single history entry at the
 * end. Session events stop playback and re-raise the dependent bindings, and Dispose removes the
 * handlers the constructor added.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.App.Services;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Tools;
using PSet.App.Resources;

namespace PSet.App.ViewModels;

public sealed partial class TimelineWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of Project for every getter; its four events are subscribed in the constructor and
    /// removed in Dispose.
    /// </summary>
    private readonly DocumentSession _session;
    private readonly UndoStack _undo;
    private readonly FloatingController _floating;
    private readonly IStatusTextReporter _status;
    private readonly PlaybackState _playback;
    private readonly PlaybackController _playbackController;
    private readonly CelClipboard _celClipboard;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Non-null only between BeginCellDrag and EndCellDrag, and ContinueCellDrag uses that to tell
    /// whether a drag is in progress.
    /// </summary>
    private List<IEditCommand>? _dragCommands;
    /// <summary>
    /// Cells already handled in the current drag, keyed by layer id and frame index, so each cell
    /// is toggled at most once per drag.
    /// </summary>
    private HashSet<(Guid, int)>? _dragVisited;
    /// <summary>
    /// Applied state every cell should reach in the current drag, fixed when the drag begins.
    /// </summary>
    private bool _dragTargetApplied;
    /// <summary>
    /// Makes Dispose idempotent so handlers are not removed twice.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Mirror of ViewState.CurrentFrameIndex; operations write ViewState and SyncLocalFrameState
    /// copies the value here.
    /// </summary>
    [ObservableProperty]
    private int _currentFrameIndex;

    [ObservableProperty]
    private bool _isTopmost;

    /// <summary>
    /// Canvas size in dots, used to size cel previews; refreshed by OnCanvasChanged.
    /// </summary>
    [ObservableProperty]
    private int _canvasDotWidth;

    [ObservableProperty]
    private int _canvasDotHeight;

    public PlaybackBarViewModel PlaybackBar { get; }

    public LayerPanelViewModel Layers { get; }

    private PSet.Core.Model.Project Project => _session.Project;

    public int FrameCount => Project.Animation.FrameCount;

    /// <summary>
    /// At least one frame must remain, so removal is disabled when only one frame is left.
    /// </summary>
    public bool CanRemoveCurrentFrame => FrameCount > 1;

    public bool CanMoveFrameBackward => CurrentFrameIndex > 0;

    public bool CanMoveFrameForward => CurrentFrameIndex < FrameCount - 1;

    /// <summary>前のフレームへ移動できるか（ボタン表示範囲のみを条件とする）。</summary>
    public bool CanSelectPreviousFrame => CurrentFrameIndex > 0;

    /// <summary>次のフレームへ移動できるか。</summary>
    public bool CanSelectNextFrame => CurrentFrameIndex < FrameCount - 1;

    /// <summary>
    /// One-based for display, e.g. index 2 of 5 frames shows "3 / 5".
    /// </summary>
    public string DisplayPosition => $"{CurrentFrameIndex + 1} / {FrameCount}";

    public double Fps
    {
        get => Project.Animation.Fps;
        set
        {
            var oldFps = Project.Animation.Fps;
            // Input is clamped to 1..60 before comparing, e.g. 0 becomes 1 and 120 becomes 60, so
            // re-entering an already clamped value adds no undo entry.
            var newFps = Math.Clamp(value, AnimationInfo.MinFps, AnimationInfo.MaxFps);
            if (newFps == oldFps) return;
            _undo.Execute(new AnimationPropertyCommand(label: "fps変更", AnimationPropertyKind.Fps,
                before: oldFps, after: newFps));
            // Raised after the command runs so bindings read the new rate; the placeholder
            // duration is derived from Fps, so it is refreshed too.
            OnPropertyChanged(nameof(Fps));
            OnPropertyChanged(nameof(FpsPlaceholderMs));
        }
    }

    public bool Loop
    {
        get => Project.Animation.Loop;
        set
        {
            var oldLoop = Project.Animation.Loop;
            // An unchanged value returns early and leaves no empty history entry.
            if (value == oldLoop) return;
            _undo.Execute(new AnimationPropertyCommand(label: "ループ切替", AnimationPropertyKind.Loop,
                before: oldLoop, after: value));
            OnPropertyChanged(nameof(Loop));
        }
    }

    public int? CurrentFrameDurationMs
    {
        get => CurrentFrame?.DurationMs;
        set
        {
            var frame = CurrentFrame;
            if (frame is null) return;
            var oldDuration = frame.DurationMs;
            // Null clears the frame's own duration so the placeholder is shown; values below 1 are
            // raised to 1, e.g. 0 or -5 become 1.
            var newDuration = value is { } d ? Math.Max(AnimationFrame.MinDurationMs, d) : (int?)null;
            if (newDuration == oldDuration) return;
            // The frame is identified by its current index, not by the frame object.
            _undo.Execute(new FrameDurationCommand(label: "表示時間変更",
                frameIndex: CurrentFrameIndex, before: oldDuration, after: newDuration));
            OnPropertyChanged(nameof(CurrentFrameDurationMs));
            OnPropertyChanged(nameof(ShowDurationPlaceholder));
        }
    }

    /// <summary>
    /// Default per-frame time in milliseconds, rounded, e.g. 12 fps gives 1000/12 = 83.33 → 83 and
    /// 24 fps gives 41.67 → 42.
    /// </summary>
    public int FpsPlaceholderMs => (int)Math.Round(1000.0 / Project.Animation.Fps);

    /// <summary>
    /// True when the frame has no duration of its own or when there is no current frame.
    /// </summary>
    public bool ShowDurationPlaceholder => !CurrentFrameDurationMs.HasValue;

    /// <summary>
    /// Returns null for an out-of-range index, so a stale index yields null instead of an
    /// exception.
    /// </summary>
    private AnimationFrame? CurrentFrame =>
        CurrentFrameIndex >= 0 && CurrentFrameIndex < Project.Animation.Frames.Count
            ? Project.Animation.Frames[CurrentFrameIndex]
            : null;

    private AnimationFrame? FrameAt(int frameIndex) =>
        frameIndex >= 0 && frameIndex < Project.Animation.Frames.Count
            ? Project.Animation.Frames[frameIndex]
            : null;

    /// <summary>
    /// One-based numbers 1..FrameCount, rebuilt only when the frame count changes.
    /// </summary>
    public ObservableCollection<int> FrameNumbers { get; } = new();

    public TimelineWindowViewModel(DocumentSession session, UndoStack undo,
        FloatingController floating, IStatusTextReporter status, LayerPanelViewModel layers,
        PlaybackState playback, PlaybackController playbackController, PlaybackBarViewModel playbackBar,
        CelClipboard celClipboard, AppSettings appSettings)
    {
        _session = session;
        _undo = undo;
        _floating = floating;
        _status = status;
        Layers = layers;
        _playback = playback;
        _playbackController = playbackController;
        PlaybackBar = playbackBar;
        _celClipboard = celClipboard;
        _celClipboard.Changed += OnCelClipboardChanged;
        _appSettings = appSettings;

        // Initial state is written to the backing fields, so no change notifications fire during
        // construction; playback starts on the same frame.
        _currentFrameIndex = Project.ViewState.CurrentFrameIndex;
        _playback.Frame = _currentFrameIndex;
        RebuildFrameNumbers();
        var canvas = Project.Canvas;
        _canvasDotWidth = canvas.Width;
        _canvasDotHeight = canvas.Height;

        // Subscribed after the fields are initialised so a handler never sees a half-built view
        // model.
        _session.StructureChanged += OnStructureChanged;
        _session.FrameChanged += OnFrameChanged;
        _session.PixelsChanged += OnPixelsChanged;
        _session.CanvasChanged += OnCanvasChanged;
    }

    // --- 操作 ---

    public void SelectFrame(int frameIndex)
    {
        // Out-of-range and same-frame requests are ignored, and a floating selection must be
        // committed before switching.
        if (frameIndex < 0 || frameIndex >= FrameCount) return;
        if (frameIndex == Project.ViewState.CurrentFrameIndex) return;
        if (!EnsureNotFloating(Strings.Vm_CommitFloatingBeforeSwitchFrame)) return;

        MoveCurrentFrameTo(frameIndex);
    }

    /// <summary>
    /// At the first frame this passes -1, which SelectFrame's range check rejects.
    /// </summary>
    public void MoveToPreviousFrame() => SelectFrame(Project.ViewState.CurrentFrameIndex - 1);

    public void MoveToNextFrame() => SelectFrame(Project.ViewState.CurrentFrameIndex + 1);

    public void MoveToFirstFrame() => SelectFrame(0);

    public void MoveToLastFrame() => SelectFrame(FrameCount - 1);

    public void InsertEmptyFrame()
    {
        if (!EnsureNotFloating(Strings.Vm_CommitFloatingBeforeAddFrame)) return;

        // The new frame goes right after the current one and becomes current, e.g. current 2
        // inserts at 3 and shows frame 3.
        var index = Project.ViewState.CurrentFrameIndex + 1;
        Project.ViewState.CurrentFrameIndex = index;
        _undo.Execute(new FrameInsertCommand(label: "フレーム追加",
            at: index, mode: FrameInsertMode.Empty, sourceFrame: 0));
        SyncLocalFrameState();
    }

    public void InsertDuplicateFrame()
    {
        if (!EnsureNotFloating(Strings.Vm_CommitFloatingBeforeAddFrame)) return;

        var source = Project.ViewState.CurrentFrameIndex;
        var index = source + 1;
        Project.ViewState.CurrentFrameIndex = index;
        _undo.Execute(new FrameInsertCommand(label: "フレーム複製",
            at: index, mode: FrameInsertMode.DuplicateFrom, sourceFrame: source));
        SyncLocalFrameState();
    }

    public void RemoveCurrentFrame()
    {
        // The one-frame minimum is checked before the floating check, so no message appears when
        // removal is impossible anyway.
        if (!CanRemoveCurrentFrame) return;
        if (!EnsureNotFloating(Strings.Vm_CommitFloatingBeforeRemoveFrame)) return;

        // The command is built before it runs so its AffectedFrame, when non-null, can be written
        // as the current index before the removal happens.
        var command = new FrameRemoveCommand(label: "フレーム削除", project: Project,
            at: Project.ViewState.CurrentFrameIndex);
        if (command.AffectedFrame is { } affected) Project.ViewState.CurrentFrameIndex = affected;
        _undo.Execute(command);
        SyncLocalFrameState();
    }

    public void MoveFrameBackward()
    {
        var from = Project.ViewState.CurrentFrameIndex;
        // Already first, so there is nowhere to move.
        if (from <= 0) return;
        if (!EnsureNotFloating(Strings.Vm_CommitFloatingBeforeMoveFrame)) return;

        MoveFrame(from, from - 1);
        // The status text uses one-based positions, e.g. moving index 0 to 1 reports 1 and 2.
        ReportFrameMoved(from, from - 1);
    }

    public void MoveFrameForward()
    {
        var from = Project.ViewState.CurrentFrameIndex;
        if (from >= FrameCount - 1) return;
        if (!EnsureNotFloating(Strings.Vm_CommitFloatingBeforeMoveFrame)) return;

        MoveFrame(from, from + 1);
        ReportFrameMoved(from, from + 1);
    }

    private void ReportFrameMoved(int from, int to) =>
        _status.ShowText(string.Format(Strings.Vm_FrameMovedFormat, from + 1, to + 1));

    private void MoveFrame(int from, int to)
    {
        // The current index follows the moved frame to its new slot.
        Project.ViewState.CurrentFrameIndex = to;
        _undo.Execute(new FrameMoveCommand(label: "フレーム移動", from: from, to: to));
        SyncLocalFrameState();
    }

    /// <summary>ドラッグ塗りの開始。クリックしたセルが「適用」→全セル「解除」、それ以外→全セル「適用」を目標にする。</summary>
    public void BeginCellDrag(LayerNode node, int frameIndex)
    {
        // Reference layers take no part in drag painting, and out-of-range frames are ignored.
        if (node is ReferenceLayer) return;
        if (frameIndex < 0 || frameIndex >= FrameCount) return;

        _dragCommands = new List<IEditCommand>();
        _dragVisited = new HashSet<(Guid, int)>();
        // The target is the opposite of the clicked cell: starting on an applied cell clears
        // cells, otherwise cells are applied; the clicked cell is handled immediately.
        _dragTargetApplied = !node.IsAppliedAt(frameIndex);
        ApplyCellDrag(node, frameIndex);
    }

    public void ContinueCellDrag(LayerNode node, int frameIndex)
    {
        // Ignored unless BeginCellDrag started a drag.
        if (_dragCommands is null) return;
        if (node is ReferenceLayer) return;
        if (frameIndex < 0 || frameIndex >= FrameCount) return;
        ApplyCellDrag(node, frameIndex);
    }

    /// <summary>1回のドラッグで行ったセル適用切替を、まとめて<see cref="CompositeCommand"/>として履歴に積む。</summary>
    public void EndCellDrag()
    {
        // One command is pushed as is and several are bundled so one undo reverts the whole drag;
        // a drag that changed nothing pushes nothing, and the state is cleared in every case.
        var commands = _dragCommands;
        if (commands is not null && commands.Count > 0)
        {
            // Push rather than Execute, because every command here has already been applied.
            _undo.Push(commands.Count == 1
                ? commands[0]
                : new CompositeCommand("フレーム適用切替", commands));
        }
        _dragCommands = null;
        _dragVisited = null;
    }

    private void ApplyCellDrag(LayerNode node, int frameIndex)
    {
        // 同じセルは1回のドラッグで1度だけ触る（解除→自分で積み直し、を防ぐ）。
        if (!_dragVisited!.Add((node.Id, frameIndex))) return;
        // A cell already at the target is marked visited but left untouched.
        if (node.IsAppliedAt(frameIndex) == _dragTargetApplied) return;

        // Carries the old and new applied state; it is applied now and recorded later by
        // EndCellDrag.
        var command = new LayerFrameApplyCommand(node.Id, frameIndex, !_dragTargetApplied, _dragTargetApplied);
        _undo.ExecuteWithoutRecording(command);
        _dragCommands!.Add(command);
    }

    private void MoveCurrentFrameTo(int frameIndex)
    {
        // 表示同期は FrameChanged→OnFrameChanged を一本化する。
        Project.ViewState.CurrentFrameIndex = frameIndex;
        _session.RaiseFrameChanged();
    }

    // --- セル（適用レイヤーの表示中ピクセル）のコピー＆ペースト ---

    /// <summary>クリップボードにセルがあるか。</summary>
    public bool CanPasteCel => _celClipboard.HasContent;

    /// <summary>現在のフレームのセルをコピーする（選択中のドットレイヤー）。</summary>
    public void CopyCels() => CopyCels(CurrentFrameIndex);

    /// <summary>指定フレームのセルをコピーする（選択中のドットレイヤー）。</summary>
    public void CopyCels(int frameIndex)
    {
        // Out-of-range frames are ignored without a message.
        if (frameIndex < 0 || frameIndex >= FrameCount) return;

        var layers = SelectedDotLayers();
        if (layers.Count == 0)
        {
            _status.ShowText(Strings.Status_SelectDotLayer);
            return;
        }

        var entries = new List<CelClipboard.Entry>();
        foreach (var layer in layers)
        {
            // Each snapshot is keyed by layer id, so a paste goes back to the same layers.
            entries.Add(new CelClipboard.Entry(layer.Id, CelSnapshot.Capture(layer, frameIndex)));
        }
        _celClipboard.Set(entries);
        _status.ShowText(string.Format(Strings.Vm_CelsCopiedFormat, entries.Count));
    }

    /// <summary>選択中のドットレイヤー（未選択ならアクティブ行のレイヤー）。</summary>
    private List<DotLayer> SelectedDotLayers()
    {
        var result = new List<DotLayer>();
        foreach (var node in Layers.GetSelectedNodes())
        {
            if (node is DotLayer dot) result.Add(dot);
        }
        // With no dot layer among the selected rows, the active row is used if it is a dot layer.
        if (result.Count == 0 && Layers.ActiveNode is DotLayer active) result.Add(active);
        return result;
    }

    /// <summary>現在のフレームにセルを貼り付ける（未適用は適用してから置き換え。1回のundo可能な操作）。</summary>
    public void PasteCels() => PasteCels(CurrentFrameIndex);

    /// <summary>指定フレームにセルを貼り付ける（未適用は適用してから置き換え。1回のundo可能な操作）。</summary>
    public void PasteCels(int frameIndex) => PasteCelsAt(frameIndex, toEnd: false, label: "セルの貼り付け");

    /// <summary>現在のフレーム以降の末尾までセルを貼り付ける（未適用は適用してから置き換え）。</summary>
    public void PasteCelsToFollowingFrames() => PasteCelsToFollowingFrames(CurrentFrameIndex);

    /// <summary>指定フレーム以降の末尾までセルを貼り付ける（未適用は適用してから置き換え）。</summary>
    public void PasteCelsToFollowingFrames(int frameIndex) =>
        PasteCelsAt(frameIndex, toEnd: true, label: "セルの貼り付け（以降すべて）");

    private void PasteCelsAt(int frameIndex, bool toEnd, string label)
    {
        // Nothing is done without clipboard content, with a bad frame, or while a floating
        // selection exists.
        if (!_celClipboard.HasContent) return;
        if (frameIndex < 0 || frameIndex >= FrameCount) return;
        if (!EnsureNotFloating(Strings.Vm_CommitFloatingBeforeSwitchFrame)) return;

        var commands = new List<IEditCommand>();
        var pasted = 0;
        // Last frame to fill: with 5 frames, frameIndex 2 and toEnd, frames 2..4 get the cel;
        // otherwise only frame 2.
        var endFrame = toEnd ? FrameCount - 1 : frameIndex;

        foreach (var entry in _celClipboard.Entries)
        {
            // Entries whose layer no longer exists or is no longer a dot layer are skipped.
            if (Project.RootFolder.FindById(entry.LayerId) is not DotLayer layer) continue;
            // A locked layer is skipped with a status message while the other entries are still
            // pasted.
            if (layer.IsEffectivelyLocked)
            {
                _status.ShowText(StatusMessages.Resolve(StatusMessageId.PasteCelTargetLocked));
                continue;
            }

            for (var frame = frameIndex; frame <= endFrame; frame++)
            {
                // A frame where the layer is not applied is applied first, and that command joins
                // the same history entry as the replace.
                if (!layer.IsAppliedAt(frame))
                {
                    var apply = new LayerFrameApplyCommand(layer.Id, frame, false, true);
                    _undo.ExecuteWithoutRecording(apply);
                    commands.Add(apply);
                }
                // The current content is captured as the old value for undo and the clipboard
                // content becomes the new value.
                var replace = new CelReplaceCommand(label, layer.Id, frame,
                    CelSnapshot.Capture(layer, frame), entry.Content);
                _undo.ExecuteWithoutRecording(replace);
                commands.Add(replace);
                // Counts cells, so 2 layers over 3 frames report 6.
                pasted++;
            }
        }

        // When every entry was skipped, no history entry and no status text are produced.
        if (commands.Count == 0) return;

        _undo.Push(commands.Count == 1
            ? commands[0]
            : new CompositeCommand(label, commands));
        _status.ShowText(string.Format(Strings.Vm_CelsPastedFormat, pasted));
    }

    /// <summary>レイヤー行の選択に修飾キーを反映する（Ctrl=トグル / Shift=範囲 / それ以外=単独）。</summary>
    public void SelectLayerRow(LayerNode node, ToolModifiers modifiers)
    {
        // Ctrl is tested first, so Ctrl+Shift toggles the row rather than selecting a range.
        if ((modifiers & ToolModifiers.Ctrl) == ToolModifiers.Ctrl)
        {
            Layers.ToggleSelect(node);
        }
        else if ((modifiers & ToolModifiers.Shift) == ToolModifiers.Shift)
        {
            Layers.SelectRange(node);
        }
        else
        {
            Layers.SelectSingle(node);
        }
    }

    public sealed record CelPreview(System.Windows.Media.ImageSource Image, double Width, double Height);

    /// <summary>レイヤー行×フレーム列のセル吸着プレビューをキャンバス解像度の幅で描く（非ドットレイヤーは<c>null</c>）。</summary>
    public CelPreview? RenderCelPreview(LayerNode node, int frameIndex)
    {
        // Only dot layers get a preview.
        if (node is not DotLayer dot) return null;
        var background = _appSettings.PreviewBackground;
        // The checker is used exactly when the preview background is the checkerboard, as in the layer panel.
        System.Windows.Media.ImageSource? image = LayerThumbnailRenderer.RenderCelAtDotResolution(dot, frameIndex, Project.Palette,
            useChecker: background.Kind == PreviewBackgroundKind.Checkerboard,
            solidBackground: background.Color,
            passThroughIndex: Project.Palette.CanvasDefaultIndex,
            workPalette: Project.WorkPalette);
        if (image is null) return null;

        // The preview size is the canvas size scaled by the dot aspect, e.g. a 32×32 canvas with
        // display scale 2 × 1 gives 64×32.
        var aspect = AspectMetrics.For(Project.DotAspect);
        return new CelPreview(image, CanvasDotWidth * aspect.DisplayScaleX, CanvasDotHeight * aspect.DisplayScaleY);
    }

    /// <summary>
    /// Re-evaluates the paste binding whenever the clipboard content changes.
    /// </summary>
    private void OnCelClipboardChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(CanPasteCel));

    /// <summary>
    /// Returns true when no floating selection exists; otherwise it shows the message and returns
    /// false so the caller aborts.
    /// </summary>
    private bool EnsureNotFloating(string message)
    {
        if (!_floating.IsFloating) return true;
        _status.ShowText(message);
        return false;
    }

    // --- 再生 ---

    public void TogglePlayback() => _playbackController.Toggle();

    public void SetActive(bool active)
    {
        // アクティブ切替では再生を止めない。
    }

    // ピクセル編集を検知したら再生を止める。
    private void OnPixelsChanged(Guid layerId, RectI dirtyRect)
    {
        _playbackController.Stop();
    }

    // --- セッション変更の購読 ---

    private void OnStructureChanged()
    {
        // A structure change can alter frame count, fps, loop and durations, so playback stops and
        // all of those bindings are re-raised.
        _playbackController.Stop();
        RebuildFrameNumbers();
        OnPropertyChanged(nameof(FrameCount));
        OnPropertyChanged(nameof(CanRemoveCurrentFrame));
        OnPropertyChanged(nameof(CanMoveFrameBackward));
        OnPropertyChanged(nameof(CanMoveFrameForward));
        OnPropertyChanged(nameof(CanSelectPreviousFrame));
        OnPropertyChanged(nameof(CanSelectNextFrame));
        OnPropertyChanged(nameof(DisplayPosition));
        OnPropertyChanged(nameof(Fps));
        OnPropertyChanged(nameof(FpsPlaceholderMs));
        OnPropertyChanged(nameof(Loop));
        OnPropertyChanged(nameof(CurrentFrameDurationMs));
        OnPropertyChanged(nameof(ShowDurationPlaceholder));
    }

    private void OnFrameChanged()
    {
        // 手動のフレーム移動（ボタン操作）で再生を止める＝「再生ボタンで止める」が一本化される。
        _playbackController.Stop();
        SyncLocalFrameState();
    }

    private void SyncLocalFrameState()
    {
        // Setting the generated property raises its change notification, and the playback
        // controller is moved to the same frame.
        CurrentFrameIndex = Project.ViewState.CurrentFrameIndex;
        _playbackController.SyncToCurrentFrame();
        OnPropertyChanged(nameof(CanMoveFrameBackward));
        OnPropertyChanged(nameof(CanMoveFrameForward));
        OnPropertyChanged(nameof(CanSelectPreviousFrame));
        OnPropertyChanged(nameof(CanSelectNextFrame));
        OnPropertyChanged(nameof(DisplayPosition));
        OnPropertyChanged(nameof(CurrentFrameDurationMs));
        OnPropertyChanged(nameof(ShowDurationPlaceholder));
    }

    private void OnCanvasChanged()
    {
        // A canvas change stops playback and updates the dot size so previews rescale.
        _playbackController.Stop();
        var canvas = Project.Canvas;
        CanvasDotWidth = canvas.Width;
        CanvasDotHeight = canvas.Height;
    }

    private void RebuildFrameNumbers()
    {
        var count = FrameCount;
        // E.g. going from 5 to 5 frames keeps the collection, while going from 5 to 6 clears it
        // and adds 1..6.
        if (FrameNumbers.Count == count) return;  // 余剰な再生成を防ぐ（値変更の既存購読を壊さない）

        FrameNumbers.Clear();
        for (var i = 1; i <= count; i++) FrameNumbers.Add(i);
    }

    public void Dispose()
    {
        // A second call returns here, so handlers are removed only once.
        if (_disposed) return;
        _disposed = true;
        _session.StructureChanged -= OnStructureChanged;
        _session.FrameChanged -= OnFrameChanged;
        _session.PixelsChanged -= OnPixelsChanged;
        _session.CanvasChanged -= OnCanvasChanged;
        _celClipboard.Changed -= OnCelClipboardChanged;
    }
}
