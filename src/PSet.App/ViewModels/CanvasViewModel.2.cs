/*
 * Keeps a WPF canvas view in step with a document session by turning the project's palette-indexed
 * layers into Bgra32 bitmaps for binding. Pixel edits only record a dirty rectangle. On each
 * CompositionTarget.Rendering tick that rectangle is recomposited in the composite cache and
 * copied through the palette lookup table into Bitmap, unless split bands or partly transparent
 * layers force a full RecomputeAll. Visible reference layers split the root layer list into bands,
 * each drawn to its own bitmap, and a merged index snapshot then answers GetIndexAt. Floating
 * content gets its own preview bitmap plus an occlusion bitmap of the layers after its target, and
 * zoom steps through a fixed level table that drives cell size and grid visibility.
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
using PSet.Core;
using PSet.Core.Composite;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.App.ViewModels;

/// <summary>
/// キャンバス描画用 ViewModel。
/// Rendering イベントで合成キャッシュ→ WriteableBitmap を遅延同期する。
/// </summary>
public sealed partial class CanvasViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Ascending zoom factors indexed by ZoomLevelIndex. ZoomToFit relies on the ascending order to
    /// keep the last level that fits, and ZoomTo100 finds the 1.00 entry by exact lookup.
    /// </summary>
    public static readonly double[] ZoomLevels =
        [0.10, 0.25, 0.50, 0.75, 1.00, 2.00, 3.00, 4.00, 6.00, 8.00, 12.00, 16.00, 24.00, 32.00, 48.00, 64.00];

    private readonly DocumentSession _session;
    private readonly FloatingController _floating;
    private readonly CompositeCache _compositeCache = new();
    private readonly PaletteLut _paletteLut = new();
    /// <summary>
    /// Bgra32 staging array sized for the whole canvas (width * height * 4). It is reallocated
    /// whenever the canvas changes so transfers never run past its end. Sub-rectangle transfers
    /// pack rows tightly and use only its front part.
    /// </summary>
    private byte[] _transferBuffer;
    /// <summary>
    /// Decoded reference images keyed by layer id. The split path of RecomputeAll drops entries for
    /// references that are no longer visible.
    /// </summary>
    private readonly Dictionary<Guid, BitmapSource> _referenceImageCache = new();
    /// <summary>
    /// Non-null only while visible reference layers split the canvas into bands. It then holds the
    /// merged index composite for GetIndexAt, and its presence sends redraws down the
    /// full-recompute path.
    /// </summary>
    private PixelBuffer? _splitIndexSnapshot;
    /// <summary>
    /// The floating content object the occlusion bitmap and clip list were built for, compared by
    /// reference.
    /// </summary>
    private FloatingContent? _cachedFloatingContent;
    /// <summary>
    /// Clip layers found by UpdateFloatingOcclusion. Every preview render reuses them until a
    /// different content object arrives.
    /// </summary>
    private List<DotLayer> _floatingClipLayers = [];
    /// <summary>
    /// Union of the dirty rectangles reported since the last Rendering tick; null means nothing is
    /// waiting to be redrawn.
    /// </summary>
    private RectI? _pendingDirtyRect;
    private bool _disposed;

    public event Action? CanvasResized;

    public CanvasViewModel(DocumentSession session, FloatingController floating)
    {
        _session = session;
        _floating = floating;

        // Order matters here: the LUT must be built before RecomputeAll reads it, and the zoom
        // index must be set before UpdateCellSize reads it.
        CanvasInfo canvas = Project.Canvas;
        _canvasDotWidth = canvas.Width;
        _canvasDotHeight = canvas.Height;
        // Assigns backing fields directly, so no change notifications are raised during
        // construction.
        _bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
        _transferBuffer = new byte[canvas.Width * canvas.Height * 4];

        _paletteLut.Rebuild(Project.Palette, Project.Palette.CanvasDefaultIndex);
        // A stored zoom index outside the table is clamped, so ZoomLevels is never indexed out of
        // range.
        ZoomLevelIndex = Math.Clamp(Project.ViewState.ZoomLevelIndex, 0, ZoomLevels.Length - 1);
        UpdateCellSize();
        RecomputeAll();
        SelectionOutline = BuildSelectionOutline(Project.Selection);
        OnFloatingChanged();

        // Handlers are attached only after the initial state exists, and Dispose detaches the same
        // set. FrameChanged reuses NotifyStructureChanged, so switching frames recomposites
        // everything.
        CompositionTarget.Rendering += OnRendering;
        _session.PixelsChanged += OnPixelsChanged;
        _session.PaletteChanged += NotifyPaletteChanged;
        _session.StructureChanged += NotifyStructureChanged;
        _session.CanvasChanged += OnCanvasChanged;
        _session.SelectionChanged += OnSelectionChanged;
        _session.FloatingChanged += OnFloatingChanged;
        _session.FrameChanged += NotifyStructureChanged;
    }

    public Project Project => _session.Project;

    /// <summary>
    /// Swaps in a bitmap and staging buffer of the new size and drops the floating preview buffer
    /// so it is reallocated. Because the single-band check in RecomputeAll compares against the
    /// Bitmap reference, the new bitmap also forces the band list to be rebuilt.
    /// </summary>
    private void OnCanvasChanged()
    {
        CanvasInfo canvas = Project.Canvas;
        CanvasDotWidth = canvas.Width;
        CanvasDotHeight = canvas.Height;
        Bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
        _transferBuffer = new byte[canvas.Width * canvas.Height * 4];
        _floatingPreviewBuffer = null;
        FloatingOcclusionBitmap = null;
        // These values derive from Project.Canvas rather than from an observable field, so their
        // change must be raised by hand.
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
        RecomputeAll();
        CanvasResized?.Invoke();
    }

    private void OnSelectionChanged()
    {
        SelectionOutline = BuildSelectionOutline(Project.Selection);
    }

    /// <summary>
    /// A null or empty selection yields an empty segment list, so the view draws no outline.
    /// </summary>
    private static IReadOnlyList<(PointI A, PointI B)> BuildSelectionOutline(ISelectionMask? selection)
    {
        if (selection is null || selection.IsEmpty)
        {
            return Array.Empty<(PointI, PointI)>();
        }

        return SelectionOutlineBuilder.Build(selection);
    }

    /// <summary>
    /// The clearing path also empties the clip list, so stale clips cannot be applied to the next
    /// content. The preview is redrawn on every call, but occlusion is rebuilt only for a new
    /// content object.
    /// </summary>
    private void OnFloatingChanged()
    {
        FloatingContent? content = _floating.Current;
        if (content is null)
        {
            _cachedFloatingContent = null;
            FloatingPreviewSource = null;
            IsFloatingOcclusionActive = false;
            _floatingClipLayers = [];
            return;
        }

        // 浮遊内容が差し替わった時だけ遮蔽合成を作り直す。
        if (!ReferenceEquals(content, _cachedFloatingContent))
        {
            _cachedFloatingContent = content;
            UpdateFloatingOcclusion(content);
        }

        RenderFloatingPreview(content);
    }

    /// <summary>
    /// 持ち上げた領域より上に見えている層（移動先に使った層自身と、それに重なるクリップ群を除く）
    /// だけの合成結果を作る。浮遊プレビューの下に置くと、移動先の下に残る層が遮蔽された場合でも正しく見える。
    /// </summary>
    private void UpdateFloatingOcclusion(FloatingContent content)
    {
        ObservableCollection<LayerNode> rootChildren = Project.RootFolder.Children;
        // The index is that of the top-level child whose subtree holds the target, which may be a
        // folder containing it.
        int target = FindTopLevelIndex(rootChildren, content.TargetLayerId);
        // This runs before the negative check on purpose: an index of -1 yields an empty list,
        // which clears clips left from earlier content.
        _floatingClipLayers = FindDependentClipLayers(rootChildren, target);
        if (target < 0)
        {
            IsFloatingOcclusionActive = false;
            return;
        }

        // Example: a target at index 2 with two clips gives a first occluder of 5. If the root
        // holds only 5 children, nothing follows the target, so occlusion is turned off.
        int firstOccluder = target + 1 + _floatingClipLayers.Count;
        if (firstOccluder >= rootChildren.Count)
        {
            IsFloatingOcclusionActive = false;
            return;
        }

        // 対象層とそのクリップ群より上の層を、表示中の参照レイヤーを除いて合成する。
        var occluders = rootChildren.Skip(firstOccluder)
            .Where(n => !(n is ReferenceLayer && n.IsVisible)).ToList();
        CanvasInfo canvas = Project.Canvas;
        BgraBuffer buffer = ColorCompositor.Composite(
            occluders, Project.Palette,
            new SizeI(canvas.Width, canvas.Height),
            Project.ViewState.CurrentFrameIndex,
            Project.Palette.CanvasDefaultIndex);

        // The existing bitmap is reused while its size matches the canvas and is replaced only
        // after a resize.
        WriteableBitmap? bitmap = FloatingOcclusionBitmap;
        if (bitmap is null || bitmap.PixelWidth != canvas.Width || bitmap.PixelHeight != canvas.Height)
        {
            bitmap = new WriteableBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
            FloatingOcclusionBitmap = bitmap;
        }

        // The stride is width * 4, so buffer.Data is expected to cover the full canvas.
        bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), buffer.Data, canvas.Width * 4, 0);
        IsFloatingOcclusionActive = true;
    }

    /// <summary>
    /// <paramref name="targetIndex"/> の層に直接クリップされているドット層を、
    /// ルート直下のレイヤー順で列挙する（クリップされていない層に当たった所で打ち切る）。
    /// 対象層がクリップされていないドット層でなければ空を返す。
    /// </summary>
    private static List<DotLayer> FindDependentClipLayers(IReadOnlyList<LayerNode> rootChildren, int targetIndex)
    {
        List<DotLayer> clips = [];
        if (targetIndex < 0 || targetIndex >= rootChildren.Count)
        {
            return clips;
        }

        // A clipped layer or a folder has no dependents, so only an unclipped DotLayer target can
        // collect clips.
        if (rootChildren[targetIndex] is not DotLayer { IsClipped: false })
        {
            return clips;
        }

        for (int i = targetIndex + 1; i < rootChildren.Count; i++)
        {
            // The scan stops at the first entry that is not a clipped DotLayer. Example: for [A, B
            // clipped, C clipped, D] with target 0, the result is [B, C].
            if (rootChildren[i] is not DotLayer { IsClipped: true } clip)
            {
                break;
            }
            clips.Add(clip);
        }
        return clips;
    }

    /// <summary>
    /// Returns the index of the first top-level child whose subtree contains the id, or -1 if none
    /// does. ContainsLayer searches folders recursively.
    /// </summary>
    private static int FindTopLevelIndex(IReadOnlyList<LayerNode> rootChildren, Guid layerId)
    {
        for (int i = 0; i < rootChildren.Count; i++)
        {
            if (ContainsLayer(rootChildren[i], layerId))
            {
                return i;
            }
        }
        return -1;
    }

    private static bool ContainsLayer(LayerNode node, Guid layerId)
    {
        return node.Id == layerId
            || node is LayerFolder folder && folder.Children.Any(c => ContainsLayer(c, layerId));
    }

    /// <summary>
    /// Draws the floating pixels, scaled to their destination bounds, into a full-canvas buffer
    /// that starts transparent. Pixels equal to the canvas default index count as pass-through and
    /// stay transparent.
    /// </summary>
    private void RenderFloatingPreview(FloatingContent content)
    {
        CanvasInfo canvas = Project.Canvas;
        Palette palette = Project.Palette;
        byte passThroughIndex = Project.Palette.CanvasDefaultIndex;
        PaletteEntry[] entries = palette.Entries;

        WriteableBitmap? preview = FloatingPreviewSource;
        int width = canvas.Width;
        int height = canvas.Height;
        if (preview is null || preview.PixelWidth != width || preview.PixelHeight != height)
        {
            preview = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            FloatingPreviewSource = preview;
        }

        int stride = width * 4;
        int byteCount = stride * height;
        byte[]? bgra = _floatingPreviewBuffer;
        if (bgra is null || bgra.Length != byteCount)
        {
            bgra = new byte[byteCount];
            _floatingPreviewBuffer = bgra;
        }
        else
        {
            // A reused buffer is cleared so pixels from an earlier position do not linger.
            Array.Clear(bgra);
        }

        Transform2D xform = content.Transform;
        RectI destination = content.GetDestinationBounds();
        // The destination is clipped to the canvas. If nothing overlaps, the loops are skipped and
        // a fully transparent preview is still written.
        RectI viewport = destination.Intersect(new RectI(0, 0, width, height));
        if (!viewport.IsEmpty)
        {
            bool flipX = xform.ScaleX < 0;
            bool flipY = xform.ScaleY < 0;

            // nearest-neighbor で出力ドットごとに元の画素を選ぶ。反転はスケールの符号で判定する。
            for (int outY = viewport.Top; outY < viewport.Bottom; outY++)
            {
                // Nearest-neighbor uses integer division. Example: content height 4, destination Y
                // 10 and height 8; at outY 13, srcY = 3 * 4 / 8 = 1, and with flipY it becomes 4 -
                // 1 - 1 = 2.
                int srcY = (outY - destination.Y) * content.Height / destination.Height;
                if (flipY)
                {
                    srcY = content.Height - 1 - srcY;
                }

                for (int outX = viewport.Left; outX < viewport.Right; outX++)
                {
                    int srcX = (outX - destination.X) * content.Width / destination.Width;
                    if (flipX)
                    {
                        srcX = content.Width - 1 - srcX;
                    }

                    int src = srcY * content.Width + srcX;
                    // A null mask means every source pixel is part of the content. The mask is
                    // indexed the same way as Pixels.
                    bool[]? mask = content.Mask;
                    if (mask is not null && !mask[src])
                    {
                        continue;
                    }
                    byte index = content.Pixels[src];
                    if (index == passThroughIndex)
                    {
                        continue;
                    }
                    Rgb24 color = entries[index].Color;
                    // The output offset is row-major over the whole canvas. Alpha 255 also marks
                    // the pixel as opaque so ApplyDependentClipLayers knows where to paint.
                    int o = (outY * width + outX) * 4;
                    bgra[o] = color.B;
                    bgra[o + 1] = color.G;
                    bgra[o + 2] = color.R;
                    bgra[o + 3] = 255;
                }
            }

            // Clip layers are drawn only inside the clipped destination, the only area the loop
            // above could have made opaque.
            if (_floatingClipLayers.Count > 0)
            {
                ApplyDependentClipLayers(
                    _floatingClipLayers,
                    Project.ViewState.CurrentFrameIndex,
                    canvas,
                    viewport,
                    passThroughIndex,
                    entries,
                    bgra);
            }
        }

        // The whole bitmap is written each time, so an empty viewport also erases the previous
        // preview.
        preview.WritePixels(new Int32Rect(0, 0, width, height), bgra, stride, 0);
    }

    /// <summary>
    /// 浮遊プレビューの不透明な画素の上に、持ち上げた層へ直接クリップされた
    /// <paramref name="clipLayers"/> を描く。クリップ層の透過画素は、その層が
    /// <c>IsClipTransparent</c> ならプレビューの画素を透明にし、そうでなければそのまま残す。
    /// </summary>
    private static void ApplyDependentClipLayers(
        IReadOnlyList<DotLayer> clipLayers,
        int frameIndex,
        CanvasInfo canvas,
        RectI region,
        byte passThroughIndex,
        PaletteEntry[] entries,
        byte[] bgra)
    {
        foreach (DotLayer clip in clipLayers)
        {
            // Hidden clip layers, and clip layers with no cel for the current frame, add nothing.
            if (!clip.IsVisible || !clip.Cels.TryGet(frameIndex, out PixelBuffer? cel))
            {
                continue;
            }

            for (int y = region.Top; y < region.Bottom; y++)
            {
                int row = y * canvas.Width;
                for (int x = region.Left; x < region.Right; x++)
                {
                    int o = (row + x) * 4;
                    // Painting only where the preview is already opaque is what restricts the clip
                    // layers to the floating content's shape.
                    if (bgra[o + 3] == 0)
                    {
                        continue;
                    }

                    // The cel is read at canvas coordinates, not content-relative ones, so each
                    // clip layer shows its own pixels at the current location. Later clip layers
                    // overwrite earlier ones.
                    byte index = cel[x, y];
                    if (index != passThroughIndex)
                    {
                        Rgb24 color = entries[index].Color;
                        bgra[o] = color.B;
                        bgra[o + 1] = color.G;
                        bgra[o + 2] = color.R;
                        bgra[o + 3] = 255;
                    }
                    else if (clip.IsClipTransparent)
                    {
                        bgra[o] = 0;
                        bgra[o + 1] = 0;
                        bgra[o + 2] = 0;
                        bgra[o + 3] = 0;
                    }
                }
            }
        }
    }

    // ---- 選択範囲 ----

    public void SelectAll()
    {
        // The selection is stored on the project before the session is told, so listeners read the
        // new value.
        Project.Selection = new RectSelection(new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height));
        _session.RaiseSelectionChanged();
    }

    public void ClearSelection()
    {
        Project.Selection = null;
        _session.RaiseSelectionChanged();
    }

    // ---- 通知ハンドラ ----

    private void OnPixelsChanged(Guid layerId, RectI dirtyRect)
    {
        // The layer id is ignored because the redraw recomposites every layer within the
        // rectangle.
        MarkDirty(dirtyRect);
    }

    /// <summary>
    /// The LUT is rebuilt before RecomputeAll, because the transfer routines that RecomputeAll
    /// calls read it.
    /// </summary>
    public void NotifyStructureChanged()
    {
        _paletteLut.Rebuild(Project.Palette, Project.Palette.CanvasDefaultIndex);
        RecomputeAll();
    }

    /// <summary>
    /// コミット時などに遅延再合成させるためのダーティ登録。Rendering イベントで実際に再描画する。
    /// </summary>
    public void MarkDirty(RectI dotRect)
    {
        // With nothing pending, the rectangle is unioned with itself. Otherwise it grows the
        // pending one, so several edits in one frame are redrawn in a single pass.
        _pendingDirtyRect = (_pendingDirtyRect ?? dotRect).Union(dotRect);
    }

    public void NotifyPaletteChanged()
    {
        _paletteLut.Rebuild(Project.Palette, Project.Palette.CanvasDefaultIndex);
        // In split mode the visible bands hold bitmaps built by RecomputeAll, not Bitmap, and
        // partly transparent layers need color blending, so re-coloring them takes a full recompute.
        if (_splitIndexSnapshot is not null || BandHasReducedOpacity(Project.RootFolder.Children))
        {
            RecomputeAll();
        }
        else
        {
            // In the single-band, fully opaque case the composited indices have not changed, so
            // re-mapping the whole cache through the new LUT is enough.
            TransferToBitmap(new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height));
        }
    }

    // ---- ズーム ----

    [RelayCommand]
    private void ZoomIn() => SetZoomLevelIndex(ZoomLevelIndex + 1);

    [RelayCommand]
    private void ZoomOut() => SetZoomLevelIndex(ZoomLevelIndex - 1);

    /// <summary>
    /// IndexOf finds the exact 1.00 literal in the table, which is index 4.
    /// </summary>
    [RelayCommand]
    private void ZoomTo100() => SetZoomLevelIndex(Array.IndexOf(ZoomLevels, 1.0));

    /// <summary>
    /// Keeps the highest level whose scaled size fits. Example: a 64x48 canvas with unit display
    /// scales in a 300x200 viewport fits at 4.00 (256x192) but not at 6.00 (384 wide), so the index
    /// is 7. If nothing fits, the index stays at 0 (10%).
    /// </summary>
    public void ZoomToFit(Size viewport)
    {
        AspectMetrics metrics = AspectMetrics.For(Project.DotAspect);
        CanvasInfo canvas = Project.Canvas;
        int best = 0;
        for (int i = 0; i < ZoomLevels.Length; i++)
        {
            double width = canvas.Width * ZoomLevels[i] * metrics.DisplayScaleX;
            double height = canvas.Height * ZoomLevels[i] * metrics.DisplayScaleY;
            if (width <= viewport.Width && height <= viewport.Height)
            {
                best = i;
            }
        }
        SetZoomLevelIndex(best);
    }

    /// <summary>
    /// Only the sign of delta counts, so any wheel step moves one level. A zero delta maps to the
    /// current index, and SetZoomLevelIndex then returns early.
    /// </summary>
    public void ZoomAtCursor(int delta)
    {
        SetZoomLevelIndex(ZoomLevelIndex + Math.Sign(delta));
    }

    private void SetZoomLevelIndex(int index)
    {
        // Clamping turns a step past either end into no change. The value is also written to
        // ViewState, so the zoom level is saved with the project.
        index = Math.Clamp(index, 0, ZoomLevels.Length - 1);
        if (index == ZoomLevelIndex)
        {
            return;
        }

        ZoomLevelIndex = index;
        Project.ViewState.ZoomLevelIndex = index;
        UpdateCellSize();
    }

    /// <summary>
    /// Cell size is the zoom factor times the aspect's display scale. Example: zoom 2.00 with
    /// DisplayScaleX 1.5 gives a CellWidth of 3.
    /// </summary>
    private void UpdateCellSize()
    {
        AspectMetrics metrics = AspectMetrics.For(Project.DotAspect);
        double zoom = ZoomLevels[ZoomLevelIndex];
        CellWidth = zoom * metrics.DisplayScaleX;
        CellHeight = zoom * metrics.DisplayScaleY;
        UpdateGridVisibility();
        OnPropertyChanged(nameof(ZoomPercent));
        OnPropertyChanged(nameof(CanvasScreenWidth));
        OnPropertyChanged(nameof(CanvasScreenHeight));
    }

    private void UpdateGridVisibility()
    {
        IsDotGridVisible = Project.ViewState.ShowDotGrid && CellWidth >= 8 && CellHeight >= 8;
        double guideX = CellWidth * Project.ViewState.GuideGridX;
        double guideY = CellHeight * Project.ViewState.GuideGridY;
        IsGuideGridVisible = Project.ViewState.ShowGuideGrid && guideX >= 8 && guideY >= 8;
    }

    public void ToggleDotGrid()
    {
        Project.ViewState.ShowDotGrid = !Project.ViewState.ShowDotGrid;
        UpdateGridVisibility();
    }

    public void ToggleGuideGrid()
    {
        Project.ViewState.ShowGuideGrid = !Project.ViewState.ShowGuideGrid;
        UpdateGridVisibility();
    }

    /// <summary>
    /// 指定座標の合成色インデックスを返す。
    /// </summary>
    public byte GetIndexAt(PointI dot)
    {
        // Coordinates outside the canvas report the canvas default index.
        if (dot.X < 0 || dot.Y < 0 || dot.X >= Project.Canvas.Width || dot.Y >= Project.Canvas.Height)
        {
            return Project.Palette.CanvasDefaultIndex;
        }
        PixelBuffer? snapshot = _splitIndexSnapshot;
        // In split mode the composite cache is not recomposited, so the merged snapshot is the
        // authoritative source.
        return snapshot is null ? _compositeCache.Current[dot.X, dot.Y] : snapshot[dot.X, dot.Y];
    }

    // ---- 内部: ビットマップ再描画 ----

    private void OnRendering(object? sender, EventArgs e)
    {
        // This runs every frame and returns at once when nothing is pending. The pending rectangle
        // is cleared before the work so new edits collect for the next tick.
        if (_pendingDirtyRect is not { } dirtyRect)
        {
            return;
        }

        _pendingDirtyRect = null;
        // A partial recomposite is possible only with a single band of fully opaque layers; any
        // other layout is rebuilt whole.
        if (_splitIndexSnapshot is not null || BandHasReducedOpacity(Project.RootFolder.Children))
        {
            RecomputeAll();
            return;
        }

        _compositeCache.RecompositeRegion(Project.RootFolder, dirtyRect, RenderMode.Preview, Project.ViewState.CurrentFrameIndex, Project.Palette.CanvasDefaultIndex);
        TransferToBitmap(dirtyRect);
    }

    /// <summary>
    /// 現在の層構成からキャンバス表示を作り直す。
    /// 表示中の参照レイヤーがなければ単一バンドで合成キャッシュから描き、
    /// あれば参照レイヤーごとにバンドを分けて合成し、分割時のインデックス合成結果を保持する。
    /// </summary>
    private void RecomputeAll()
    {
        CanvasInfo canvas = Project.Canvas;
        IReadOnlyList<LayerNode> children = Project.RootFolder.Children;

        if (!HasVisibleReferenceLayer(children))
        {
            // 単一バンド: 既存の Bitmap をそのまま使う。
            _splitIndexSnapshot = null;
            // The band list is rebuilt only when it is not already the single content band bound
            // to the current Bitmap, which keeps the binding stable across recomputes.
            if (Bands.Count != 1 || Bands[0] is not ContentBandItem contentItem || !ReferenceEquals(contentItem.Bitmap, Bitmap))
            {
                Bands.Clear();
                Bands.Add(new ContentBandItem { Bitmap = Bitmap });
            }

            SizeI canvasSize = new(canvas.Width, canvas.Height);
            int frameIndex = Project.ViewState.CurrentFrameIndex;
            // The index cache is recomposited even when the color path draws the bitmap, so
            // GetIndexAt stays correct.
            _compositeCache.RecompositeAll(Project.RootFolder, canvasSize, RenderMode.Preview, frameIndex, Project.Palette.CanvasDefaultIndex);

            if (BandHasReducedOpacity(children))
            {
                // 不透明度 100% 未満の層があれば色合成結果をそのまま書き込む。
                BgraBuffer preview = ColorCompositor.Composite(children, Project.Palette, canvasSize, frameIndex, Project.Palette.CanvasDefaultIndex);
                Bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), preview.Data, canvas.Width * 4, 0);
            }
            else
            {
                TransferToBitmap(new RectI(0, 0, canvas.Width, canvas.Height));
            }
            return;
        }

        // The layers between visible references form content bands. A segment is committed before
        // each reference and once at the end, so empty segments still get a bitmap. Example:
        // [reference] yields empty content, reference, empty content. There is therefore always at
        // least one index band.
        List<CanvasBandItem> newBands = [];
        List<PixelBuffer> indexBands = [];
        List<LayerNode> contentSegment = [];
        HashSet<Guid> visibleReferenceIds = [];

        void CommitContentSegment()
        {
            WriteableBitmap bitmap = new(canvas.Width, canvas.Height, 96, 96, PixelFormats.Bgra32, null);
            PixelBuffer segmentIndex = RenderBandFull(contentSegment, bitmap);
            newBands.Add(new ContentBandItem { Bitmap = bitmap });
            indexBands.Add(segmentIndex);
            contentSegment = [];
        }

        foreach (LayerNode child in children)
        {
            if (child is ReferenceLayer reference && child.IsVisible)
            {
                CommitContentSegment();
                newBands.Add(BuildReferenceBandItem(reference));
                visibleReferenceIds.Add(reference.Id);
            }
            else
            {
                contentSegment.Add(child);
            }
        }
        CommitContentSegment();

        Bands.Clear();
        foreach (CanvasBandItem band in newBands)
        {
            Bands.Add(band);
        }

        _splitIndexSnapshot = CombineIndexBuffers(indexBands, Project.Palette.CanvasDefaultIndex);

        // ToList copies the keys first, because removing entries while enumerating Keys would
        // throw.
        foreach (Guid id in _referenceImageCache.Keys.Where(id => !visibleReferenceIds.Contains(id)).ToList())
        {
            _referenceImageCache.Remove(id);
        }
    }

    /// <summary>
    /// バンドを合成してビットマップへ描き、インデックス合成結果を返す。
    /// 不透明度 100% 未満の層を含む場合は色合成結果を描く。
    /// </summary>
    private PixelBuffer RenderBandFull(IReadOnlyList<LayerNode> band, WriteableBitmap bitmap)
    {
        CanvasInfo canvas = Project.Canvas;
        SizeI size = new(canvas.Width, canvas.Height);
        int frameIndex = Project.ViewState.CurrentFrameIndex;
        // The index composite is always made and returned for the snapshot, even when the bitmap
        // is drawn from the color composite.
        PixelBuffer index = IndexCompositor.Composite(band, size, RenderMode.Preview, frameIndex, Project.Palette.CanvasDefaultIndex);
        if (BandHasReducedOpacity(band))
        {
            BgraBuffer preview = ColorCompositor.Composite(band, Project.Palette, size, frameIndex, Project.Palette.CanvasDefaultIndex);
            bitmap.WritePixels(new Int32Rect(0, 0, canvas.Width, canvas.Height), preview.Data, canvas.Width * 4, 0);
        }
        else
        {
            WriteIndexBufferToBitmap(index, bitmap);
        }
        return index;
    }

    /// <summary>
    /// Fills the shared staging buffer from the LUT and writes the full bitmap. The index buffer is
    /// expected to match the canvas size.
    /// </summary>
    private void WriteIndexBufferToBitmap(PixelBuffer index, WriteableBitmap bitmap)
    {
        int width = index.Width;
        int height = index.Height;
        int rowBytes = width * 4;
        for (int y = 0; y < height; y++)
        {
            int row = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                (byte b, byte g, byte r, byte a) = _paletteLut[index[x, y]];
                int outIndex = row + x * 4;
                _transferBuffer[outIndex] = b;
                _transferBuffer[outIndex + 1] = g;
                _transferBuffer[outIndex + 2] = r;
                _transferBuffer[outIndex + 3] = a;
            }
        }

        bitmap.WritePixels(new Int32Rect(0, 0, width, height), _transferBuffer, rowBytes, 0);
    }

    /// <summary>
    /// 各バンドのインデックス合成結果を重ね、上のバンドの非透過画素を優先した一枚にまとめる。
    /// </summary>
    private static PixelBuffer CombineIndexBuffers(IReadOnlyList<PixelBuffer> bands, byte passThroughIndex)
    {
        // All bands are expected to share the first band's size. Later bands win wherever they are
        // not pass-through. Example: indices 3 and 7 at one pixel give 7, and 3 over pass-through
        // gives 3.
        PixelBuffer first = bands[0];
        PixelBuffer result = new(first.Width, first.Height, passThroughIndex);
        for (int y = 0; y < first.Height; y++)
        {
            for (int x = 0; x < first.Width; x++)
            {
                byte merged = passThroughIndex;
                for (int b = 0; b < bands.Count; b++)
                {
                    byte index = bands[b][x, y];
                    if (index != passThroughIndex)
                    {
                        merged = index;
                    }
                }
                result[x, y] = merged;
            }
        }
        return result;
    }

    /// <summary>
    /// Searches folders recursively and ignores visibility, so even a hidden layer below 100%
    /// opacity forces the color path.
    /// </summary>
    private static bool BandHasReducedOpacity(IReadOnlyList<LayerNode> nodes)
    {
        foreach (LayerNode node in nodes)
        {
            if (node.Opacity < 1.0)
            {
                return true;
            }
            if (node is LayerFolder folder && BandHasReducedOpacity(folder.Children))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only top-level children are checked, so a reference layer inside a folder does not split the
    /// canvas.
    /// </summary>
    private static bool HasVisibleReferenceLayer(IReadOnlyList<LayerNode> children)
    {
        foreach (LayerNode child in children)
        {
            if (child is ReferenceLayer && child.IsVisible)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 参照レイヤーの表示用バンド項目を作る。デコード済み画像は層 ID ごとにキャッシュする。
    /// </summary>
    private ReferenceBandItem BuildReferenceBandItem(ReferenceLayer layer)
    {
        if (!_referenceImageCache.TryGetValue(layer.Id, out BitmapSource? source))
        {
            DecodedImage decoded = layer.Source;
            int stride = decoded.Width * 4;
            BitmapSource image = BitmapSource.Create(decoded.Width, decoded.Height, 96, 96,
                PixelFormats.Bgra32, null, decoded.Bgra, stride);
            // Freezing makes the cached image immutable, so one instance can back the band on
            // every recompute.
            image.Freeze();
            source = image;
            _referenceImageCache[layer.Id] = source;
        }

        Transform2D xform = layer.Transform;
        TransformGroup transform = new();
        transform.Children.Add(new ScaleTransform(xform.ScaleX, xform.ScaleY));
        // Scale is added before translate, so the offset is not scaled: x maps to x * ScaleX +
        // OffsetX.
        transform.Children.Add(new TranslateTransform(xform.OffsetX, xform.OffsetY));

        return new ReferenceBandItem
        {
            ImageSource = source,
            Opacity = layer.Opacity,
            RenderTransform = transform
        };
    }

    private void TransferToBitmap(RectI rect)
    {
        PixelBuffer cache = _compositeCache.Current;
        RectI bounds = new(0, 0, Bitmap.PixelWidth, Bitmap.PixelHeight);
        // The rectangle is clipped to the bitmap, and an empty intersection writes nothing.
        RectI target = rect.Intersect(bounds);
        if (target.IsEmpty)
        {
            return;
        }

        // Rows are packed at the target width. Example: a 3x2 rectangle uses a 12-byte stride and
        // 24 bytes of the buffer.
        int rowBytes = target.Width * 4;
        for (int y = 0; y < target.Height; y++)
        {
            int srcRow = target.Top + y;
            int dstRow = y * rowBytes;
            for (int x = 0; x < target.Width; x++)
            {
                int srcX = target.Left + x;
                byte index = cache[srcX, srcRow];
                (byte b, byte g, byte r, byte a) = _paletteLut[index];
                int o = dstRow + x * 4;
                _transferBuffer[o] = b;
                _transferBuffer[o + 1] = g;
                _transferBuffer[o + 2] = r;
                _transferBuffer[o + 3] = a;
            }
        }

        Bitmap.WritePixels(new Int32Rect(target.Left, target.Top, target.Width, target.Height),
            _transferBuffer, rowBytes, 0);
    }

    // ---- プロパティ（View Binding 用）----

    /// <summary>
    /// キャンバスに重ねて表示するバンド（内容ビットマップと参照画像）の一覧。
    /// </summary>
    public ObservableCollection<CanvasBandItem> Bands { get; } = new();

    [ObservableProperty]
    private WriteableBitmap _bitmap;

    [ObservableProperty]
    private IReadOnlyList<(PointI A, PointI B)> _selectionOutline = Array.Empty<(PointI, PointI)>();

    [ObservableProperty]
    private int _canvasDotWidth;

    [ObservableProperty]
    private int _canvasDotHeight;

    [ObservableProperty]
    private double _cellWidth;

    [ObservableProperty]
    private double _cellHeight;

    [ObservableProperty]
    private int _zoomLevelIndex;

    [ObservableProperty]
    private bool _isDotGridVisible;

    [ObservableProperty]
    private bool _isGuideGridVisible;

    /// <summary>
    /// 浮遊中の内容（とそれにクリップされた層）を描いたプレビュー画像。
    /// </summary>
    [ObservableProperty]
    private WriteableBitmap? _floatingPreviewSource;

    private byte[]? _floatingPreviewBuffer;

    /// <summary>
    /// 持ち上げている領域より上に見えている層（浮かせたコンテンツを直接供給した層や、
    /// それにクリップされた層を除く）だけの合成結果。
    /// </summary>
    [ObservableProperty]
    private WriteableBitmap? _floatingOcclusionBitmap;

    [ObservableProperty]
    private bool _isFloatingOcclusionActive;

    /// <summary>
    /// Example: 0.75 gives 75, and 0.10 gives 10.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(ZoomLevels[ZoomLevelIndex] * 100);

    /// <summary>
    /// The canvas width in screen units; its change is raised by hand from UpdateCellSize and
    /// OnCanvasChanged.
    /// </summary>
    public double CanvasScreenWidth => Project.Canvas.Width * CellWidth;

    public double CanvasScreenHeight => Project.Canvas.Height * CellHeight;

    public System.Windows.Media.Color GridColor
    {
        get
        {
            Rgb24 c = Project.ViewState.GridColor;
            return System.Windows.Media.Color.FromRgb(c.R, c.G, c.B);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so handlers are never detached twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        CompositionTarget.Rendering -= OnRendering;
        _session.PixelsChanged -= OnPixelsChanged;
        _session.PaletteChanged -= NotifyPaletteChanged;
        _session.StructureChanged -= NotifyStructureChanged;
        _session.CanvasChanged -= OnCanvasChanged;
        _session.SelectionChanged -= OnSelectionChanged;
        _session.FloatingChanged -= OnFloatingChanged;
        _session.FrameChanged -= NotifyStructureChanged;
    }
}
