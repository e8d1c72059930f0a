/*
 * Drives a timeline and playback window for the session's animation. It tracks the current frame
 * and routes frame edits, fps, loop and per-frame duration changes through the undo stack, always
 * setting the view state's frame index before executing a command and then resyncing the bound
 * properties. Dragging across layer/frame cells toggles them all to one target state and records
 * the whole gesture as a single undo entry. Playback steps a one-shot dispatcher timer, composites
 * the playback frame into palette indices, writes a Bgra32 bitmap and, when the CRT filter is on,
 * a filtered bitmap as well. Session events stop playback and resync, and rendering runs only
 * while the window is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.App.Imaging;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Composite;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App.ViewModels
{
    public sealed partial class TimelineWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Source of the project and of the structure, frame, pixel and canvas events subscribed in
        /// the constructor and detached in Dispose.
        /// </summary>
        private readonly DocumentSession _session;
        private readonly UndoStack _undo;
        private readonly FloatingController _floating;
        private readonly IStatusReporter _status;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Holds the composited palette indices for PlaybackFrame and is read by both
        /// TransferToBitmap and RenderCrt.
        /// </summary>
        private readonly CompositeCache _playbackCompositeCache = new();
        /// <summary>
        /// Maps a palette index to a (B, G, R, A) tuple, rebuilt from the project palette on every
        /// RecomputeBitmap.
        /// </summary>
        private readonly PaletteLut _playbackPaletteLut = new();
        /// <summary>
        /// Used as a one-shot timer: ScheduleNextTick stops it, sets the interval for the frame now
        /// showing and restarts it, so each frame can have its own duration.
        /// </summary>
        private readonly DispatcherTimer _playbackTimer = new();
        private readonly CrtPreviewRenderer _crtRenderer = new();
        
        /// <summary>
        /// Null when no cell drag is in progress; collects the commands already applied during the
        /// current drag.
        /// </summary>
        private List<IEditCommand>? _dragCommands;
        /// <summary>
        /// Cells (layer id, frame) already handled in this drag, so moving back over a cell never
        /// toggles it twice.
        /// </summary>
        private HashSet<(Guid, int)>? _dragVisited;
        /// <summary>
        /// The applied state every cell in the drag is set to, fixed by the first cell.
        /// </summary>
        private bool _dragTargetApplied;
        /// <summary>
        /// Width * height * 4 bytes, one Bgra32 pixel per canvas dot, reallocated together with the
        /// bitmap when the canvas changes.
        /// </summary>
        private byte[]? _transferBuffer;
        private bool _isActive;
        private bool _disposed;
        /// <summary>
        /// Fallback viewport used by AutoFit until SetViewport supplies the real size.
        /// </summary>
        private Size _lastViewport = new(320, 140);
        /// <summary>
        /// Multiplies the on-screen canvas size to get the CRT output size in pixels; set through
        /// SetRenderScale.
        /// </summary>
        private double _renderScaleX = 1.0;
        private double _renderScaleY = 1.0;
        private enum PlaybackDirection { Forward, Backward }
        private PlaybackDirection _direction;

        public ObservableCollection<int> FrameNumbers { get; } = new();
        public LayerPanelViewModel Layers { get; }

        public TimelineWindowViewModel(DocumentSession session, UndoStack undo, FloatingController floating,
            IStatusReporter status, LayerPanelViewModel layers, AppSettings appSettings)
        {
            _session = session;
            _undo = undo;
            _floating = floating;
            _status = status;
            Layers = layers;
            _appSettings = appSettings;
            // Starts on the project's current frame; playback begins from there as well.
            _currentFrameIndex = Project.ViewState.CurrentFrameIndex;
            _playbackFrame = _currentFrameIndex;

            RebuildFrameNumbers();
            var canvas = Project.Canvas;
            _canvasDotWidth = canvas.Width;
            _canvasDotHeight = canvas.Height;
            // One bitmap pixel per canvas dot at 96 DPI; on-screen scaling comes from
            // CellWidth/CellHeight.
            _playbackBitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _transferBuffer = new byte[canvas.Width * canvas.Height * 4];
            UpdateCellSize();

            _playbackTimer.Tick += OnPlaybackTick;

            // Detached in Dispose so the session stops calling into a disposed view model.
            _session.StructureChanged += OnStructureChanged;
            _session.FrameChanged += OnFrameChanged;
            _session.PixelsChanged += OnPixelsChanged;
            _session.CanvasChanged += OnCanvasChanged;
        }

        private Project Project => _session.Project;
        public int FrameCount => Project.Animation.FrameCount;
        public bool CanRemoveCurrentFrame => FrameCount > 1;
        public bool CanMoveFrameBackward => CurrentFrameIndex > 0;
        public bool CanMoveFrameForward => CurrentFrameIndex < FrameCount - 1;
        public bool CanSelectPreviousFrame => CurrentFrameIndex > 0;
        public bool CanSelectNextFrame => CurrentFrameIndex < FrameCount - 1;
        /// <summary>
        /// One-based for display: frame index 2 of 5 shows "3 / 5".
        /// </summary>
        public string DisplayPosition => $"{CurrentFrameIndex + 1} / {FrameCount}";
        public bool CanStop => IsPlaying;
        public bool IsCrtVisible => _appSettings.CrtFilter.IsEnabled;
        public bool IsPlainPlaybackVisible => !IsCrtVisible;
        /// <summary>
        /// Example: 256 dots with a cell width of 2.5 gives 640 units.
        /// </summary>
        public double CanvasScreenWidth => CanvasDotWidth * CellWidth;
        public double CanvasScreenHeight => CanvasDotHeight * CellHeight;

        public double Fps
        {
            get => Project.Animation.Fps;
            set
            {
                double oldValue = Project.Animation.Fps;
                // Clamped to 1–60, so 75 becomes 60; an unchanged value returns early and adds no
                // undo entry.
                double newValue = Math.Clamp(value, 1.0, 60.0);
                if (newValue == oldValue) return;
                _undo.Execute(new AnimationPropertyCommand("fps変更", AnimationPropertyKind.Fps, oldValue, newValue));
                OnPropertyChanged(nameof(Fps));
                // The placeholder duration is derived from fps, so it is refreshed too.
                OnPropertyChanged(nameof(FpsPlaceholderMs));
            }
        }

        public bool Loop
        {
            get => Project.Animation.Loop;
            set
            {
                bool oldValue = Project.Animation.Loop;
                if (value == oldValue) return;
                _undo.Execute(new AnimationPropertyCommand("ループ切替", AnimationPropertyKind.Loop, oldValue, value));
                OnPropertyChanged(nameof(Loop));
            }
        }

        public int? CurrentFrameDurationMs
        {
            get => CurrentFrame?.DurationMs;
            set
            {
                var frame = CurrentFrame;
                if (frame == null) return;
                int? oldValue = frame.DurationMs;
                // Null means the frame falls back to the fps-derived duration; any value is raised
                // to at least 1, so 0 or -5 becomes 1.
                int? newValue = value.HasValue ? Math.Max(1, value.Value) : null;
                if (newValue == oldValue) return;
                // The command stores the index of the frame current at the time of the edit.
                _undo.Execute(new FrameDurationCommand("表示時間変更", CurrentFrameIndex, oldValue, newValue));
                OnPropertyChanged(nameof(CurrentFrameDurationMs));
                OnPropertyChanged(nameof(ShowDurationPlaceholder));
            }
        }

        /// <summary>
        /// Example: 12 fps gives 1000 / 12 = 83.33, rounded to 83 ms.
        /// </summary>
        public int FpsPlaceholderMs => (int)Math.Round(1000.0 / Project.Animation.Fps);
        public bool ShowDurationPlaceholder => CurrentFrameDurationMs == null;

        private AnimationFrame? CurrentFrame
        {
            get
            {
                // Bounds-checked against the frame list, so an index left over after frames were
                // removed yields null instead of throwing.
                if (CurrentFrameIndex < 0 || CurrentFrameIndex >= Project.Animation.Frames.Count) return null;
                return Project.Animation.Frames[CurrentFrameIndex];
            }
        }

        private AnimationFrame? FrameAt(int frameIndex)
        {
            if (frameIndex < 0 || frameIndex >= Project.Animation.Frames.Count) return null;
            return Project.Animation.Frames[frameIndex];
        }

        public void SelectFrame(int frameIndex)
        {
            // Out-of-range or already-current indices are ignored, so MoveToPreviousFrame on frame
            // 0 does nothing.
            if (frameIndex < 0 || frameIndex >= FrameCount) return;
            if (frameIndex == Project.ViewState.CurrentFrameIndex) return;
            // Frame changes are refused while floating content exists; the user is told to commit
            // it first.
            if (!EnsureNotFloating("フレームを切り替えて")) return;
            MoveCurrentFrameTo(frameIndex);
        }

        public void MoveToPreviousFrame() => SelectFrame(Project.ViewState.CurrentFrameIndex - 1);
        public void MoveToNextFrame() => SelectFrame(Project.ViewState.CurrentFrameIndex + 1);
        public void MoveToFirstFrame() => SelectFrame(0);
        public void MoveToLastFrame() => SelectFrame(FrameCount - 1);

        public void InsertEmptyFrame()
        {
            if (!EnsureNotFloating("フレームを追加して")) return;
            // The new frame goes right after the current one, and the view state points at it
            // before the command runs, so it becomes current. Example: current 2 inserts at 3.
            int insertAfter = Project.ViewState.CurrentFrameIndex + 1;
            Project.ViewState.CurrentFrameIndex = insertAfter;
            _undo.Execute(new FrameInsertCommand("フレーム追加", insertAfter, FrameInsertMode.Empty, 0));
            // Pushes the new view-state index into CurrentFrameIndex, PlaybackFrame and the
            // dependent flags.
            SyncLocalFrameState();
        }

        public void InsertDuplicateFrame()
        {
            if (!EnsureNotFloating("フレームを追加して")) return;
            int source = Project.ViewState.CurrentFrameIndex;
            int insertAfter = source + 1;
            Project.ViewState.CurrentFrameIndex = insertAfter;
            // Duplicate mode copies the frame at the old current index into the new slot.
            _undo.Execute(new FrameInsertCommand("フレーム複製", insertAfter, FrameInsertMode.Duplicate, source));
            SyncLocalFrameState();
        }

        public void RemoveCurrentFrame()
        {
            // The last remaining frame is never removed.
            if (!CanRemoveCurrentFrame) return;
            if (!EnsureNotFloating("フレームを削除して")) return;
            // The command is built against the project, and its AffectedFrame, when present,
            // becomes the current frame before it executes.
            var command = new FrameRemoveCommand("フレーム削除", Project, Project.ViewState.CurrentFrameIndex);
            if (command.AffectedFrame is int affected)
                Project.ViewState.CurrentFrameIndex = affected;
            _undo.Execute(command);
            SyncLocalFrameState();
        }

        public void MoveFrameBackward()
        {
            int from = Project.ViewState.CurrentFrameIndex;
            if (from <= 0) return;
            if (!EnsureNotFloating("フレームを移動して")) return;
            MoveFrame(from, from - 1);
            // Reported one-based: moving index 0 forward reads as frame 1 to 2.
            ReportFrameMoved(from, from - 1);
        }

        public void MoveFrameForward()
        {
            int from = Project.ViewState.CurrentFrameIndex;
            if (from >= FrameCount - 1) return;
            if (!EnsureNotFloating("フレームを移動して")) return;
            MoveFrame(from, from + 1);
            ReportFrameMoved(from, from + 1);
        }

        private void ReportFrameMoved(int from, int to)
        {
            _status.ShowMessage($"フレーム {from + 1} を {to + 1} へ移動しました。");
        }

        private void MoveFrame(int from, int to)
        {
            // The current index follows the moved frame to its new position.
            Project.ViewState.CurrentFrameIndex = to;
            _undo.Execute(new FrameMoveCommand("フレーム移動", from, to));
            SyncLocalFrameState();
        }

        public void BeginCellDrag(LayerNode node, int frameIndex)
        {
            // Reference layers do not take part in frame-apply toggling.
            if (node is ReferenceLayer) return;
            if (frameIndex < 0 || frameIndex >= FrameCount) return;
            _dragCommands = new List<IEditCommand>();
            _dragVisited = new HashSet<(Guid, int)>();
            // The target is the inverse of the first cell: if that cell is applied, the whole drag
            // sets cells to not applied.
            _dragTargetApplied = !node.IsAppliedAt(frameIndex);
            ApplyCellDrag(node, frameIndex);
        }

        public void ContinueCellDrag(LayerNode node, int frameIndex)
        {
            if (_dragCommands == null) return;
            if (node is ReferenceLayer) return;
            if (frameIndex < 0 || frameIndex >= FrameCount) return;
            ApplyCellDrag(node, frameIndex);
        }

        public void EndCellDrag()
        {
            // The changes were already applied during the drag via ExecuteWithoutRecording; here
            // they are handed to the undo stack as one entry, either a lone command or all of them
            // wrapped in a CompositeCommand. An empty drag adds nothing.
            if (_dragCommands is { Count: > 0 })
            {
                _undo.Push(_dragCommands.Count == 1
                    ? _dragCommands[0]
                    : new CompositeCommand("フレーム適用切替", _dragCommands));
            }
            _dragCommands = null;
            _dragVisited = null;
        }

        private void ApplyCellDrag(LayerNode node, int frameIndex)
        {
            // HashSet.Add returns false for a cell seen earlier in this drag.
            if (!_dragVisited!.Add((node.Id, frameIndex))) return;
            // Cells already in the target state are skipped and add no command.
            if (node.IsAppliedAt(frameIndex) == _dragTargetApplied) return;
            var command = new LayerFrameApplyCommand(node.Id, frameIndex, !_dragTargetApplied, _dragTargetApplied);
            _undo.ExecuteWithoutRecording(command);
            _dragCommands!.Add(command);
        }

        private void MoveCurrentFrameTo(int frameIndex)
        {
            Project.ViewState.CurrentFrameIndex = frameIndex;
            // Raising the event leads to OnFrameChanged, which stops playback and resyncs local
            // state.
            _session.RaiseFrameChanged();
        }

        private bool EnsureNotFloating(string actionText)
        {
            // Returns true when nothing is floating; otherwise it shows a message built from
            // actionText and returns false.
            if (!_floating.IsFloating) return true;
            _status.ShowMessage("浮遊コンテンツを確定してから" + actionText + "ください。");
            return false;
        }

        public void PlayForward() => Play(PlaybackDirection.Forward);
        public void PlayReverse() => Play(PlaybackDirection.Backward);
        /// <summary>
        /// Starting from the stopped state always plays forward.
        /// </summary>
        public void TogglePlayback() { if (IsPlaying) Stop(); else PlayForward(); }
        public void Stop()
        {
            if (!IsPlaying) return;
            StopPlaybackTimer();
            // StopPlaybackTimer resets PlaybackFrame to the current frame, so the re-render shows
            // the edited frame again.
            if (_isActive) RecomputeBitmap();
        }

        private void Play(PlaybackDirection direction)
        {
            _direction = direction;
            // Playback starts on the current frame; the first tick moves to its neighbour.
            PlaybackFrame = Project.ViewState.CurrentFrameIndex;
            IsPlaying = true;
            RecomputeBitmap();
            // The first interval uses the starting frame's duration.
            ScheduleNextTick();
        }

        private void StopPlaybackTimer()
        {
            // When not playing, only the timer is stopped and PlaybackFrame is left as is.
            if (!IsPlaying) { _playbackTimer.Stop(); return; }
            _playbackTimer.Stop();
            IsPlaying = false;
            PlaybackFrame = Project.ViewState.CurrentFrameIndex;
        }

        private void OnPlaybackTick(object? sender, EventArgs e)
        {
            int targetFrame = _direction == PlaybackDirection.Forward ? PlaybackFrame + 1 : PlaybackFrame - 1;
            // Stepping past either end wraps when looping: forward from index 4 of 5 gives 5,
            // which is out of range, so it becomes 0; without looping playback stops on the last
            // shown frame.
            if (targetFrame < 0 || targetFrame >= FrameCount)
            {
                if (!Project.Animation.Loop)
                {
                    Stop();
                    return;
                }
                targetFrame = _direction == PlaybackDirection.Forward ? 0 : FrameCount - 1;
            }
            PlaybackFrame = targetFrame;
            RecomputeBitmap();
            ScheduleNextTick();
        }

        private void ScheduleNextTick()
        {
            _playbackTimer.Stop();
            // An out-of-range index falls back to a default frame, so an interval can still be
            // computed.
            var frame = FrameAt(PlaybackFrame) ?? new AnimationFrame();
            int durationMs = frame.GetEffectiveDurationMs(Project.Animation.Fps);
            // Floored at 1 ms so the timer never gets a zero or negative interval.
            _playbackTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, durationMs));
            _playbackTimer.Start();
        }

        /// <summary>
        /// Deactivating stops playback, and activating renders once, since rendering is skipped
        /// while inactive.
        /// </summary>
        public void SetActive(bool active)
        {
            if (_isActive == active) return;
            _isActive = active;
            if (!active)
            {
                if (IsPlaying) Stop();
                return;
            }
            RecomputeBitmap();
        }

        public void SetViewport(Size viewport)
        {
            _lastViewport = viewport;
            UpdateCellSize();
        }

        private void UpdateCellSize()
        {
            var aspect = AspectMetrics.For(Project.DotAspect);
            var canvas = Project.Canvas;
            double c;
            
            // AutoFit picks the largest scale that fits both dimensions. Example: 320x200 dots at
            // display scale 1 in a 640x300 viewport gives fitWidth 2, fitHeight 1.5, so 1.5. Empty
            // sizes fall back to 1, and the result is never below 0.05.
            if (ZoomChoice == PreviewZoomChoice.AutoFit)
            {
                double contentWidth = canvas.Width * aspect.DisplayScaleX;
                double contentHeight = canvas.Height * aspect.DisplayScaleY;
                double fitWidth = contentWidth > 0.0 && _lastViewport.Width > 0.0 ? _lastViewport.Width / contentWidth : 1.0;
                double fitHeight = contentHeight > 0.0 && _lastViewport.Height > 0.0 ? _lastViewport.Height / contentHeight : 1.0;
                c = Math.Max(0.05, Math.Min(fitWidth, fitHeight));
            }
            else
            {
                // Any other choice uses the enum's numeric value as the zoom factor.
                c = (int)ZoomChoice;
            }
            
            // Each dot cell is the zoom times the aspect's display scale, so non-square dots
            // stretch on one axis.
            CellWidth = c * aspect.DisplayScaleX;
            CellHeight = c * aspect.DisplayScaleY;
            OnPropertyChanged(nameof(CanvasScreenWidth));
            OnPropertyChanged(nameof(CanvasScreenHeight));
            if (_isActive && IsCrtVisible) RenderCrt();
        }

        public void SetRenderScale(double scaleX, double scaleY)
        {
            if (scaleX <= 0.0 || scaleY <= 0.0) return;
            // Changes under 0.001 on both axes are ignored to avoid re-rendering the CRT output
            // for rounding noise.
            if (Math.Abs(_renderScaleX - scaleX) < 0.001 && Math.Abs(_renderScaleY - scaleY) < 0.001) return;
            _renderScaleX = scaleX;
            _renderScaleY = scaleY;
            if (_isActive && IsCrtVisible) RenderCrt();
        }

        private void RecomputeBitmap()
        {
            var canvas = Project.Canvas;
            var size = new SizeI(canvas.Width, canvas.Height);
            
            _playbackPaletteLut.RebuildForExport(Project.Palette);
            // Composites the whole layer tree for PlaybackFrame in playback mode, with the
            // palette's canvas default index as the base colour.
            _playbackCompositeCache.RecompositeAll(Project.RootFolder, size, RenderMode.Playback, PlaybackFrame, Project.Palette.CanvasDefaultIndex);

            TransferToBitmap();
        }

        private void TransferToBitmap()
        {
            var current = _playbackCompositeCache.Current;
            int width = PlaybackBitmap.PixelWidth;
            int height = PlaybackBitmap.PixelHeight;
            // Four bytes per pixel with no row padding, matching the buffer size.
            int stride = width * 4;
            
            for (int y = 0; y < height; y++)
            {
                int rowOffset = y * stride;
                for (int x = 0; x < width; x++)
                {
                    byte index = current[x, y];
                    var color = _playbackPaletteLut[index];
                    // Tuple order is B, G, R, A, the same byte order as Bgra32.
                    byte b = color.Item1, g = color.Item2, r = color.Item3, a = color.Item4;
                    int pixelOffset = rowOffset + x * 4;
                    _transferBuffer![pixelOffset]     = b;
                    _transferBuffer![pixelOffset + 1] = g;
                    _transferBuffer![pixelOffset + 2] = r;
                    _transferBuffer![pixelOffset + 3] = a;
                }
            }

            // Writes the whole buffer in one call; the buffer must match the bitmap size, which
            // OnCanvasChanged keeps true.
            PlaybackBitmap.WritePixels(new Int32Rect(0, 0, width, height), _transferBuffer!, stride, 0);
            // CRT visibility is read straight from settings with no change event, so it is
            // re-announced on every transfer to pick up toggles.
            OnPropertyChanged(nameof(IsCrtVisible));
            OnPropertyChanged(nameof(IsPlainPlaybackVisible));
            if (IsCrtVisible) RenderCrt();
        }

        private void RenderCrt()
        {
            // Output size in device pixels: a 640-unit canvas at render scale 1.25 gives 800
            // pixels; sizes below 1 skip rendering.
            int outputWidth = (int)Math.Round(CanvasScreenWidth * _renderScaleX);
            int outputHeight = (int)Math.Round(CanvasScreenHeight * _renderScaleY);
            if (outputWidth < 1 || outputHeight < 1) return;
            
            var preferences = _appSettings.PreviewBackground;
            // Either the checker background or a solid background in the preferred colour.
            var background = preferences.Kind == PreviewBackgroundKind.Checker
                ? PSet.Core.Imaging.CrtBackground.Checker
                : new PSet.Core.Imaging.CrtBackground(false, preferences.Color);
            var rendered = _crtRenderer.Render(
                _playbackCompositeCache.Current, _playbackPaletteLut,
                CanvasDotWidth, CanvasDotHeight, AspectMetrics.For(Project.DotAspect),
                outputWidth, outputHeight, background, _appSettings.CrtFilter);
            
            // CrtBitmap is replaced only when the renderer reports that it rendered.
            if (rendered) CrtBitmap = _crtRenderer.Bitmap;
        }

        private void OnPixelsChanged(Guid layerId, RectI dirtyRect)
        {
            // Any pixel edit stops playback and redraws the current frame if active.
            StopPlaybackTimer();
            if (_isActive) RecomputeBitmap();
        }
        private void OnStructureChanged()
        {
            StopPlaybackTimer();
            // The number list is rebuilt before FrameCount and the other dependent properties are
            // announced.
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
            if (_isActive) RecomputeBitmap();
        }
        private void OnFrameChanged()
        {
            StopPlaybackTimer();
            SyncLocalFrameState();
        }
        private void SyncLocalFrameState()
        {
            // The view state is the source of truth, and the local index and playback position are
            // copied from it.
            CurrentFrameIndex = Project.ViewState.CurrentFrameIndex;
            PlaybackFrame = CurrentFrameIndex;
            OnPropertyChanged(nameof(CanMoveFrameBackward));
            OnPropertyChanged(nameof(CanMoveFrameForward));
            OnPropertyChanged(nameof(CanSelectPreviousFrame));
            OnPropertyChanged(nameof(CanSelectNextFrame));
            OnPropertyChanged(nameof(DisplayPosition));
            OnPropertyChanged(nameof(CurrentFrameDurationMs));
            OnPropertyChanged(nameof(ShowDurationPlaceholder));
            if (_isActive) RecomputeBitmap();
        }
        private void OnCanvasChanged()
        {
            StopPlaybackTimer();
            var canvas = Project.Canvas;
            CanvasDotWidth = canvas.Width;
            CanvasDotHeight = canvas.Height;
            // A new bitmap and buffer sized to the new canvas are required, since TransferToBitmap
            // loops over the bitmap's size and writes into the buffer.
            PlaybackBitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _transferBuffer = new byte[canvas.Width * canvas.Height * 4];
            UpdateCellSize();
            if (_isActive) RecomputeBitmap();
        }

        private void RebuildFrameNumbers()
        {
            int count = FrameCount;
            // The list is always 1..count, so an equal count means the contents are already right.
            if (FrameNumbers.Count == count) return;
            FrameNumbers.Clear();
            for (int f = 1; f <= count; f++)
                FrameNumbers.Add(f);
        }

        public void Dispose()
        {
            // Safe to call twice; later calls return at once.
            if (_disposed) return;
            _disposed = true;
            _playbackTimer.Stop();
            _playbackTimer.Tick -= OnPlaybackTick;
            _session.StructureChanged -= OnStructureChanged;
            _session.FrameChanged -= OnFrameChanged;
            _session.PixelsChanged -= OnPixelsChanged;
            _session.CanvasChanged -= OnCanvasChanged;
        }

        /// <summary>
        /// Backing fields for the generated observable properties bound by the window.
        /// </summary>
        [ObservableProperty] private int _currentFrameIndex;
        [ObservableProperty] private bool _isTopmost;
        [ObservableProperty] private int _playbackFrame;
        [ObservableProperty] private bool _isPlaying;
        [ObservableProperty] private PreviewZoomChoice _zoomChoice;
        [ObservableProperty] private WriteableBitmap _playbackBitmap;
        [ObservableProperty] private WriteableBitmap? _crtBitmap;
        [ObservableProperty] private int _canvasDotWidth;
        [ObservableProperty] private int _canvasDotHeight;
        [ObservableProperty] private double _cellWidth;
        [ObservableProperty] private double _cellHeight;

        /// <summary>
        /// CanStop mirrors IsPlaying and must be re-announced with it.
        /// </summary>
        partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(CanStop));
        /// <summary>
        /// A new zoom choice recomputes the cell size and canvas screen size.
        /// </summary>
        partial void OnZoomChoiceChanged(PreviewZoomChoice value) => UpdateCellSize();
    }
}
