/*
 * Drives the canvas display for the open document: session events mark regions dirty or request
 * full rebuilds, and a per-frame rendering hook turns those pending requests into index
 * composites, which a palette lookup table converts into BGRA bitmaps. When visible reference
 * layers exist, the layer stack is split into alternating content and reference bands, each with
 * its own bitmap, and a merged index snapshot answers colour picks in place of the composite
 * cache. Onion skins of the neighbouring frames, the floating-selection preview with its dependent
 * clip layers and an occlusion image of the layers above, and the selection outline all come from
 * the same project state. Zoom, cell size and grid visibility are kept in step with the project's
 * view state, and Dispose detaches every subscription the constructor makes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSet.App.Imaging;
using PSet.Core;
using PSet.Core.Composite;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Services;

namespace PSet.App.ViewModels;

public sealed partial class CanvasViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Index composite of the whole layer tree for the current frame. Without bands it feeds both
    /// the display bitmap and GetIndexAt, and it is updated either fully or for a dirty region.
    /// </summary>
    private readonly CompositeCache _compositeCache = new();
    /// <summary>
    /// Maps palette and work-palette indices to BGRA. It must be rebuilt before any transfer after
    /// a palette change, which is why the constructor, NotifyStructureChanged and
    /// NotifyPaletteChanged rebuild it first.
    /// </summary>
    private readonly PaletteLut _paletteLut = new();
    /// <summary>
    /// Decoded reference images keyed by layer id, so an unchanged reference layer is not
    /// re-created on every full recompute. RecomputeAll drops the ids of layers that are no longer
    /// visible.
    /// </summary>
    private readonly Dictionary<Guid, BitmapSource> _referenceImageCache = new();
    /// <summary>
    /// There is one cache per onion direction, so the previous and next frames each keep their own
    /// composite.
    /// </summary>
    private readonly CompositeCache _onionPreviousCache = new();
    private readonly CompositeCache _onionNextCache = new();
    /// <summary>
    /// Canvas-sized BGRA scratch buffer (width × height × 4 bytes) used for index-to-colour
    /// conversion. It is reallocated whenever the canvas size changes.
    /// </summary>
    private byte[] _transferBuffer;
    /// <summary>
    /// Scratch buffer shared by both onion renders. Each render copies it into a new bitmap before
    /// the next render reuses it, and it is resized when the canvas size changes.
    /// </summary>
    private byte[] _onionBuffer = Array.Empty<byte>();
    /// <summary>
    /// Clipped layers that follow the floating content's target layer. The list is recomputed only
    /// when a different floating content instance appears.
    /// </summary>
    private List<DotLayer> _floatingClipLayers = new List<DotLayer>();
    /// <summary>
    /// MarkDirty sets this flag so that edits schedule an onion rebuild, and RecomputeOnionSkin
    /// clears it.
    /// </summary>
    private bool _onionDirty;

    // 生成は重いため、描画 15 回に 1 回まで間引く。
    private int _onionSkippedFrames;
    private const int OnionRecomputeIntervalFrames = 15;

    /// <summary>参照レイヤで帯に分割している時の、帯を重ねたインデックス合成。分割していなければ null。</summary>
    private PixelBuffer _splitIndexSnapshot;
    /// <summary>
    /// Dirty region accumulated since the last rendering tick, in canvas dots. Null means nothing
    /// is pending.
    /// </summary>
    private RectI? _pendingDirtyRect;
    /// <summary>
    /// When set, the next tick rebuilds everything and discards any pending dirty region, because
    /// the full recompute already covers it.
    /// </summary>
    private bool _pendingFullRecompute;
    private bool _disposed;

    /// <summary>
    /// Raised after OnCanvasChanged has rebuilt the bitmaps and recomposited, so listeners see the
    /// new size.
    /// </summary>
    public event Action CanvasResized;

    private readonly DocumentSession _session;
    private readonly FloatingController _floating;
    private readonly CanvasBackgroundSettings _canvasBackground;

    /// <summary>
    /// Bitmaps stacked for display in layer order. Normally this is one content band; while a
    /// reference layer is visible, content and reference bands alternate.
    /// </summary>
    public ObservableCollection<CanvasBandItem> Bands { get; } = new();

    [ObservableProperty] private WriteableBitmap _bitmap;
    [ObservableProperty] private int _canvasDotWidth;
    [ObservableProperty] private int _canvasDotHeight;
    [ObservableProperty] private double _cellWidth;
    [ObservableProperty] private double _cellHeight;
    [ObservableProperty] private int _zoomLevelIndex;
    [ObservableProperty] private bool _isDotGridVisible;
    [ObservableProperty] private bool _isGuideGridVisible;
    [ObservableProperty] private WriteableBitmap _floatingPreviewSource;
    /// <summary>
    /// Reused BGRA buffer for the floating preview. A canvas resize sets it to null so that it is
    /// reallocated at the new size.
    /// </summary>
    private byte[] _floatingPreviewBuffer;
    [ObservableProperty] private WriteableBitmap _floatingOcclusionBitmap;
    [ObservableProperty] private bool _isFloatingOcclusionActive;

    [ObservableProperty] private WriteableBitmap _onionSkinPreviousBitmap;
    [ObservableProperty] private WriteableBitmap _onionSkinNextBitmap;
    /// <summary>
    /// Edges of the selection boundary as pairs of points. The list is empty when there is no
    /// selection.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<(PointI, PointI)> _selectionOutline = Array.Empty<(PointI, PointI)>();

    /// <summary>
    /// Zoom factors in ascending order. ZoomToFit depends on that order to find the largest zoom
    /// that fits, and ZoomTo100 looks up the 1.00 entry, which is index 4.
    /// </summary>
    public static readonly double[] ZoomLevels =
        { 0.10, 0.25, 0.50, 0.75, 1.00, 2.00, 3.00, 4.00, 6.00, 8.00, 12.00, 16.00, 24.00, 32.00, 48.00, 64.00 };

    public Project Project => _session.Project;

    /// <summary>
    /// For example, index 0 gives 0.10 × 100 = 10, and index 3 gives 75.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(ZoomLevels[ZoomLevelIndex] * 100);

    /// <summary>
    /// On-screen size is the dot count times the per-dot cell size, so aspect correction is
    /// included; for example, 64 dots at a cell width of 6 gives 384.
    /// </summary>
    public double CanvasScreenWidth => Project.Canvas.Width * CellWidth;

    public double CanvasScreenHeight => Project.Canvas.Height * CellHeight;

    public Color GridColor
    {
        get
        {
            Rgb24 color = Project.ViewState.GridColor;
            return Color.FromRgb(color.R, color.G, color.B);
        }
    }

    /// <summary>
    /// With no settings object the checker is used. If Kind is neither Checkerboard nor Color, both
    /// flags are false.
    /// </summary>
    public bool IsCanvasCheckerBackground =>
        _canvasBackground == null || _canvasBackground.Kind == PreviewBackgroundKind.Checkerboard;

    public bool IsCanvasSolidBackground =>
        _canvasBackground != null && _canvasBackground.Kind == PreviewBackgroundKind.Color;

    public Brush CanvasBackgroundColorBrush
    {
        get
        {
            // Falls back to mid grey (128, 128, 128) when no settings are supplied.
            Rgb24 color = _canvasBackground?.Color ?? new Rgb24(128, 128, 128);
            return new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
        }
    }

    /// <summary>
    /// Only re-raises the derived properties; their values are read from the settings object
    /// whenever they are requested.
    /// </summary>
    private void OnCanvasBackgroundChanged(object sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsCanvasCheckerBackground));
        OnPropertyChanged(nameof(IsCanvasSolidBackground));
        OnPropertyChanged(nameof(CanvasBackgroundColorBrush));
    }

    /// <summary>
    /// Order matters here: the bitmap and transfer buffer must exist and the lookup table must be
    /// built before RecomputeAll converts indices, and the session handlers are attached only after
    /// the first render. appSettings may be null, in which case the background defaults to the
    /// checker.
    /// </summary>
    public CanvasViewModel(DocumentSession session, FloatingController floating, AppSettings appSettings = null)
    {
        _session = session;
        _floating = floating;
        _canvasBackground = appSettings?.CanvasBackground;
        if (_canvasBackground != null)
        {
            _canvasBackground.Changed += OnCanvasBackgroundChanged;
        }
        CanvasInfo canvas = Project.Canvas;
        CanvasDotWidth = canvas.Width;
        CanvasDotHeight = canvas.Height;
        Bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
        _transferBuffer = new byte[canvas.Width * canvas.Height * 4];

        _paletteLut.Rebuild(Project.Palette, Project.Palette.CanvasDefaultIndex);
        _paletteLut.RebuildWork(Project.WorkPalette, false);

        // The stored index is clamped so that a saved value outside the table cannot index past
        // ZoomLevels.
        ZoomLevelIndex = Math.Clamp(Project.ViewState.ZoomLevelIndex, 0, ZoomLevels.Length - 1);

        // UpdateCellSize 内でグリッド可視性も更新される。
        UpdateCellSize();
        RecomputeAll();
        SelectionOutline = BuildSelectionOutline(Project.Selection);
        OnFloatingChanged();

        // Rendering fires once per WPF frame, and pending dirty work is flushed there. Because it
        // is a static event, it keeps this instance alive until Dispose removes the handler.
        CompositionTarget.Rendering += OnRendering;

        _session.PixelsChanged += OnPixelsChanged;
        _session.PaletteChanged += NotifyPaletteChanged;
        _session.StructureChanged += NotifyStructureChanged;
        // A composition change only sets a flag; the rebuild happens on the next rendering tick.
        _session.CompositionChanged += InvalidateComposite;
        _session.CanvasChanged += OnCanvasChanged;
        _session.SelectionChanged += OnSelectionChanged;
        _session.FloatingChanged += OnFloatingChanged;
        // A frame switch is handled like a structure change: the lookup tables are rebuilt, the
        // cell size is refreshed and everything is recomputed.
        _session.FrameChanged += NotifyStructureChanged;
    }

    /// <summary>
    /// Everything sized by the canvas is replaced. The floating preview buffer and the occlusion
    /// bitmap are dropped so that their next use recreates them at the new size. CanvasResized is
    /// raised last, after the new composite is already in the bitmap.
    /// </summary>
    void OnCanvasChanged()
    {
        CanvasInfo canvas = Project.Canvas;
        CanvasDotWidth = canvas.Width;
        CanvasDotHeight = canvas.Height;
        Bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
        _transferBuffer = new byte[canvas.Width * canvas.Height * 4];
        _floatingPreviewBuffer = null;
        FloatingOcclusionBitmap = null;
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
        RecomputeAll();
        CanvasResized?.Invoke();
    }

    /// <summary>
    /// The setter writes the flag into the project's view state and rebuilds both onion bitmaps at
    /// once instead of waiting for the frame throttle. Setting the current value again does
    /// nothing.
    /// </summary>
    public bool IsOnionSkinPreviousEnabled
    {
        get => Project.ViewState.ShowOnionSkinPrevious;
        set
        {
            if (Project.ViewState.ShowOnionSkinPrevious == value) return;
            Project.ViewState.ShowOnionSkinPrevious = value;
            OnPropertyChanged(nameof(IsOnionSkinPreviousEnabled));
            RecomputeOnionSkin();
        }
    }

    public bool IsOnionSkinNextEnabled
    {
        get => Project.ViewState.ShowOnionSkinNext;
        set
        {
            if (Project.ViewState.ShowOnionSkinNext == value) return;
            Project.ViewState.ShowOnionSkinNext = value;
            OnPropertyChanged(nameof(IsOnionSkinNextEnabled));
            RecomputeOnionSkin();
        }
    }

    public void ToggleOnionSkinPrevious() => IsOnionSkinPreviousEnabled = !IsOnionSkinPreviousEnabled;

    public void ToggleOnionSkinNext() => IsOnionSkinNextEnabled = !IsOnionSkinNextEnabled;

    // オニオンスキンは重くならないよう、編集中はフレームスキップで再生成を抑える（OnRendering 参照）。

    void RecomputeOnionSkin()
    {
        // Resetting the dirty flag and the skip counter here restarts the throttle window for
        // every caller, including RecomputeAll. Each direction is rendered only when it is
        // enabled; a disabled direction gets null.
        _onionDirty = false;
        _onionSkippedFrames = 0;
        int currentFrame = Project.ViewState.CurrentFrameIndex;
        OnionSkinPreviousBitmap = IsOnionSkinPreviousEnabled
            ? RenderOnionFrame(_onionPreviousCache, currentFrame - 1, OnionSkinRenderer.PreviousTint)
            : null;
        OnionSkinNextBitmap = IsOnionSkinNextEnabled
            ? RenderOnionFrame(_onionNextCache, currentFrame + 1, OnionSkinRenderer.NextTint)
            : null;
    }

    /// <summary>
    /// Returns null when the neighbouring frame does not exist (no previous frame at frame 0, no
    /// next frame at the last one) or when OnionSkinRenderer.Render returns false. The frame is
    /// composited into the given cache, tinted into the shared buffer and then copied into a new
    /// bitmap, so the returned bitmap does not share memory with the buffer.
    /// </summary>
    WriteableBitmap RenderOnionFrame(CompositeCache cache, int frameIndex, Rgb24 tint)
    {
        if (frameIndex < 0 || frameIndex >= Project.Animation.FrameCount) return null;

        CanvasInfo canvas = Project.Canvas;
        int needed = canvas.Width * canvas.Height * 4;
        if (_onionBuffer.Length != needed) _onionBuffer = new byte[needed];

        cache.RecompositeAll(Project.RootFolder, new SizeI(canvas.Width, canvas.Height),
            RenderMode.Export, frameIndex, Project.Palette.CanvasDefaultIndex, null);
        if (!OnionSkinRenderer.Render(cache.Current,
            Project.Palette.CanvasDefaultIndex, tint, _onionBuffer))
        {
            return null;
        }

        var bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), _onionBuffer, canvas.Width * 4, 0);
        // Frozen because nothing writes to this bitmap afterwards. A frozen WPF bitmap is
        // immutable and can be used across threads.
        bitmap.Freeze();
        return bitmap;
    }

    void OnSelectionChanged()
    {
        SelectionOutline = BuildSelectionOutline(Project.Selection);
    }

    /// <summary>
    /// A null or empty selection returns the shared empty array, so the builder only ever receives
    /// a real mask.
    /// </summary>
    private static IReadOnlyList<(PointI, PointI)> BuildSelectionOutline(ISelectionMask selection)
    {
        if (selection == null || selection.IsEmpty)
        {
            return Array.Empty<(PointI, PointI)>();
        }
        return SelectionOutlineBuilder.Build(selection);
    }

    /// <summary>
    /// The floating content whose occlusion and clip layers were last computed. It is compared by
    /// reference.
    /// </summary>
    private FloatingContent _cachedFloatingContent;

    /// <summary>
    /// The occlusion image and the clip layer list depend only on which content is floating, so
    /// they are rebuilt only when a different content instance arrives. The preview is redrawn on
    /// every notification because moving or transforming the content changes it. When nothing is
    /// floating, all floating state is reset.
    /// </summary>
    void OnFloatingChanged()
    {
        FloatingContent content = _floating.Current;
        if (content == null)
        {
            _cachedFloatingContent = null;
            FloatingPreviewSource = null;
            IsFloatingOcclusionActive = false;
            _floatingClipLayers = new List<DotLayer>();
            return;
        }
        if (content != _cachedFloatingContent)
        {
            _cachedFloatingContent = content;
            UpdateFloatingOcclusion(content);
        }
        RenderFloatingPreview(content);
    }

    /// <summary>
    /// Works only on the root's direct children. The target is located through the top-level entry
    /// that contains it, the clip layers directly above it are skipped, and every entry above those
    /// forms the occlusion image.
    /// </summary>
    void UpdateFloatingOcclusion(FloatingContent content)
    {
        IReadOnlyList<LayerNode> rootChildren = Project.RootFolder.Children;
        int targetIndex = FindTopLevelIndex(rootChildren, content.TargetLayerId);
        _floatingClipLayers = FindDependentClipLayers(rootChildren, targetIndex);
        if (targetIndex < 0)
        {
            IsFloatingOcclusionActive = false;
            return;
        }

        // Worked example: for children [A, B(clipped), C(clipped), D] with A as the target, the
        // target index is 0 and there are two clip layers, so occlusion starts at 0 + 1 + 2 = 3,
        // which is D alone. If the target or the top of its clip run is the topmost entry, nothing
        // occludes.
        int aboveStart = targetIndex + 1 + _floatingClipLayers.Count;
        if (aboveStart >= rootChildren.Count)
        {
            IsFloatingOcclusionActive = false;
            return;
        }
        // 浮遊物より上のレイヤ（表示中の参照レイヤを除く）を遮蔽面として合成する。
        List<LayerNode> aboveLayers = rootChildren.Skip(aboveStart)
            .Where(n => !(n is ReferenceLayer && n.IsVisible))
            .ToList();
        // The layers above are colour-composited at the current frame with the work palette,
        // giving a canvas-sized BGRA image.
        CanvasInfo canvas = Project.Canvas;
        var buffer = ColorCompositor.Composite(aboveLayers, Project.Palette,
            new SizeI(canvas.Width, canvas.Height), Project.ViewState.CurrentFrameIndex,
            Project.Palette.CanvasDefaultIndex, Project.WorkPalette);

        // The bitmap is reused while its size still matches the canvas, so the bound property
        // changes only on first use or after a resize.
        WriteableBitmap bitmap = FloatingOcclusionBitmap;
        if (bitmap == null || bitmap.PixelWidth != canvas.Width || bitmap.PixelHeight != canvas.Height)
        {
            bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
            FloatingOcclusionBitmap = bitmap;
        }
        bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), buffer.Data, canvas.Width * 4, 0);
        IsFloatingOcclusionActive = true;
    }

    /// <summary>
    /// Collects the unbroken run of clipped DotLayers directly above the target and stops at the
    /// first entry that is not a DotLayer or is not clipped. If the top-level entry is not a
    /// DotLayer, such as a folder that contains the real target, the list is empty.
    /// </summary>
    private static List<DotLayer> FindDependentClipLayers(IReadOnlyList<LayerNode> rootChildren, int targetIndex)
    {
        var result = new List<DotLayer>();
        if (targetIndex < 0 || targetIndex >= rootChildren.Count) return result;

        // 対象自体がクリッピングレイヤなら追従するレイヤは持たない。
        if (!(rootChildren[targetIndex] is DotLayer target) || target.IsClipped) return result;

        for (int i = targetIndex + 1; i < rootChildren.Count; i++)
        {
            if (!(rootChildren[i] is DotLayer candidate) || !candidate.IsClipped) break;
            result.Add(candidate);
        }
        return result;
    }

    /// <summary>
    /// Returns the index of the top-level entry that is the layer or contains it at any folder
    /// depth, or -1 when no entry does. ContainsLayer recurses through nested folders.
    /// </summary>
    private static int FindTopLevelIndex(IReadOnlyList<LayerNode> rootChildren, Guid layerId)
    {
        for (int i = 0; i < rootChildren.Count; i++)
        {
            if (ContainsLayer(rootChildren[i], layerId)) return i;
        }
        return -1;
    }

    private static bool ContainsLayer(LayerNode node, Guid layerId)
    {
        if (node.Id == layerId) return true;
        return node is LayerFolder folder && folder.Children.Any(c => ContainsLayer(c, layerId));
    }

    /// <summary>
    /// Draws the floating pixels into a transparent, canvas-sized BGRA image by nearest-neighbour
    /// sampling from each destination pixel back to the source, then lays the dependent clip layers
    /// over it. Intersecting the destination bounds with the canvas clips away anything off the
    /// canvas.
    /// </summary>
    void RenderFloatingPreview(FloatingContent content)
    {
        CanvasInfo canvas = Project.Canvas;
        Palette palette = Project.Palette;
        byte passThroughIndex = palette.CanvasDefaultIndex;
        PaletteEntry[] entries = palette.Entries;

        WriteableBitmap bitmap = FloatingPreviewSource;
        if (bitmap == null || bitmap.PixelWidth != canvas.Width || bitmap.PixelHeight != canvas.Height)
        {
            bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
            FloatingPreviewSource = bitmap;
        }

        int bytesPerPixel = 4;
        int byteCount = canvas.Width * canvas.Height * bytesPerPixel;
        // プレビュー用バッファは使い回す。
        byte[] bgra = _floatingPreviewBuffer;
        if (bgra == null || bgra.Length != byteCount)
        {
            bgra = new byte[byteCount];
            _floatingPreviewBuffer = bgra;
        }
        else
        {
            // A reused buffer must be cleared, or pixels from the previous position would remain.
            Array.Clear(bgra, 0, byteCount);
        }

        Transform2D transform = content.Transform;
        RectI dest = content.GetDestinationBounds();
        RectI region = dest.Intersect(new RectI(0, 0, canvas.Width, canvas.Height));
        // When the destination lies entirely off the canvas, the cleared buffer is still written,
        // which blanks the preview.
        if (!region.IsEmpty)
        {
            bool flipX = transform.ScaleX < 0;
            bool flipY = transform.ScaleY < 0;
            byte[] work = content.Work;
            WorkPaletteEntry[] workEntries = Project.WorkPalette.Entries;
            for (int y = region.Top; y < region.Bottom; y++)
            {
                // Integer scaling from destination to source: content 4 pixels tall drawn 8 tall
                // maps y - dest.Y = 5 to 5 × 4 / 8 = 2, and with a negative ScaleY that becomes 4
                // - 1 - 2 = 1.
                int srcY = (y - dest.Y) * content.Height / dest.Height;
                if (flipY) srcY = content.Height - 1 - srcY;
                for (int x = region.Left; x < region.Right; x++)
                {
                    int srcX = (x - dest.X) * content.Width / dest.Width;
                    if (flipX) srcX = content.Width - 1 - srcX;
                    int srcIndex = srcY * content.Width + srcX;
                    bool[] mask = content.Mask;
                    // The mask marks which source pixels belong to the floating selection. Without
                    // a mask, every pixel is a candidate.
                    if (mask != null && !mask[srcIndex]) continue;

                    byte index = content.Pixels[srcIndex];
                    // A work value of 0 means no work colour. A nonzero value n selects work
                    // palette entry n - 1 and takes precedence over the palette index. A pixel
                    // with no work value and the pass-through index stays transparent.
                    byte workIndex = work == null ? (byte)0 : work[srcIndex];
                    if (workIndex == 0 && index == passThroughIndex) continue;

                    Rgb24 color = workIndex == 0 ? entries[index].Color : workEntries[workIndex - 1].Color;
                    int offset = (y * canvas.Width + x) * bytesPerPixel;
                    bgra[offset] = color.B;
                    bgra[offset + 1] = color.G;
                    bgra[offset + 2] = color.R;
                    bgra[offset + 3] = 255;
                }
            }

            // Clip layers are applied only after the whole floating image exists, because they
            // test its alpha.
            if (_floatingClipLayers.Count > 0)
            {
                ApplyDependentClipLayers(_floatingClipLayers, Project.ViewState.CurrentFrameIndex,
                    canvas, region, passThroughIndex, entries, Project.WorkPalette, bgra);
            }
        }

        bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), bgra, canvas.Width * bytesPerPixel, 0);
    }

    /// <summary>浮遊物にクリップされる後続レイヤを、浮遊物の不透明部分にだけ重ねる。</summary>
    private static void ApplyDependentClipLayers(IReadOnlyList<DotLayer> clipLayers, int frameIndex,
        CanvasInfo canvas, RectI region, byte passThroughIndex, PaletteEntry[] entries,
        WorkPalette workPalette, byte[] bgra)
    {
        // Layers are applied in list order, so a higher clip layer overwrites a lower one. Only
        // pixels that are already opaque in the preview are touched, which keeps each clip layer
        // inside the floating shape. Hidden layers and layers without a cel for this frame are
        // skipped.
        foreach (DotLayer layer in clipLayers)
        {
            if (!layer.IsVisible || !layer.Cels.TryGet(frameIndex, out PixelBuffer cel)) continue;

            for (int y = region.Top; y < region.Bottom; y++)
            {
                int rowStart = y * canvas.Width;
                for (int x = region.Left; x < region.Right; x++)
                {
                    int offset = (rowStart + x) * 4;
                    if (bgra[offset + 3] == 0) continue;

                    byte index = cel[x, y];
                    byte workIndex = cel.GetWork(x, y);
                    // Precedence for each pixel is a work colour first, then a non-pass-through
                    // palette colour. A pass-through pixel is left unchanged unless the layer is
                    // clip-transparent; in that case it cuts a transparent hole, which later clip
                    // layers then skip as well.
                    if (workIndex != 0)
                    {
                        Rgb24 color = workPalette.Entries[workIndex - 1].Color;
                        bgra[offset] = color.B;
                        bgra[offset + 1] = color.G;
                        bgra[offset + 2] = color.R;
                        bgra[offset + 3] = 255;
                    }
                    else if (index != passThroughIndex)
                    {
                        Rgb24 color = entries[index].Color;
                        bgra[offset] = color.B;
                        bgra[offset + 1] = color.G;
                        bgra[offset + 2] = color.R;
                        bgra[offset + 3] = 255;
                    }
                    else if (layer.IsClipTransparent)
                    {
                        bgra[offset] = 0;
                        bgra[offset + 1] = 0;
                        bgra[offset + 2] = 0;
                        bgra[offset + 3] = 0;
                    }
                }
            }
        }
    }

    public void SelectAll()
    {
        // Selects the whole canvas as a rectangle and raises the session event, whose handler
        // rebuilds the outline.
        Project.Selection = new RectSelection(new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height));
        _session.RaiseSelectionChanged();
    }

    public void ClearSelection()
    {
        // Null is the no-selection state, for which BuildSelectionOutline returns an empty
        // outline.
        Project.Selection = null;
        _session.RaiseSelectionChanged();
    }

    /// <summary>
    /// Only queues the region. The composite is updated on the next rendering tick, so several
    /// edits within one frame cost a single recomposite.
    /// </summary>
    void OnPixelsChanged(Guid layerId, RectI dirtyRect)
    {
        MarkDirty(dirtyRect);
    }

    /// <summary>
    /// Handles structure and frame changes by rebuilding both lookup tables, refreshing the cell
    /// size from the current dot aspect and recomputing everything immediately rather than on the
    /// next tick.
    /// </summary>
    public void NotifyStructureChanged()
    {
        _paletteLut.Rebuild(Project.Palette, Project.Palette.CanvasDefaultIndex);
        _paletteLut.RebuildWork(Project.WorkPalette, false);
        UpdateCellSize();
        RecomputeAll();
    }

    public void MarkDirty(RectI dotRect)
    {
        // Rectangles are merged with Union, so the pending region grows to cover every edit until
        // the next tick consumes it.
        _pendingDirtyRect = _pendingDirtyRect.HasValue ? _pendingDirtyRect.Value.Union(dotRect) : dotRect;
        _onionDirty = true;
    }

    public void InvalidateComposite()
    {
        _pendingFullRecompute = true;
    }

    /// <summary>
    /// In band mode each band bitmap was converted with the old table, so every band is rebuilt;
    /// a layer with reduced opacity also needs the colour compositor, so everything is rebuilt.
    /// Otherwise the cached index composite is still valid, and only the whole canvas needs
    /// converting again.
    /// </summary>
    public void NotifyPaletteChanged()
    {
        _paletteLut.Rebuild(Project.Palette, Project.Palette.CanvasDefaultIndex);
        _paletteLut.RebuildWork(Project.WorkPalette, false);
        if (_splitIndexSnapshot != null || BandHasReducedOpacity(Project.RootFolder.Children))
        {
            RecomputeAll();
            return;
        }
        TransferToBitmap(new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height));
    }

    [RelayCommand]
    private void ZoomIn() => SetZoomLevelIndex(ZoomLevelIndex + 1);

    [RelayCommand]
    private void ZoomOut() => SetZoomLevelIndex(ZoomLevelIndex - 1);

    [RelayCommand]
    private void ZoomTo100() => SetZoomLevelIndex(Array.IndexOf(ZoomLevels, 1.0));

    /// <summary>
    /// Because ZoomLevels ascends, the last index whose scaled size fits is the largest zoom that
    /// fits; if none fits, index 0 (10%) is used. Example: a 64 × 64 canvas at display scale 1 in a
    /// 500 × 400 viewport is 384 wide at 6.00 and 512 at 8.00, so index 8 is chosen.
    /// </summary>
    public void ZoomToFit(Size viewport)
    {
        AspectMetrics aspect = AspectMetrics.For(Project.DotAspect);
        CanvasInfo canvas = Project.Canvas;
        int best = 0;
        for (int i = 0; i < ZoomLevels.Length; i++)
        {
            double width = canvas.Width * ZoomLevels[i] * aspect.DisplayScaleX;
            double height = canvas.Height * ZoomLevels[i] * aspect.DisplayScaleY;
            if (width <= viewport.Width && height <= viewport.Height)
            {
                best = i;
            }
        }
        SetZoomLevelIndex(best);
    }

    /// <summary>
    /// Only the sign of the delta is used, so each call moves exactly one zoom step whatever the
    /// delta's size.
    /// </summary>
    public void ZoomAtCursor(int delta) => SetZoomLevelIndex(ZoomLevelIndex + Math.Sign(delta));

    /// <summary>
    /// Clamps the index to the table and ignores a change to the current value. The new index is
    /// copied into the project's view state, which the constructor reads back.
    /// </summary>
    private void SetZoomLevelIndex(int index)
    {
        index = Math.Clamp(index, 0, ZoomLevels.Length - 1);
        if (index == ZoomLevelIndex) return;
        ZoomLevelIndex = index;
        Project.ViewState.ZoomLevelIndex = index;
        UpdateCellSize();
    }

    /// <summary>
    /// Cell size on each axis is the zoom times the dot aspect's display scale, so non-square dots
    /// give different cell widths and heights. Grid visibility and the derived size properties are
    /// then refreshed.
    /// </summary>
    private void UpdateCellSize()
    {
        AspectMetrics aspect = AspectMetrics.For(Project.DotAspect);
        double zoom = ZoomLevels[ZoomLevelIndex];
        CellWidth = zoom * aspect.DisplayScaleX;
        CellHeight = zoom * aspect.DisplayScaleY;
        UpdateGridVisibility();
        OnPropertyChanged(nameof(ZoomPercent));
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
    }

    /// <summary>グリッドは線の間隔が 8 画面ピクセル以上ある時だけ表示する。</summary>
    private void UpdateGridVisibility()
    {
        // Example at display scale 1: zoom 6 gives cells 6 pixels wide, so the dot grid is hidden,
        // while a guide interval of 8 spans 48 screen pixels, so the guide grid still shows.
        IsDotGridVisible = Project.ViewState.ShowDotGrid && CellWidth >= 8 && CellHeight >= 8;
        double guideWidth = CellWidth * Project.ViewState.GuideGridX;
        double guideHeight = CellHeight * Project.ViewState.GuideGridY;
        IsGuideGridVisible = Project.ViewState.ShowGuideGrid && guideWidth >= 8 && guideHeight >= 8;
        OnPropertyChanged(nameof(IsDotGridEnabled));
        OnPropertyChanged(nameof(IsGuideGridEnabled));
        OnPropertyChanged(nameof(GuideGridX));
        OnPropertyChanged(nameof(GuideGridY));
    }

    public bool IsDotGridEnabled
    {
        get => Project.ViewState.ShowDotGrid;
        // The setter stores the preference even when the grid cannot show at the current zoom;
        // visibility is then recalculated from both.
        set
        {
            Project.ViewState.ShowDotGrid = value;
            UpdateGridVisibility();
        }
    }

    public int GuideGridX => Project.ViewState.GuideGridX;

    public int GuideGridY => Project.ViewState.GuideGridY;

    /// <summary>
    /// Intervals below 1 are rejected and unchanged values are skipped. Otherwise visibility is
    /// refreshed, because the on-screen spacing changes.
    /// </summary>
    public void SetGuideGridInterval(int x, int y)
    {
        if (x < 1 || y < 1) return;
        if (x == Project.ViewState.GuideGridX && y == Project.ViewState.GuideGridY) return;
        Project.ViewState.GuideGridX = x;
        Project.ViewState.GuideGridY = y;
        UpdateGridVisibility();
    }

    public bool IsGuideGridEnabled
    {
        get => Project.ViewState.ShowGuideGrid;
        set
        {
            Project.ViewState.ShowGuideGrid = value;
            UpdateGridVisibility();
        }
    }

    public void ToggleDotGrid() => IsDotGridEnabled = !IsDotGridEnabled;

    public void ToggleGuideGrid() => IsGuideGridEnabled = !IsGuideGridEnabled;

    /// <summary>
    /// Points off the canvas return the canvas default index. In band mode the merged snapshot is
    /// read, because the composite cache is not updated while bands are in use.
    /// </summary>
    public byte GetIndexAt(PointI dot)
    {
        if (dot.X < 0 || dot.Y < 0 || dot.X >= Project.Canvas.Width || dot.Y >= Project.Canvas.Height)
        {
            return Project.Palette.CanvasDefaultIndex;
        }
        PixelBuffer snapshot = _splitIndexSnapshot;
        if (snapshot == null)
        {
            return _compositeCache.Current[dot.X, dot.Y];
        }
        return snapshot[dot.X, dot.Y];
    }

    /// <summary>
    /// Per-frame flush. The onion check runs first and counts frames only while something has
    /// changed and a skin is shown, so onion rebuilds lag edits by up to 15 frames. A pending full
    /// recompute takes priority over a dirty region and clears it; otherwise only the dirty region
    /// is recomposited and converted into the bitmap.
    /// </summary>
    void OnRendering(object sender, EventArgs e)
    {
        if (_onionDirty && (IsOnionSkinPreviousEnabled || IsOnionSkinNextEnabled))
        {
            _onionSkippedFrames++;
            if (_onionSkippedFrames >= OnionRecomputeIntervalFrames)
            {
                RecomputeOnionSkin();
            }
        }

        if (_pendingFullRecompute)
        {
            _pendingFullRecompute = false;
            _pendingDirtyRect = null;
            RecomputeAll();
            return;
        }

        if (!(_pendingDirtyRect is RectI dirty)) return;
        _pendingDirtyRect = null;

        // 帯分割中や半透明レイヤがある時は部分再合成できないため全体を描き直す。
        if (_splitIndexSnapshot != null || BandHasReducedOpacity(Project.RootFolder.Children))
        {
            RecomputeAll();
            return;
        }
        _compositeCache.RecompositeRegion(Project.RootFolder, dirty, RenderMode.Edit,
            Project.ViewState.CurrentFrameIndex, Project.Palette.CanvasDefaultIndex, null);
        TransferToBitmap(dirty);
    }

    /// <summary>
    /// Rebuilds the onion skins, then takes one of two paths. With no visible reference layer, the
    /// single Bitmap band is refreshed from the composite cache. Otherwise the layer list is split
    /// into bands and the composite cache is left untouched.
    /// </summary>
    private void RecomputeAll()
    {
        RecomputeOnionSkin();
        CanvasInfo canvas = Project.Canvas;
        IReadOnlyList<LayerNode> rootChildren = Project.RootFolder.Children;

        if (!HasVisibleReferenceLayer(rootChildren))
        {
            _splitIndexSnapshot = null;
            // The band collection is reset only when it does not already hold exactly the current
            // Bitmap, so the item is not replaced on every recompute. After a resize Bitmap is a
            // new object, so the band is replaced.
            if (!(Bands.Count == 1 && Bands[0] is ContentBandItem single && single.Bitmap == Bitmap))
            {
                Bands.Clear();
                Bands.Add(new ContentBandItem { Bitmap = Bitmap });
            }

            var size = new SizeI(canvas.Width, canvas.Height);
            int frameIndex = Project.ViewState.CurrentFrameIndex;
            _compositeCache.RecompositeAll(Project.RootFolder, size, RenderMode.Edit, frameIndex,
                Project.Palette.CanvasDefaultIndex, null);
            // The index composite is still recomputed for GetIndexAt, but when any layer at any
            // depth has reduced opacity, the displayed pixels come from the colour compositor
            // instead of the lookup table.
            if (BandHasReducedOpacity(rootChildren))
            {
                BgraBuffer colored = ColorCompositor.Composite(rootChildren, Project.Palette, size, frameIndex,
                    Project.Palette.CanvasDefaultIndex, Project.WorkPalette);
                Bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), colored.Data, canvas.Width * 4, 0);
                return;
            }
            TransferToBitmap(new RectI(0, 0, canvas.Width, canvas.Height));
            return;
        }

        // 表示中の参照レイヤごとに帯を分け、その間のレイヤ群をそれぞれ 1 枚のビットマップにまとめる。
        var newBands = new List<CanvasBandItem>();
        var indexBands = new List<PixelBuffer>();
        var contentSegment = new List<LayerNode>();
        var visibleReferenceIds = new HashSet<Guid>();

        // Turns the layers gathered since the last split into a new content band, even when there
        // are none, and records its index composite for the merged snapshot.
        void FlushContentSegment()
        {
            var bandBitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
            PixelBuffer indexBand = RenderBandFull(contentSegment, bandBitmap);
            newBands.Add(new ContentBandItem { Bitmap = bandBitmap });
            indexBands.Add(indexBand);
            contentSegment = new List<LayerNode>();
        }

        // Example: with both references visible, [A, R1, B, C, R2] yields content[A], R1,
        // content[B, C], R2 and an empty content band, five bands in all. Hidden reference layers
        // stay in their content segment.
        foreach (LayerNode node in rootChildren)
        {
            if (node is ReferenceLayer reference && node.IsVisible)
            {
                FlushContentSegment();
                newBands.Add(BuildReferenceBandItem(reference));
                visibleReferenceIds.Add(reference.Id);
            }
            else
            {
                contentSegment.Add(node);
            }
        }
        FlushContentSegment();

        Bands.Clear();
        foreach (CanvasBandItem band in newBands)
        {
            Bands.Add(band);
        }
        // indexBands always holds at least one entry because of the final flush, and
        // CombineIndexBuffers takes its size from that first entry.
        _splitIndexSnapshot = CombineIndexBuffers(indexBands, Project.Palette.CanvasDefaultIndex);

        // Cached images for references that are now hidden or removed are dropped. ToList copies
        // the keys before any are removed.
        foreach (Guid staleId in _referenceImageCache.Keys.Where(id => !visibleReferenceIds.Contains(id)).ToList())
        {
            _referenceImageCache.Remove(staleId);
        }
    }

    /// <summary>
    /// Index-composites the band's layers at the current frame. The bitmap is filled by the colour
    /// compositor when any layer in the band has reduced opacity, and otherwise from the index
    /// through the lookup table. The index composite is returned either way for the merged
    /// snapshot.
    /// </summary>
    private PixelBuffer RenderBandFull(IReadOnlyList<LayerNode> band, WriteableBitmap bitmap)
    {
        CanvasInfo canvas = Project.Canvas;
        var size = new SizeI(canvas.Width, canvas.Height);
        int frameIndex = Project.ViewState.CurrentFrameIndex;
        PixelBuffer index = IndexCompositor.Composite(band, size, RenderMode.Edit, frameIndex,
            Project.Palette.CanvasDefaultIndex, null);
        if (BandHasReducedOpacity(band))
        {
            BgraBuffer colored = ColorCompositor.Composite(band, Project.Palette, size, frameIndex,
                Project.Palette.CanvasDefaultIndex, Project.WorkPalette);
            bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), colored.Data, canvas.Width * 4, 0);
        }
        else
        {
            WriteIndexBufferToBitmap(index, bitmap);
        }
        return index;
    }

    private void WriteIndexBufferToBitmap(PixelBuffer index, WriteableBitmap bitmap)
    {
        int width = index.Width;
        int height = index.Height;
        int stride = width * 4;
        IndexBufferBgraConverter.Convert(index, _paletteLut, new RectI(0, 0, width, height), _transferBuffer);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), _transferBuffer, stride, 0);
    }

    /// <summary>
    /// Merges the band index buffers pixel by pixel, with later bands on top, so the last
    /// non-pass-through value wins. Example with pass-through 0: values 3, 0, 7 give 7, and 3, 0, 0
    /// give 3. If any buffer carries work data, the work-aware path is used.
    /// </summary>
    private static PixelBuffer CombineIndexBuffers(IReadOnlyList<PixelBuffer> bands, byte passThroughIndex)
    {
        PixelBuffer first = bands[0];
        var result = new PixelBuffer(first.Width, first.Height, passThroughIndex);
        bool hasWork = false;
        for (int i = 0; i < bands.Count; i++)
        {
            if (bands[i].HasWork)
            {
                hasWork = true;
                break;
            }
        }
        if (hasWork)
        {
            CombineWithWork(bands, result, passThroughIndex);
            return result;
        }

        for (int y = 0; y < first.Height; y++)
        {
            for (int x = 0; x < first.Width; x++)
            {
                byte top = passThroughIndex;
                for (int i = 0; i < bands.Count; i++)
                {
                    byte value = bands[i][x, y];
                    if (value != passThroughIndex)
                    {
                        top = value;
                    }
                }
                result[x, y] = top;
            }
        }
        return result;
    }

    /// <summary>
    /// Works like the plain merge, but a work value also counts as opaque: a later work value
    /// replaces a lower index, and a later non-pass-through index clears a lower work value. A
    /// winning work value is stored with the pass-through index beneath it.
    /// </summary>
    private static void CombineWithWork(IReadOnlyList<PixelBuffer> bands, PixelBuffer result, byte passThroughIndex)
    {
        for (int y = 0; y < result.Height; y++)
        {
            for (int x = 0; x < result.Width; x++)
            {
                byte top = passThroughIndex;
                byte topWork = 0;
                for (int i = 0; i < bands.Count; i++)
                {
                    byte work = bands[i].GetWork(x, y);
                    if (work != 0)
                    {
                        top = passThroughIndex;
                        topWork = work;
                    }
                    else
                    {
                        byte value = bands[i][x, y];
                        if (value != passThroughIndex)
                        {
                            top = value;
                            topWork = 0;
                        }
                    }
                }
                result[x, y] = top;
                if (topWork != 0)
                {
                    result.SetWork(x, y, topWork);
                }
            }
        }
    }

    /// <summary>
    /// True when any node at any folder depth has opacity below 1. Such stacks are drawn through
    /// the colour compositor and are never partially recomposited.
    /// </summary>
    private static bool BandHasReducedOpacity(IReadOnlyList<LayerNode> nodes)
    {
        foreach (LayerNode node in nodes)
        {
            if (node.Opacity < 1.0) return true;
            if (node is LayerFolder folder && BandHasReducedOpacity(folder.Children)) return true;
        }
        return false;
    }

    /// <summary>
    /// Checks only the root's direct children, which matches how RecomputeAll splits bands.
    /// </summary>
    private static bool HasVisibleReferenceLayer(IReadOnlyList<LayerNode> children)
    {
        foreach (LayerNode node in children)
        {
            if (node is ReferenceLayer && node.IsVisible) return true;
        }
        return false;
    }

    /// <summary>
    /// Decodes each reference image into a frozen BGRA bitmap once per layer id and reuses it while
    /// the layer stays visible. WPF applies the group's children in order, so the image is scaled
    /// about its origin first and then moved by an unscaled offset: with ScaleX 2 and OffsetX 10,
    /// image x = 5 lands at 20.
    /// </summary>
    private ReferenceBandItem BuildReferenceBandItem(ReferenceLayer layer)
    {
        if (!_referenceImageCache.TryGetValue(layer.Id, out BitmapSource image))
        {
            DecodedImage source = layer.Source;
            int stride = source.Width * 4;
            image = BitmapSource.Create(source.Width, source.Height, 96, 96,
                PixelFormats.Bgra32, null, source.Bgra, stride);
            image.Freeze();
            _referenceImageCache[layer.Id] = image;
        }

        Transform2D transform = layer.Transform;
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(transform.ScaleX, transform.ScaleY));
        group.Children.Add(new TranslateTransform(transform.OffsetX, transform.OffsetY));
        return new ReferenceBandItem { ImageSource = image, Opacity = layer.Opacity, RenderTransform = group };
    }

    /// <summary>
    /// Converts only the part of the rectangle that lies on the bitmap. The stride is the clipped
    /// width, so the transfer buffer holds just that rectangle, packed row by row. An empty
    /// intersection writes nothing.
    /// </summary>
    private void TransferToBitmap(RectI rect)
    {
        PixelBuffer current = _compositeCache.Current;
        var bounds = new RectI(0, 0, Bitmap.PixelWidth, Bitmap.PixelHeight);
        RectI clipped = rect.Intersect(bounds);
        if (clipped.IsEmpty) return;

        int stride = clipped.Width * 4;
        IndexBufferBgraConverter.Convert(current, _paletteLut, clipped, _transferBuffer);
        Bitmap.WritePixels(new Int32Rect(clipped.Left, clipped.Top, clipped.Width, clipped.Height),
            _transferBuffer, stride, 0);
    }

    /// <summary>ドキュメントを閉じる・差し替える時の破棄。描画とセッションの購読を外す。</summary>
    public void Dispose()
    {
        // Calls after the first do nothing. Every handler attached in the constructor is detached,
        // including the static rendering hook.
        if (_disposed) return;
        _disposed = true;
        CompositionTarget.Rendering -= OnRendering;
        _session.PixelsChanged -= OnPixelsChanged;
        _session.PaletteChanged -= NotifyPaletteChanged;
        _session.StructureChanged -= NotifyStructureChanged;
        _session.CompositionChanged -= InvalidateComposite;
        _session.CanvasChanged -= OnCanvasChanged;
        _session.SelectionChanged -= OnSelectionChanged;
        _session.FloatingChanged -= OnFloatingChanged;
        _session.FrameChanged -= NotifyStructureChanged;
        if (_canvasBackground != null)
        {
            _canvasBackground.Changed -= OnCanvasBackgroundChanged;
        }
    }
}
