/*
 * Mirrors the document in a separate preview window and converts the editor's index-based image to
 * a Bgra32 bitmap as it would be exported. It keeps its own composite cache and palette lookup, so
 * the editor's compositing and undo are never touched. Session events either record a dirty
 * rectangle or trigger a full recomposite and LUT rebuild. Dirty rectangles are merged and then
 * flushed once per WPF render tick, and the same tick redraws the CRT image at most every 50 ms.
 * Work is done only while the window is active and the view is export-equivalent or playing;
 * anything that re-enables tracking rebuilds from scratch.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.App.Imaging;
using PSet.App.Services;
using PSet.Core;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App.ViewModels;

/// <summary>
/// 別ウィンドウのプレビュー（§7.7、§11.8）。即時プレビュー専用の POCO Composite でアプリ書き込みを追従。
/// エディタ本体の合成状態・Undo は一切汚さない独立経路。
/// </summary>
public sealed partial class PreviewWindowViewModel : ObservableObject, IDisposable
{
    private readonly DocumentSession _session;
    private readonly CompositeCache _compositeCache = new();
    private readonly PaletteLut _paletteLut = new();
    private readonly PlaybackState _playback;
    private readonly PlaybackController _playbackController;
    private readonly AppSettings _appSettings;
    private readonly ISettingsRepository _settingsRepository;
    private readonly CrtPreviewRenderer _crtRenderer = new();
    /// <summary>
    /// Monotonic clock used only to measure the gap between CRT renders.
    /// </summary>
    private readonly Stopwatch _crtClock = Stopwatch.StartNew();
    private Size _lastViewport = new(400, 400);
    /// <summary>
    /// Negative infinity makes the first time check pass, so the first CRT render is never delayed.
    /// </summary>
    private double _lastCrtRenderMs = double.NegativeInfinity;
    /// <summary>
    /// Device pixels per layout unit, used to size the CRT output in physical pixels.
    /// </summary>
    private double _renderScaleX = 1;
    private double _renderScaleY = 1;
    private const double CrtMinimumIntervalMs = 50; // §15.5.1 最低約20fps
    /// <summary>
    /// Sized for the whole canvas (width × height × 4), so any clipped sub-rectangle fits in it; it
    /// must be reallocated whenever the canvas size changes.
    /// </summary>
    private byte[] _transferBuffer;
    /// <summary>
    /// Union of all pixel edits since the last render tick; null means nothing is pending.
    /// </summary>
    private RectI? _pendingDirtyRect;
    private bool _isActive;
    private bool _disposed;
    private bool _crtDirty;

    public CanvasViewModel Canvas { get; }
    public Project Project => _session.Project;

    [ObservableProperty]
    private WriteableBitmap _bitmap;

    [ObservableProperty]
    private int _canvasDotWidth;

    [ObservableProperty]
    private int _canvasDotHeight;

    [ObservableProperty]
    private double _cellWidth;

    [ObservableProperty]
    private double _cellHeight;

    [ObservableProperty]
    private bool _isTopmost;

    [ObservableProperty]
    private PreviewZoomChoice _zoomChoice;

    [ObservableProperty]
    private PreviewMode _mode;

    [ObservableProperty]
    private PreviewBackgroundKind _backgroundKind;

    [ObservableProperty]
    private Color _backgroundColor;

    [ObservableProperty]
    private WriteableBitmap _crtBitmap;

    public double CanvasScreenWidth => CanvasDotWidth * CellWidth;
    public double CanvasScreenHeight => CanvasDotHeight * CellHeight;

    /// <summary>
    /// While playback runs, the preview always shows the export-equivalent result, whatever the
    /// chosen mode.
    /// </summary>
    public bool IsExportEquivalentMode => Mode == PreviewMode.ExportEquivalent || _playback.IsPlaying;

    public CrtFilterSettings CrtSettings => _appSettings.CrtFilter;

    public bool IsCrtEnabled => _appSettings.CrtFilter.IsEnabled;

    /// <summary>CRT有効かつ出力相当モードでのみCRTを表示。</summary>
    public bool IsCrtVisible => IsCrtEnabled && IsExportEquivalentMode;

    /// <summary>
    /// When the CRT image is visible it takes the place of the plain bitmap and both background
    /// layers, so those flags turn off together.
    /// </summary>
    public bool IsPlainExportEquivalentMode => IsExportEquivalentMode && !IsCrtVisible;
    public bool IsCheckerBackgroundVisible => IsCheckerBackground && !IsCrtVisible;
    public bool IsSolidBackgroundVisible => IsSolidBackground && !IsCrtVisible;

    public bool IsSameAsEditorMode => Mode == PreviewMode.SameAsEditor && !_playback.IsPlaying;

    public bool IsSolidBackground => BackgroundKind == PreviewBackgroundKind.Color;

    public bool IsCheckerBackground => BackgroundKind == PreviewBackgroundKind.Checkerboard;

    public PreviewWindowViewModel(
        DocumentSession session,
        CanvasViewModel canvas,
        PlaybackState playback,
        PlaybackController playbackController,
        PlaybackBarViewModel playbackBar,
        AppSettings appSettings,
        ISettingsRepository settingsRepository)
    {
        _session = session;
        _playback = playback;
        _playbackController = playbackController;
        PlaybackBar = playbackBar;
        Canvas = canvas;
        _appSettings = appSettings;
        _settingsRepository = settingsRepository;

        var canvasInfo = Project.Canvas;
        // Fields are assigned directly, which bypasses the generated setters, so no change
        // notifications fire and OnModeChanged does not write the mode back into ViewState during
        // construction.
        _canvasDotWidth = canvasInfo.Width;
        _canvasDotHeight = canvasInfo.Height;

        // One bitmap pixel per canvas dot at 96 dpi; on-screen size comes from the cell size, not
        // from the bitmap.
        _bitmap = new WriteableBitmap(canvasInfo.Width, canvasInfo.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
        _transferBuffer = new byte[canvasInfo.Width * canvasInfo.Height * 4];
        _mode = Project.ViewState.PreviewMode;
        _backgroundKind = appSettings.PreviewBackground.Kind;
        _backgroundColor = Color.FromRgb(appSettings.PreviewBackground.Color.R, appSettings.PreviewBackground.Color.G, appSettings.PreviewBackground.Color.B);

        // The lookup tables must exist before the first conversion or CRT render reads them.
        _paletteLut.RebuildForExport(Project.Palette);
        _paletteLut.RebuildWork(Project.WorkPalette, forExport: true);
        UpdateCellSize();

        _session.PixelsChanged += OnPixelsChanged;
        _session.StructureChanged += OnStructureChanged;
        _session.PaletteChanged += OnPaletteChanged;
        _session.CanvasChanged += OnCanvasChanged;
        _session.FrameChanged += OnStructureChanged;
        _playback.Changed += OnPlaybackChanged;
        // Rendering is a static event, so it holds a reference to this instance until Dispose
        // removes the handler.
        CompositionTarget.Rendering += OnRendering;
    }

    /// <summary>
    /// During playback the frame comes from the playback state; otherwise it is the editor's
    /// current frame.
    /// </summary>
    private int FrameToShow => _playback.IsPlaying ? _playback.Frame : Project.ViewState.CurrentFrameIndex;

    /// <summary>
    /// 別ウィンドウを非表示（最小化）にしたときは合成・転送を止める（§7.7）。
    /// 再表示時に1回だけ全域再合成する。
    /// </summary>
    private bool ShouldTrackExportComposite => _isActive && (Mode == PreviewMode.ExportEquivalent || _playback.IsPlaying);

    /// <summary>プレビュー窓のコントロールバーが操作する再生コンポーネント（エディタ側と共有）（§23.3.5）。</summary>
    public PlaybackBarViewModel PlaybackBar { get; }

    /// <summary>
    /// 再生状態の変化で表示モードの判定が変わるため関連プロパティを通知し、
    /// 追跡中（<see cref="ShouldTrackExportComposite"/>）ならdirty集約を捨てて全域再合成する（§7.10）。
    /// </summary>
    private void OnPlaybackChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsExportEquivalentMode));
        OnPropertyChanged(nameof(IsSameAsEditorMode));
        OnPropertyChanged(nameof(IsPlainExportEquivalentMode));
        OnPropertyChanged(nameof(IsCrtVisible));
        OnPropertyChanged(nameof(IsCheckerBackgroundVisible));
        OnPropertyChanged(nameof(IsSolidBackgroundVisible));
        // Starting or stopping playback can change the frame or the mode, so a rectangle queued
        // earlier no longer applies and the whole image is recomposed.
        if (!ShouldTrackExportComposite) return;
        _pendingDirtyRect = null;
        _paletteLut.RebuildForExport(Project.Palette);
        _paletteLut.RebuildWork(Project.WorkPalette, forExport: true);
        RecomputeExportBitmap();
    }

    public void SetActive(bool active)
    {
        // Edits are ignored while inactive, so reactivating in a tracking mode needs a full LUT
        // rebuild and recomposite rather than a dirty-region update.
        if (_isActive == active) return;
        _isActive = active;
        _pendingDirtyRect = null;
        if (active && (Mode == PreviewMode.ExportEquivalent || _playback.IsPlaying))
        {
            _paletteLut.RebuildForExport(Project.Palette);
            _paletteLut.RebuildWork(Project.WorkPalette, forExport: true);
            RecomputeExportBitmap();
        }
    }

    public void SetViewport(Size viewport)
    {
        _lastViewport = viewport;
        UpdateCellSize();
    }

    public void SetRenderScale(double scaleX, double scaleY)
    {
        // Non-positive scales are rejected, and changes under 0.001 are ignored so that repeated
        // layout passes do not trigger CRT redraws.
        if (scaleX <= 0 || scaleY <= 0) return;
        if (Math.Abs(_renderScaleX - scaleX) < 0.001 && Math.Abs(_renderScaleY - scaleY) < 0.001) return;
        _renderScaleX = scaleX;
        _renderScaleY = scaleY;
        InvalidateCrt();
    }

    /// <summary>
    /// CRT有効状態を即時反映してから保存する。
    /// </summary>
    public async Task SetCrtEnabledAsync(bool enabled)
    {
        // An unchanged value returns at once without saving; otherwise the display updates before
        // the save is awaited.
        if (_appSettings.CrtFilter.IsEnabled == enabled) return;
        _appSettings.CrtFilter.IsEnabled = enabled;
        NotifyCrtSettingsChanged();
        await _settingsRepository.SaveAsync(_appSettings, Bootstrap.AppDataPaths.SettingsFile);
    }

    /// <summary>
    /// CRT設定を保存する。
    /// </summary>
    public Task SaveCrtSettingsAsync() => _settingsRepository.SaveAsync(_appSettings, Bootstrap.AppDataPaths.SettingsFile);

    /// <summary>
    /// 設定ダイアログから <see cref="AppSettings.CrtFilter"/> を直接更新した場合の再描画通知。
    /// </summary>
    public void NotifyCrtSettingsChanged()
    {
        OnPropertyChanged(nameof(IsCrtEnabled));
        OnPropertyChanged(nameof(IsCrtVisible));
        OnPropertyChanged(nameof(IsPlainExportEquivalentMode));
        OnPropertyChanged(nameof(IsCheckerBackgroundVisible));
        OnPropertyChanged(nameof(IsSolidBackgroundVisible));
        // Clearing the last render time lets the next tick redraw at once without waiting out the
        // 50 ms interval.
        _lastCrtRenderMs = double.NegativeInfinity;
        InvalidateCrt();
    }

    private void UpdateCellSize()
    {
        var aspect = AspectMetrics.For(Project.DotAspect);
        var canvas = Project.Canvas;

        double scale;
        // Example: a 64×32 canvas with display scales of 1 in a 400×400 viewport gives fitX 6.25
        // and fitY 12.5, so the scale is 6.25. A zero-sized viewport or canvas gives 1 for that
        // axis, and the result is never below 0.05.
        if (ZoomChoice == PreviewZoomChoice.Fit)
        {
            var displayWidth = canvas.Width * aspect.DisplayScaleX;
            var displayHeight = canvas.Height * aspect.DisplayScaleY;
            var fitX = displayWidth > 0 && _lastViewport.Width > 0 ? _lastViewport.Width / displayWidth : 1;
            var fitY = displayHeight > 0 && _lastViewport.Height > 0 ? _lastViewport.Height / displayHeight : 1;
            scale = Math.Max(0.05, Math.Min(fitX, fitY));
        }
        else
        {
            // For fixed zooms, the enum's underlying integer value is used directly as the scale
            // factor.
            scale = (int)ZoomChoice;
        }

        CellWidth = scale * aspect.DisplayScaleX;
        CellHeight = scale * aspect.DisplayScaleY;
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
        InvalidateCrt();
    }

    public async Task SetBackgroundKindAsync(PreviewBackgroundKind kind)
    {
        BackgroundKind = kind;
        OnPropertyChanged(nameof(IsSolidBackground));
        OnPropertyChanged(nameof(IsCheckerBackground));
        OnPropertyChanged(nameof(IsCheckerBackgroundVisible));
        OnPropertyChanged(nameof(IsSolidBackgroundVisible));
        InvalidateCrt();
        _appSettings.PreviewBackground.Kind = kind;
        await _settingsRepository.SaveAsync(_appSettings, Bootstrap.AppDataPaths.SettingsFile);
    }

    public async Task SetBackgroundColorAsync(Rgb24 color)
    {
        BackgroundColor = Color.FromRgb(color.R, color.G, color.B);
        InvalidateCrt();
        _appSettings.PreviewBackground.Color = color;
        await _settingsRepository.SaveAsync(_appSettings, Bootstrap.AppDataPaths.SettingsFile);
    }

    private void OnPixelsChanged(System.Guid layerId, RectI dirtyRect)
    {
        if (!ShouldTrackExportComposite) return;
        // Edits only grow the pending rectangle; compositing is deferred to the next render tick,
        // so many edits in one frame cost one recomposite.
        _pendingDirtyRect = _pendingDirtyRect is { } existing ? existing.Union(dirtyRect) : dirtyRect;
    }

    private void OnStructureChanged()
    {
        // Cell size is recomputed even when not tracking, because layout depends on it in every
        // mode.
        UpdateCellSize();
        if (!ShouldTrackExportComposite) return;
        _paletteLut.RebuildForExport(Project.Palette);
        _paletteLut.RebuildWork(Project.WorkPalette, forExport: true);
        RecomputeExportBitmap();
    }

    private void OnPaletteChanged()
    {
        if (!ShouldTrackExportComposite) return;
        _paletteLut.RebuildForExport(Project.Palette);
        _paletteLut.RebuildWork(Project.WorkPalette, forExport: true);
        // The composite holds palette indices, so a palette change needs only a new LUT and a full
        // re-conversion, not a recomposite.
        TransferToBitmap(new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height));
        InvalidateCrt();
    }

    private void OnCanvasChanged()
    {
        var canvas = Project.Canvas;
        CanvasDotWidth = canvas.Width;
        CanvasDotHeight = canvas.Height;
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
        // The bitmap is replaced before recompositing, because TransferToBitmap clips against its
        // size and would otherwise write to the old dimensions.
        Bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
        _transferBuffer = new byte[canvas.Width * canvas.Height * 4];
        if (ShouldTrackExportComposite)
        {
            _paletteLut.RebuildForExport(Project.Palette);
            _paletteLut.RebuildWork(Project.WorkPalette, forExport: true);
            RecomputeExportBitmap();
        }
        // Runs after the size change so that fit zoom uses the new canvas dimensions.
        UpdateCellSize();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (!ShouldTrackExportComposite) return;
        if (_pendingDirtyRect is { } rect)
        {
            // The rectangle is cleared before compositing, so edits raised during this work are
            // held for the next tick.
            _pendingDirtyRect = null;
            _compositeCache.RecompositeRegion(Project.RootFolder, rect, RenderMode.Export, FrameToShow, Project.Palette.CanvasDefaultIndex, Project.Palette.BuildTransparentIndexTable());
            TransferToBitmap(rect);
            _crtDirty = true;
        }
        // Runs on every tracked tick, so a render skipped by the throttle is retried on a later
        // tick while the flag stays set.
        RenderCrtIfNeeded();
    }

    private void RecomputeExportBitmap()
    {
        var canvas = Project.Canvas;
        var size = new SizeI(canvas.Width, canvas.Height);
        _compositeCache.RecompositeAll(Project.RootFolder, size, RenderMode.Export, FrameToShow, Project.Palette.CanvasDefaultIndex, Project.Palette.BuildTransparentIndexTable());
        TransferToBitmap(new RectI(0, 0, canvas.Width, canvas.Height));
        _crtDirty = true;
    }

    private void InvalidateCrt() => _crtDirty = true;

    private void RenderCrtIfNeeded()
    {
        if (!_crtDirty || !IsCrtVisible) return;
        var now = _crtClock.Elapsed.TotalMilliseconds;
        // Within 50 ms of the last render this returns with the flag still set, which caps the CRT
        // at about 20 renders per second without losing the update.
        if (now - _lastCrtRenderMs < CrtMinimumIntervalMs) return;

        _lastCrtRenderMs = now;
        // The flag is cleared before the size check, so a zero-sized result does not retry every
        // tick.
        _crtDirty = false;
        // Example: a 400-unit-wide canvas on screen at render scale 1.5 gives a 600-pixel-wide CRT
        // image.
        var width = (int)Math.Round(CanvasScreenWidth * _renderScaleX);
        var height = (int)Math.Round(CanvasScreenHeight * _renderScaleY);
        if (width < 1 || height < 1) return;

        var background = BuildCrtBackground();
        // The displayed CRT bitmap is replaced only when the renderer reports success.
        if (_crtRenderer.Render(_compositeCache.Current, _paletteLut, CanvasDotWidth, CanvasDotHeight, AspectMetrics.For(Project.DotAspect), width, height, background, _appSettings.CrtFilter))
            CrtBitmap = _crtRenderer.Bitmap;
    }

    private CrtBackground BuildCrtBackground()
    {
        if (BackgroundKind == PreviewBackgroundKind.Checkerboard)
            return CrtBackground.Checker;
        return new CrtBackground(false, new Rgb24(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B));
    }

    private void TransferToBitmap(RectI rect)
    {
        var buffer = _compositeCache.Current;
        var bitmapRect = new RectI(0, 0, Bitmap.PixelWidth, Bitmap.PixelHeight);
        // Clipping to the bitmap drops any part of the rectangle outside the current canvas, and
        // an empty result writes nothing.
        var target = rect.Intersect(bitmapRect);
        if (target.IsEmpty) return;

        // The buffer is packed tightly for the target rectangle, so the stride is its width times
        // 4 bytes, not the full bitmap row.
        var stride = target.Width * 4;
        IndexBufferBgraConverter.Convert(buffer, _paletteLut, target, _transferBuffer);
        Bitmap.WritePixels(new System.Windows.Int32Rect(target.Left, target.Top, target.Width, target.Height), _transferBuffer, stride, 0);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Every handler added in the constructor is removed here; the disposed flag makes repeated
        // calls do nothing.
        CompositionTarget.Rendering -= OnRendering;
        _session.PixelsChanged -= OnPixelsChanged;
        _session.StructureChanged -= OnStructureChanged;
        _session.PaletteChanged -= OnPaletteChanged;
        _session.CanvasChanged -= OnCanvasChanged;
        _session.FrameChanged -= OnStructureChanged;
        _playback.Changed -= OnPlaybackChanged;
    }

    partial void OnZoomChoiceChanged(PreviewZoomChoice value) => UpdateCellSize();

    partial void OnModeChanged(PreviewMode value)
    {
        // モードはドキュメントの ViewState に保持する（§7.7、§11.8）。
        Project.ViewState.PreviewMode = value;
        // A queued rectangle refers to the previous mode's state, so it is discarded.
        _pendingDirtyRect = null;
        OnPropertyChanged(nameof(IsExportEquivalentMode));
        OnPropertyChanged(nameof(IsSameAsEditorMode));
        OnPropertyChanged(nameof(IsCrtVisible));
        OnPropertyChanged(nameof(IsPlainExportEquivalentMode));
        OnPropertyChanged(nameof(IsCheckerBackgroundVisible));
        OnPropertyChanged(nameof(IsSolidBackgroundVisible));
        InvalidateCrt();
        // Switching to export-equivalent needs a full rebuild because no edits were tracked
        // before; switching away only stops tracking.
        if (value == PreviewMode.ExportEquivalent && _isActive)
        {
            _paletteLut.RebuildForExport(Project.Palette);
            _paletteLut.RebuildWork(Project.WorkPalette, forExport: true);
            RecomputeExportBitmap();
        }
    }
}
