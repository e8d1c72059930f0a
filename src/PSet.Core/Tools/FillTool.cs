/*
 * Bucket fill on the active layer's cel for the current frame, recorded as a single undoable
 * command. OnPointerDown checks the layer, the selection and the pattern, then reads the clicked
 * value and work either from the cel or from an edit composite of all layers. It then runs either
 * a scanline flood fill or a whole-area match, both limited to the selection bounds. Writes
 * collect in a StrokeShadowBuffer, EndStroke turns them into a command, CelWriteExecutor runs it
 * through the undo history, and the dirty rectangle is reported last. Alt-click hands over to
 * EyedropperTool.Pick.
 */
using System.ComponentModel;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Services;

namespace PSet.Core.Tools;

public sealed class FillTool : IEditTool
{
    private readonly FillToolOptions _options;

    public FillTool(
        FillNeighborhood initialNeighborhood = FillNeighborhood.Four,
        bool initialContiguous = true,
        bool initialSampleAllLayers = false,
        FillContent initialContent = FillContent.PrimaryIndex)
    {
        _options = new FillToolOptions
        {
            Neighborhood = initialNeighborhood,
            IsContiguous = initialContiguous,
            SampleAllLayers = initialSampleAllLayers,
            Content = initialContent,
        };
    }

    public string Id => "fill";
    public string DisplayName => "塗りつぶし";
    public ToolCursor Cursor => ToolCursor.Bucket;
    public IToolOptions Options => _options;

    /// <summary>
    /// true=連続塗り(FillScanline。同じ値と Work の隣接連結成分)/
    /// false=全域塗り(FillAll。対象範囲で値と Work が一致するドットをすべて塗る)。
    /// </summary>
    public bool IsContiguous
    {
        get => _options.IsContiguous;
        set => _options.IsContiguous = value;
    }

    /// <summary>連続塗りの近傍(4 近傍/8 近傍)。</summary>
    public FillNeighborhood Neighborhood
    {
        get => _options.Neighborhood;
        set => _options.Neighborhood = value;
    }

    /// <summary>判定色を全レイヤーの編集用合成から取るか。</summary>
    public bool SampleAllLayers
    {
        get => _options.SampleAllLayers;
        set => _options.SampleAllLayers = value;
    }

    /// <summary>塗る内容(PrimaryIndex またはパターン)。</summary>
    public FillContent Content
    {
        get => _options.Content;
        set => _options.Content = value;
    }

    public void OnActivated(ToolContext ctx) { }
    public void OnDeactivating(ToolContext ctx) { }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!e.IsInsideCanvas) return;

        // Alt+クリック = アクティブレイヤーからスポイト。Alt は Pick に渡さない (Pick は Alt で合成結果から取るため)。
        if (e.Modifiers.HasFlag(ToolModifiers.Alt))
        {
            EyedropperTool.Pick(ctx, new ToolPointerEventArgs(e.Dot, e.IsInsideCanvas, ToolModifiers.None, e.Button), EyedropperSource.ActiveLayer);
            return;
        }

        // A layer that is not a dot layer, is hidden or is locked stops here with the matching
        // status message.
        if (!TryGetActiveLayer(ctx, out var layer, out var reason))
        {
            ctx.Status.ShowMessage(reason);
            return;
        }
        var sel = ctx.Project.Selection is { IsEmpty: false } activeSel ? activeSel : null;
        if (sel is not null && !sel.Contains(e.Dot.X, e.Dot.Y)) return;   // 選択範囲外クリック = 無操作
        var pattern = ctx.ActivePattern;
        // Pattern content with no active pattern has nothing to write, so the click is ignored.
        if (Content == FillContent.Pattern && pattern is null) return;

        var frameIndex = ctx.Project.ViewState.CurrentFrameIndex;
        // The cel for the current frame is fetched or created up front, and its size defines the
        // fill area.
        var buffer = layer.Cels.GetOrCreate(frameIndex);

        var (v0, w0) = ctx.PrimaryDot;
        // With SampleAllLayers the region is found on the composite but written only to the active
        // layer. This method never writes to source; all writes go through the shadow.
        var source = SampleAllLayers ? CompositeSampler.BuildEditComposite(ctx) : buffer;
        var clicked = source[e.Dot.X, e.Dot.Y];
        var clickedWork = source.GetWork(e.Dot.X, e.Dot.Y);
        if (Content == FillContent.PrimaryIndex && clicked == v0 && clickedWork == w0) return; // 既に同じ値 = 無操作(パターンは常に操作)

        var sizeRect = new RectI(0, 0, buffer.Width, buffer.Height);
        // The search area is the canvas rectangle intersected with the selection bounds, or the
        // whole canvas when there is no selection. The visited array and VisitedIndex are laid out
        // over this area.
        var bounds = sel is not null ? sizeRect.Intersect(sel.Bounds) : sizeRect;

        var shadow = new StrokeShadowBuffer(layer, frameIndex);
        // One flag per dot of bounds in row-major order, so the length must match bounds exactly.
        var visited = new bool[bounds.Width * bounds.Height];
        var dirtyBounds = IsContiguous
            ? FillScanline(shadow, source, bounds, visited, sel, e.Dot, clicked, clickedWork, v0, w0, Neighborhood, Content, pattern)
            : FillAll(shadow, source, bounds, sel, clicked, clickedWork, v0, w0, Content, pattern);

        // 1 回の塗りつぶし = 1 コマンド
        var command = shadow.EndStroke(DisplayName, layer.Id);
        // A null command means nothing was recorded, so no undo entry is pushed and no change is
        // reported.
        if (command is null) return;

        // Executing through ctx.Undo makes the fill undoable as one step; the notification that
        // follows uses the accumulated dirty rectangle.
        CelWriteExecutor.Execute(ctx.Undo, layer, command);

        ctx.NotifyPixelsChanged(layer.Id, dirtyBounds);
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e) { }
    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e) { }
    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers) { }
    public void OnCancel(ToolContext ctx) { }
    public void OnCommit(ToolContext ctx) { }

    // スキャンライン方式の連続塗り。visited は bounds 基準の訪問済みフラグ、書き込みは shadow に溜める。
    private static RectI FillScanline(
        StrokeShadowBuffer shadow, PixelBuffer source, RectI bounds, bool[] visited,
        ISelectionMask? selection, PointI seed, byte matchValue, byte matchWork, byte target, byte targetWork,
        FillNeighborhood neighborhood, FillContent content, Pattern? pattern)
    {
        bool octa = neighborhood == FillNeighborhood.Eight;
        var stack = new Stack<PointI>();
        stack.Push(seed);

        var dirty = RectI.Empty;

        while (stack.Count > 0)
        {
            var seed0 = stack.Pop();
            // A seed can be pushed more than once before it is filled. The visited flags, not the
            // pixel values, mark finished dots, so no run is filled twice.
            if (visited[VisitedIndex(bounds, seed0.X, seed0.Y)]) continue;
            // The seed's selection membership is not rechecked here. The first seed passed the
            // caller's selection test, and later seeds come from PushRowSeeds, which tests
            // membership through IsEligible.
            if (source[seed0.X, seed0.Y] != matchValue || source.GetWork(seed0.X, seed0.Y) != matchWork) continue;

            // The run extends left and right from the seed while dots stay eligible and inside
            // bounds, giving the inclusive range lx..rx.
            int lx = seed0.X;
            while (lx - 1 >= bounds.Left && IsEligible(source, visited, bounds, selection, lx - 1, seed0.Y, matchValue, matchWork)) lx--;
            int rx = seed0.X;
            while (rx + 1 < bounds.Right && IsEligible(source, visited, bounds, selection, rx + 1, seed0.Y, matchValue, matchWork)) rx++;

            for (int x = lx; x <= rx; x++)
            {
                visited[VisitedIndex(bounds, x, seed0.Y)] = true;
                WriteValue(shadow, x, seed0.Y, target, targetWork, content, pattern);
            }
            // Each run adds a one-row rectangle to dirty; for example, lx 3 and rx 6 on row 10 add
            // (3,10,4,1).
            dirty = dirty.Union(new RectI(lx, seed0.Y, rx - lx + 1, 1));

            // 8 近傍では隣接行の走査範囲を左右 1px 広げる
            int scanLeft = octa ? lx - 1 : lx, scanRight = octa ? rx + 1 : rx;
            // Rows above and below are scanned over lx..rx, or over lx-1..rx+1 with the
            // 8-neighbourhood so that diagonal contacts count; for example, run 3..6 scans 2..7.
            PushRowSeeds(stack, source, bounds, visited, selection, scanLeft, scanRight, seed0.Y - 1, matchValue, matchWork);
            PushRowSeeds(stack, source, bounds, visited, selection, scanLeft, scanRight, seed0.Y + 1, matchValue, matchWork);
        }
        return dirty;
    }

    // 隣接行のラン走査。対象ランの先頭だけをスタックに積む。
    private static void PushRowSeeds(
        Stack<PointI> stack, PixelBuffer source, RectI bounds, bool[] visited,
        ISelectionMask? selection, int scanLeft, int scanRight, int y, byte matchValue, byte matchWork)
    {
        // Rows outside bounds are skipped entirely, which also stops the fill at the top and
        // bottom of the selection box.
        if (y < bounds.Top || y >= bounds.Bottom) return;
        bool seedExists = false;
        for (int x = scanLeft; x <= scanRight; x++)
        {
            // A column outside bounds breaks the current run, so the widened 8-neighbour range
            // never indexes visited out of range.
            if (x < bounds.Left || x >= bounds.Right) { seedExists = false; continue; }
            if (IsEligible(source, visited, bounds, selection, x, y, matchValue, matchWork))
            {
                // Only the first eligible dot of each run is pushed. For example, eligible x 2, 3
                // and 5 push (2,y) and (5,y), and each is grown to its full run when popped.
                if (!seedExists)
                {
                    stack.Push(new PointI(x, y));
                    seedExists = true;
                }
            }
            else seedExists = false;
        }
    }

    /// <summary>
    /// A dot qualifies when it is not yet visited, its value and work both equal the clicked pair,
    /// and it lies in the selection when one exists. Callers check bounds first, because
    /// VisitedIndex does not.
    /// </summary>
    private static bool IsEligible(
        PixelBuffer source, bool[] visited, RectI bounds, ISelectionMask? selection,
        int x, int y, byte matchValue, byte matchWork) =>
        !visited[VisitedIndex(bounds, x, y)]
        && source[x, y] == matchValue && source.GetWork(x, y) == matchWork
        && (selection is null || selection.Contains(x, y));

    /// <summary>
    /// Maps a dot to its row-major slot within bounds; for example, bounds (4,2,10,5) and dot (6,3)
    /// give (3-2)*10+(6-4) = 12.
    /// </summary>
    private static int VisitedIndex(RectI bounds, int x, int y) =>
        (y - bounds.Top) * bounds.Width + (x - bounds.Left);

    // 全域塗り: 値と Work が一致し、選択範囲内のドットをすべて塗る。
    private static RectI FillAll(
        StrokeShadowBuffer shadow, PixelBuffer source, RectI bounds, ISelectionMask? selection,
        byte matchValue, byte matchWork, byte target, byte targetWork, FillContent content, Pattern? pattern)
    {
        // Scans every dot of bounds, so matching dots need not touch the clicked dot; each write
        // adds a 1x1 rectangle to dirty.
        var dirty = RectI.Empty;
        for (int y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                if (source[x, y] != matchValue || source.GetWork(x, y) != matchWork) continue;
                // Bounds is only the selection's box, so each dot is still tested against the
                // selection mask itself.
                if (selection is not null && !selection.Contains(x, y)) continue;
                WriteValue(shadow, x, y, target, targetWork, content, pattern);
                dirty = dirty.Union(new RectI(x, y, 1, 1));
            }
        }
        return dirty;
    }

    // PrimaryIndex: 指定値で塗る。Pattern: パターンの非透過値だけを書き込む。
    private static void WriteValue(StrokeShadowBuffer shadow, int x, int y, byte target, byte targetWork, FillContent content, Pattern? pattern)
    {
        // Pattern content samples the pattern at the dot's canvas coordinates and writes work 0; a
        // sample of 255 leaves the dot untouched.
        if (content == FillContent.Pattern)
        {
            byte sample = PatternSampler.SampleAt(pattern, x, y);
            if (sample == 255) return;
            shadow.Write(x, y, sample, 0);
            return;
        }
        // Otherwise every dot gets the same target value and work.
        shadow.Write(x, y, target, targetWork);
    }

    // アクティブレイヤーが DotLayer でない・非表示・ロック中なら、その理由を返して失敗する。
    private static bool TryGetActiveLayer(ToolContext ctx, out DotLayer layer, out StatusMessageId reason)
    {
        // The checks run in the order type, visibility, lock, so the message names the first
        // condition that fails. The layer is null only when false is returned.
        if (ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId) is not DotLayer active)
        {
            layer = null!;
            reason = StatusMessageId.SelectDotLayer;
            return false;
        }
        if (!active.IsVisible)
        {
            layer = null!;
            reason = StatusMessageId.LayerHiddenCannotDraw;
            return false;
        }
        if (active.IsEffectivelyLocked)
        {
            layer = null!;
            reason = StatusMessageId.LayerLockedCannotDraw;
            return false;
        }
        layer = active;
        reason = StatusMessageId.SelectDotLayer;
        return true;
    }
}

/// <summary>同期専用(UIスレッドのバインディング更新)。ロック不要。</summary>
public sealed class FillToolOptions : IToolOptions, INotifyPropertyChanged
{
    /// <summary>
    /// Contiguous fill is the default; the other fields start at their enum defaults.
    /// </summary>
    private bool _isContiguous = true;
    private FillNeighborhood _neighborhood;
    private bool _sampleAllLayers;
    private FillContent _content;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>true で連続塗り、false で全域塗り。</summary>
    public bool IsContiguous
    {
        get => _isContiguous;
        set
        {
            // Setters return early on equal values, so bindings see PropertyChanged only on real
            // changes.
            if (_isContiguous == value) return;
            _isContiguous = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsContiguous)));
        }
    }

    /// <summary>連続塗りの近傍。</summary>
    public FillNeighborhood Neighborhood
    {
        get => _neighborhood;
        set
        {
            if (_neighborhood == value) return;
            _neighborhood = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Neighborhood)));
        }
    }

    /// <summary>判定色を全レイヤーの合成から取るか。</summary>
    public bool SampleAllLayers
    {
        get => _sampleAllLayers;
        set
        {
            if (_sampleAllLayers == value) return;
            _sampleAllLayers = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SampleAllLayers)));
        }
    }

    public FillContent Content
    {
        get => _content;
        set
        {
            if (_content == value) return;
            _content = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content)));
        }
    }
}
