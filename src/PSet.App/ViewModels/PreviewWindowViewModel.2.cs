/*
 * Drives a preview window that shows the document either like the editor or as the
 * export-equivalent composite. While the window is active in export-equivalent mode, it listens to
 * session events and collects dirty rectangles from pixel edits. On each WPF render tick it
 * recomposites only that region through the composite cache, maps the palette indices through the
 * LUT into a BGRA buffer, and writes them into the bitmap. Structure, frame and canvas changes
 * trigger a full recomposite, and palette changes trigger a full re-transfer. A CRT-filtered
 * bitmap is built from the same composite only when it is flagged dirty and at least 50 ms have
 * passed. Dispose unhooks the session and render events.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PSet.App.Bootstrap;
using PSet.Core;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;
using System.Diagnostics;

namespace PSet.App.ViewModels;

/// <summary>プレビュー窓。</summary>
public sealed partial class PreviewWindowViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, IDisposable
{
    private readonly DocumentSession _session;
    private readonly AppSettings _appSettings;
    private readonly ISettingsRepository _settingsRepository;
    /// <summary>
    /// Holds the composited palette-index buffer; its Current value is read both by
    /// TransferToBitmap and by the CRT renderer.
    /// </summary>
    private readonly CompositeCache _compositeCache = new();
    /// <summary>
    /// Maps palette indices to BGRA values and is rebuilt from the project palette before each full
    /// recomposite or full transfer.
    /// </summary>
    private readonly PaletteLut _paletteLut = new();
    private readonly PSet.App.Imaging.CrtPreviewRenderer _crtRenderer = new();
    /// <summary>
    /// Monotonic clock used only to throttle CRT renders to the minimum interval below.
    /// </summary>
    private readonly Stopwatch _crtClock = Stopwatch.StartNew();
    private const double CrtMinimumIntervalMs = 50.0;
    /// <summary>
    /// Scratch BGRA buffer at 4 bytes per dot. TransferToBitmap packs only the clipped rectangle's
    /// rows, so a whole-canvas size is the largest ever needed; it is reallocated whenever the
    /// canvas changes.
    /// </summary>
    private byte[] _transferBuffer;
    /// <summary>
    /// Bounding union of the dirty rectangles received since the last render tick; null means
    /// nothing is pending.
    /// </summary>
    private RectI? _pendingDirtyRect;
    private bool _isActive;
    private bool _disposed;
    private Size _lastViewport = new(400, 400);
    private bool _crtDirty;
    /// <summary>
    /// Negative infinity lets the first CRT render pass the throttle check at once.
    /// </summary>
    private double _lastCrtRenderMs = double.NegativeInfinity;
    /// <summary>
    /// Device pixels per DIP, used to size the CRT output in real pixels.
    /// </summary>
    private double _renderScaleX = 1.0;
    private double _renderScaleY = 1.0;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private WriteableBitmap _bitmap;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _canvasDotWidth;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _canvasDotHeight;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _cellWidth;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private double _cellHeight;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isTopmost;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private PreviewZoomChoice _zoomChoice;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private PreviewMode _mode;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private PreviewBackgroundKind _backgroundKind;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private System.Windows.Media.Color _backgroundColor;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private WriteableBitmap _crtBitmap;

    public CanvasViewModel Canvas { get; }
    public Project Project => _session.Project;

    /// <summary>キャンバスの画面上の幅（dpx 単位）。CRT 無効時の Image 幅バインド用。</summary>
    public double CanvasScreenWidth => CanvasDotWidth * CellWidth;
    /// <summary>キャンバスの画面上の高さ（dpx 単位）。CRT 無効時の Image 高さバインド用。</summary>
    public double CanvasScreenHeight => CanvasDotHeight * CellHeight;
    public bool IsExportEquivalentMode => Mode == PreviewMode.ExportEquivalent;
    public CrtFilterSettings CrtSettings => _appSettings.CrtFilter;
    /// <summary>CRT 有効フラグ（窓を閉じても保持）</summary>
    public bool IsCrtEnabled => _appSettings.CrtFilter.IsEnabled;
    /// <summary>CRT フィルタ表示中（IsEnabled かつ等倍再現モード）</summary>
    public bool IsCrtVisible => IsCrtEnabled && Mode == PreviewMode.ExportEquivalent;

    /// <summary>通常描画（CRT 無効）かつ等倍再現モード</summary>
    public bool IsPlainExportEquivalentMode => IsExportEquivalentMode && !IsCrtVisible;

    /// <summary>チェッカー背景を表示すべき状態。CRT 表示中は背景意味を持たないので非表示。</summary>
    public bool IsCheckerBackgroundVisible => IsCheckerBackground && !IsCrtVisible;
    /// <summary>単色背景を表示すべき状態。CRT 表示中は背景意味を持たないので非表示。</summary>
    public bool IsSolidBackgroundVisible => IsSolidBackground && !IsCrtVisible;
    public bool IsSameAsEditorMode => Mode == PreviewMode.SameAsEditor;
    public bool IsSolidBackground => BackgroundKind == PreviewBackgroundKind.Solid;
    public bool IsCheckerBackground => BackgroundKind == PreviewBackgroundKind.Checker;

    public PreviewWindowViewModel(DocumentSession session, CanvasViewModel canvas, AppSettings appSettings, ISettingsRepository settingsRepository)
    {
        _session = session;
        Canvas = canvas;
        _appSettings = appSettings;
        _settingsRepository = settingsRepository;
        // Backing fields are set directly, so no change notifications fire and the partial hooks
        // do not run; OnModeChanged, for example, would write the mode back into the view state.
        var canvasInfo = Project.Canvas;
        _canvasDotWidth = canvasInfo.Width;
        _canvasDotHeight = canvasInfo.Height;
        _bitmap = new WriteableBitmap(canvasInfo.Width, canvasInfo.Height, 96, 96, PixelFormats.Bgra32, null);
        _transferBuffer = new byte[canvasInfo.Width * canvasInfo.Height * 4];
        _mode = Project.ViewState.PreviewMode;
        _backgroundKind = appSettings.PreviewBackground.Kind;
        var c = appSettings.PreviewBackground.Color;
        _backgroundColor = System.Windows.Media.Color.FromRgb(c.R, c.G, c.B);
        _paletteLut.RebuildForExport(Project.Palette);
        UpdateCellSize();
        _session.PixelsChanged += OnPixelsChanged;
        _session.StructureChanged += OnStructureChanged;
        _session.PaletteChanged += OnPaletteChanged;
        _session.CanvasChanged += OnCanvasChanged;
        // A frame switch changes which cels are composited, so it reuses the full-recomposite
        // handler.
        _session.FrameChanged += OnStructureChanged;
        // Fires once per WPF frame; OnRendering flushes the batched dirty region here instead of
        // on every pixel event.
        System.Windows.Media.CompositionTarget.Rendering += OnRendering;
    }

    /// <summary>
    /// Events are ignored unless this is true, so the bitmap can go stale while inactive or in
    /// editor mode; SetActive and OnModeChanged rebuild it on re-entry.
    /// </summary>
    private bool ShouldTrackExportComposite => _isActive && Mode == PreviewMode.ExportEquivalent;

    public void SetActive(bool active)
    {
        if (_isActive == active)
        {
            return;
        }

        _isActive = active;
        // Dropping the pending rectangle loses nothing: entering export mode recomputes
        // everything, and leaving it stops tracking.
        _pendingDirtyRect = null;
        if (active && Mode == PreviewMode.ExportEquivalent)
        {
            _paletteLut.RebuildForExport(Project.Palette);
            RecomputeExportBitmap();
        }
    }

    public void SetViewport(Size viewport)
    {
        _lastViewport = viewport;
        UpdateCellSize();
    }

    /// <summary>
    /// CRT 出力解像度（実際に描画されるコントロールの DIP×DPI から求めたスケール）を渡す。
    /// 変化していればキャッシュを無効化し、次フレームで再計算させる。
    /// </summary>
    public void SetRenderScale(double scaleX, double scaleY)
    {
        // Non-positive scales are ignored, for example before the control has been measured.
        if (scaleX <= 0 || scaleY <= 0)
        {
            return;
        }

        // A 0.001 tolerance keeps floating-point jitter from forcing CRT re-renders.
        if (Math.Abs(_renderScaleX - scaleX) < 0.001 && Math.Abs(_renderScaleY - scaleY) < 0.001)
        {
            return;
        }

        _renderScaleX = scaleX;
        _renderScaleY = scaleY;
        InvalidateCrt();
    }

    /// <summary>CRT フィルタの有効 ON/OFF を変更し、設定ファイルに保存する。</summary>
    public async Task SetCrtEnabledAsync(bool enabled)
    {
        // Returning early when nothing changed avoids a needless settings save.
        if (_appSettings.CrtFilter.IsEnabled == enabled)
        {
            return;
        }

        _appSettings.CrtFilter.IsEnabled = enabled;
        // UI notification and invalidation happen before the await, so the display updates without
        // waiting for the file write.
        NotifyCrtSettingsChanged();
        await _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile);
    }

    /// <summary>現在の CRT 設定値を設定ファイルに保存する。</summary>
    public Task SaveCrtSettingsAsync()
    {
        return _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile);
    }

    /// <summary>
    /// CRT 設定値を直接書き換えた後に呼ぶ。CRT 表示可否プロパティの再通知と再描画を行う。
    /// </summary>
    public void NotifyCrtSettingsChanged()
    {
        OnPropertyChanged(nameof(IsCrtEnabled));
        OnPropertyChanged(nameof(IsCrtVisible));
        OnPropertyChanged(nameof(IsPlainExportEquivalentMode));
        OnPropertyChanged(nameof(IsCheckerBackgroundVisible));
        OnPropertyChanged(nameof(IsSolidBackgroundVisible));
        // Resetting the throttle timestamp makes a settings change render on the next tick instead
        // of waiting up to 50 ms.
        _lastCrtRenderMs = double.NegativeInfinity;
        InvalidateCrt();
    }

    partial void OnZoomChoiceChanged(PreviewZoomChoice value)
    {
        UpdateCellSize();
    }

    partial void OnModeChanged(PreviewMode value)
    {
        // The chosen mode is stored in the project view state, which the constructor reads back.
        Project.ViewState.PreviewMode = value;
        _pendingDirtyRect = null;
        OnPropertyChanged(nameof(IsExportEquivalentMode));
        OnPropertyChanged(nameof(IsSameAsEditorMode));
        OnPropertyChanged(nameof(IsCrtVisible));
        OnPropertyChanged(nameof(IsPlainExportEquivalentMode));
        OnPropertyChanged(nameof(IsCheckerBackgroundVisible));
        OnPropertyChanged(nameof(IsSolidBackgroundVisible));
        InvalidateCrt();
        if (value == PreviewMode.ExportEquivalent && _isActive)
        {
            _paletteLut.RebuildForExport(Project.Palette);
            RecomputeExportBitmap();
        }
    }

    private void UpdateCellSize()
    {
        // Cell size is the zoom per dot times the aspect display scale. In DeviceSize mode the
        // zoom is chosen to fit the viewport. For example, a 100×50 canvas with display scales 2
        // and 1 in a 400×400 viewport gives autoW 200 and autoH 50, so zx = 2, zy = 8, the zoom is
        // 2, and the cells are 4×2.
        var aspect = PSet.Core.Geometry.AspectMetrics.For(Project.DotAspect);
        var canvas = Project.Canvas;
        double sizePerEtherDot;
        if (ZoomChoice == PreviewZoomChoice.DeviceSize)
        {
            var autoW = canvas.Width * aspect.DisplayScaleX;
            var autoH = canvas.Height * aspect.DisplayScaleY;
            var zx = autoW > 0 && _lastViewport.Width > 0 ? _lastViewport.Width / autoW : 1.0;
            var zy = autoH > 0 && _lastViewport.Height > 0 ? _lastViewport.Height / autoH : 1.0;
            // The 0.05 floor keeps cells from shrinking to zero on a tiny viewport.
            sizePerEtherDot = Math.Max(0.05, Math.Min(zx, zy));
        }
        else
        {
            // Other zoom choices use the enum's integer value directly as the zoom factor.
            sizePerEtherDot = (int)ZoomChoice;
        }
        CellWidth = sizePerEtherDot * aspect.DisplayScaleX;
        CellHeight = sizePerEtherDot * aspect.DisplayScaleY;
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
        InvalidateCrt();
    }

    public async Task SetBackgroundKindAsync(PreviewBackgroundKind kind)
    {
        // The generated setter notifies BackgroundKind itself; the dependent computed properties
        // must be raised by hand.
        BackgroundKind = kind;
        OnPropertyChanged(nameof(IsSolidBackground));
        OnPropertyChanged(nameof(IsCheckerBackground));
        OnPropertyChanged(nameof(IsCheckerBackgroundVisible));
        OnPropertyChanged(nameof(IsSolidBackgroundVisible));
        // The CRT output bakes in the background, so it has to be re-rendered.
        InvalidateCrt();
        _appSettings.PreviewBackground.Kind = kind;
        await _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile);
    }

    public async Task SetBackgroundColorAsync(Rgb24 color)
    {
        BackgroundColor = System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
        InvalidateCrt();
        _appSettings.PreviewBackground.Color = color;
        await _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile);
    }

    private void OnPixelsChanged(Guid layerId, RectI dirtyRect)
    {
        if (!ShouldTrackExportComposite)
        {
            return;
        }
        // Several edits between ticks collapse into one rectangle, so each frame recomposites
        // once.
        _pendingDirtyRect = _pendingDirtyRect.HasValue ? _pendingDirtyRect.Value.Union(dirtyRect) : dirtyRect;
    }

    private void OnStructureChanged()
    {
        if (!ShouldTrackExportComposite) return;
        _paletteLut.RebuildForExport(Project.Palette);
        RecomputeExportBitmap();
    }

    private void OnPaletteChanged()
    {
        if (!ShouldTrackExportComposite) return;
        _paletteLut.RebuildForExport(Project.Palette);
        // A palette change leaves the composited indices intact, so only the LUT mapping is
        // redone, over the whole canvas.
        TransferToBitmap(new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height));
        InvalidateCrt();
    }

    private void OnCanvasChanged()
    {
        // Runs even when not tracking, because the bitmap and buffer sizes must always match the
        // canvas dimensions.
        var c = Project.Canvas;
        CanvasDotWidth = c.Width;
        CanvasDotHeight = c.Height;
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
        Bitmap = new WriteableBitmap(c.Width, c.Height, 96, 96, PixelFormats.Bgra32, null);
        _transferBuffer = new byte[c.Width * c.Height * 4];
        if (ShouldTrackExportComposite)
        {
            _paletteLut.RebuildForExport(Project.Palette);
            RecomputeExportBitmap();
        }
        // Called after the dimensions are updated, so the DeviceSize fit uses the new canvas size.
        UpdateCellSize();
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (!ShouldTrackExportComposite)
        {
            return;
        }
        if (_pendingDirtyRect.HasValue)
        {
            var rect = _pendingDirtyRect.Value;
            // Cleared before recompositing, so edits raised during this tick start a fresh pending
            // region.
            _pendingDirtyRect = null;
            _compositeCache.RecompositeRegion(Project.RootFolder, rect, RenderMode.ExportEquivalent, Project.ViewState.CurrentFrameIndex, Project.Palette.CanvasDefaultIndex);
            TransferToBitmap(rect);
            _crtDirty = true;
        }
        // Called every tick, even without pixel changes, so an invalidation held back by the
        // throttle still renders once the interval has passed.
        RenderCrtIfNeeded();
    }

    private void RecomputeExportBitmap()
    {
        var canvas = Project.Canvas;
        var size = new SizeI(canvas.Width, canvas.Height);
        _compositeCache.RecompositeAll(Project.RootFolder, size, RenderMode.ExportEquivalent, Project.ViewState.CurrentFrameIndex, Project.Palette.CanvasDefaultIndex);
        TransferToBitmap(new RectI(0, 0, canvas.Width, canvas.Height));
        _crtDirty = true;
    }

    /// <summary>CRT 結果を無効化し、次の再描画タイミング（最低 50ms 間隔）で再計算させる。</summary>
    private void InvalidateCrt()
    {
        _crtDirty = true;
    }

    private void RenderCrtIfNeeded()
    {
        // This only runs through OnRendering, so the CRT also needs export tracking to be active.
        if (!_crtDirty || !IsCrtVisible)
        {
            return;
        }
        var now = _crtClock.Elapsed.TotalMilliseconds;
        if (now - _lastCrtRenderMs < CrtMinimumIntervalMs)
        {
            return;
        }
        _lastCrtRenderMs = now;
        // The dirty flag is cleared before the size check, so a zero-size target skips rendering
        // until the next invalidation.
        _crtDirty = false;
        // Target size in device pixels. For example, 64 dots × 3.0 cell width × 1.5 scale rounds
        // to 288 pixels.
        var dw = (int)Math.Round(CanvasScreenWidth * _renderScaleX);
        var dh = (int)Math.Round(CanvasScreenHeight * _renderScaleY);
        if (dw < 1 || dh < 1)
        {
            return;
        }
        // The bitmap property is updated only when Render returns true.
        if (_crtRenderer.Render(_compositeCache.Current, _paletteLut, CanvasDotWidth, CanvasDotHeight, PSet.Core.Geometry.AspectMetrics.For(Project.DotAspect), dw, dh, BuildCrtBackground(), _appSettings.CrtFilter))
        {
            CrtBitmap = _crtRenderer.Bitmap;
        }
    }

    private CrtBackground BuildCrtBackground()
    {
        // Checker uses a predefined value; a solid background passes false plus the chosen colour
        // converted to Rgb24.
        if (BackgroundKind == PreviewBackgroundKind.Checker)
        {
            return CrtBackground.Checker;
        }
        return new CrtBackground(false, new Rgb24(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B));
    }

    private void TransferToBitmap(RectI rect)
    {
        var buf = _compositeCache.Current;
        var bitmapRect = new RectI(0, 0, Bitmap.PixelWidth, Bitmap.PixelHeight);
        // Clipping to the bitmap bounds keeps a rectangle from outside the current bitmap from
        // indexing past it.
        var clipped = rect.Intersect(bitmapRect);
        if (clipped.IsEmpty)
        {
            return;
        }
        // Rows are packed tightly at the clipped width, matching the zero offset passed to
        // WritePixels.
        var stride = clipped.Width * 4;
        for (var y = 0; y < clipped.Height; y++)
        {
            var srcY = clipped.Top + y;
            var rowOffset = y * stride;
            for (var x = 0; x < clipped.Width; x++)
            {
                var srcX = clipped.Left + x;
                // The composite buffer is indexed as [x, y] and yields a palette index, which the
                // LUT turns into BGRA bytes.
                var dotIndex = buf[srcX, srcY];
                var (b, g, r, a) = _paletteLut[dotIndex];
                var dstOfs = rowOffset + x * 4;
                _transferBuffer[dstOfs + 0] = b;
                _transferBuffer[dstOfs + 1] = g;
                _transferBuffer[dstOfs + 2] = r;
                _transferBuffer[dstOfs + 3] = a;
            }
        }
        // Copies only the clipped region into the bitmap at its canvas position.
        Bitmap.WritePixels(new Int32Rect(clipped.Left, clipped.Top, clipped.Width, clipped.Height), _transferBuffer, stride, 0);
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the handlers are never removed twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
        _session.PixelsChanged -= OnPixelsChanged;
        _session.StructureChanged -= OnStructureChanged;
        _session.PaletteChanged -= OnPaletteChanged;
        _session.CanvasChanged -= OnCanvasChanged;
        _session.FrameChanged -= OnStructureChanged;
    }
}
