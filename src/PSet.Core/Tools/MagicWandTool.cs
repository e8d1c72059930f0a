/*
 * Builds a selection from the clicked dot's value and work, read from the active dot layer's cel
 * for the current frame or from an edit composite of all layers. OnPointerDown fills a per-dot
 * mask over the whole canvas, either by a scanline flood from the click or by matching every dot.
 * It wraps the mask in a BitmapSelection, replaces the project selection (clearing it when the
 * mask is empty) and then raises the selection notification. The mask doubles as the visited set,
 * so a marked dot is never scanned again.
 */
using System.ComponentModel;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Services;

namespace PSet.Core.Tools;

public sealed class MagicWandTool : IEditTool
{
    private readonly MagicWandToolOptions _options;

    public MagicWandTool(
        FillNeighborhood initialNeighborhood = FillNeighborhood.Four,
        bool initialContiguous = true,
        bool initialSampleAllLayers = false)
    {
        _options = new MagicWandToolOptions
        {
            Neighborhood = initialNeighborhood,
            IsContiguous = initialContiguous,
            SampleAllLayers = initialSampleAllLayers,
        };
    }

    public string Id => "magicWand";
    public string DisplayName => "自動選択";
    public ToolCursor Cursor => ToolCursor.Crosshair;
    public IToolOptions Options => _options;

    /// <summary>
    /// true=連続範囲選択(同じ値と Work の連結成分)/false=一致するドットをすべて選択。
    /// </summary>
    public bool IsContiguous
    {
        get => _options.IsContiguous;
        set => _options.IsContiguous = value;
    }

    /// <summary>連続範囲選択の近傍(4 近傍/8 近傍)。</summary>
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

    public void OnActivated(ToolContext ctx) { }
    public void OnDeactivating(ToolContext ctx) { }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!e.IsInsideCanvas) return;

        // Only the layer type is checked, so unlike filling, a hidden or locked dot layer can
        // still be used.
        if (ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId) is not DotLayer layer)
        {
            ctx.Status.ShowMessage(StatusMessageId.SelectDotLayer);
            return;
        }

        // The cel is fetched or created even when sampling the composite, because its size sets
        // the mask bounds.
        var buffer = layer.Cels.GetOrCreate(ctx.Project.ViewState.CurrentFrameIndex);
        var source = SampleAllLayers ? CompositeSampler.BuildEditComposite(ctx) : buffer;
        // The clicked pair is read from source, so with SampleAllLayers the wand matches composite
        // colours.
        byte v0 = source[e.Dot.X, e.Dot.Y];
        byte w0 = source.GetWork(e.Dot.X, e.Dot.Y);
        // Bounds is always the whole canvas; any existing selection is ignored and replaced, not
        // combined.
        var bounds = new RectI(0, 0, buffer.Width, buffer.Height);
        var mask = new bool[bounds.Width * bounds.Height];

        if (IsContiguous)
            ScanContiguous(source, bounds, mask, e.Dot, v0, w0, Neighborhood);
        else
            ScanAll(source, bounds, mask, v0, w0);

        // 結果が空なら選択を解除する
        var magicSelection = new BitmapSelection(bounds, mask);
        // An empty result sets Selection to null instead of storing an empty mask, and the
        // notification fires in both cases.
        ctx.Project.Selection = magicSelection.IsEmpty ? null : magicSelection;
        ctx.NotifySelectionChanged();
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e) { }
    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e) { }
    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers) { }
    public void OnCancel(ToolContext ctx) { }
    public void OnCommit(ToolContext ctx) { }

    // 連続モード: スキャンライン方式で、値と Work が一致する連結成分を mask に立てる。
    private static void ScanContiguous(
        PixelBuffer source, RectI bounds, bool[] mask, PointI seed, byte v0, byte w0, FillNeighborhood neighborhood)
    {
        // This is the same scanline flood as the fill tool, but it marks mask instead of writing
        // pixels; mask serves as both the visited flags and the result.
        bool octa = neighborhood == FillNeighborhood.Eight;
        var stack = new Stack<PointI>();
        stack.Push(seed);
        while (stack.Count > 0)
        {
            var seed0 = stack.Pop();
            // A popped seed that is already in the mask was covered by an earlier run.
            if (mask[VisitedIndex(bounds, seed0.X, seed0.Y)]) continue;
            if (source[seed0.X, seed0.Y] != v0 || source.GetWork(seed0.X, seed0.Y) != w0) continue;

            // 水平方向に値が同じ範囲を広げる
            int lx = seed0.X;
            while (lx - 1 >= bounds.Left && IsEligible(source, mask, bounds, lx - 1, seed0.Y, v0, w0)) lx--;
            int rx = seed0.X;
            while (rx + 1 < bounds.Right && IsEligible(source, mask, bounds, rx + 1, seed0.Y, v0, w0)) rx++;

            // The whole run is marked before the neighbour rows are scanned, so PushRowSeeds does
            // not push dots of this run again.
            for (int x = lx; x <= rx; x++) mask[VisitedIndex(bounds, x, seed0.Y)] = true;

            // 8 近傍では隣接行の走査範囲を左右 1px 広げる
            int scanLeft = octa ? lx - 1 : lx, scanRight = octa ? rx + 1 : rx;
            // With the 8-neighbourhood, the rows above and below are scanned one dot wider on each
            // side. For example, run 0..4 scans -1..5, and the bounds check in PushRowSeeds drops
            // -1.
            PushRowSeeds(stack, source, bounds, mask, scanLeft, scanRight, seed0.Y - 1, v0, w0);
            PushRowSeeds(stack, source, bounds, mask, scanLeft, scanRight, seed0.Y + 1, v0, w0);
        }
    }

    // 隣接行のラン走査。対象ランの先頭だけをスタックに積む。
    private static void PushRowSeeds(
        Stack<PointI> stack, PixelBuffer source, RectI bounds, bool[] mask,
        int scanLeft, int scanRight, int y, byte v0, byte w0)
    {
        if (y < bounds.Top || y >= bounds.Bottom) return;
        bool hasSeed = false;
        for (int x = scanLeft; x <= scanRight; x++)
        {
            // Leaving bounds ends the current run, so the next eligible dot inside bounds starts a
            // new seed.
            if (x < bounds.Left || x >= bounds.Right) { hasSeed = false; continue; }
            if (IsEligible(source, mask, bounds, x, y, v0, w0))
            {
                // Only the first dot of each eligible run is pushed; the run is found in full
                // again when that seed is popped.
                if (!hasSeed)
                {
                    stack.Push(new PointI(x, y));
                    hasSeed = true;
                }
            }
            else hasSeed = false;
        }
    }

    /// <summary>
    /// Eligible means unmarked and matching both value and work, with no selection test. Callers
    /// keep x and y inside bounds.
    /// </summary>
    private static bool IsEligible(
        PixelBuffer source, bool[] mask, RectI bounds, int x, int y, byte v0, byte w0) =>
        !mask[VisitedIndex(bounds, x, y)] && source[x, y] == v0 && source.GetWork(x, y) == w0;

    /// <summary>
    /// Row-major slot within bounds; with bounds at the origin and a width of 16, dot (3,2) maps to
    /// 2*16+3 = 35.
    /// </summary>
    private static int VisitedIndex(RectI bounds, int x, int y) =>
        (y - bounds.Top) * bounds.Width + (x - bounds.Left);

    // 非連続モード: 値と Work が一致するドットをすべて mask に立てる。
    private static void ScanAll(PixelBuffer source, RectI bounds, bool[] mask, byte v0, byte w0)
    {
        // Marks every matching dot on the canvas whether or not it touches the clicked dot, so no
        // stack or visited check is needed.
        for (int y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                if (source[x, y] == v0 && source.GetWork(x, y) == w0)
                    mask[VisitedIndex(bounds, x, y)] = true;
            }
        }
    }
}

/// <summary>同期専用(UIスレッドのバインディング更新)。ロック不要。</summary>
public sealed class MagicWandToolOptions : IToolOptions, INotifyPropertyChanged
{
    /// <summary>
    /// Contiguous selection is the default; the neighbourhood and sampling fields start at their
    /// defaults.
    /// </summary>
    private bool _isContiguous = true;
    private FillNeighborhood _neighborhood;
    private bool _sampleAllLayers;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>true で連続範囲選択、false で一致するドットをすべて選択。</summary>
    public bool IsContiguous
    {
        get => _isContiguous;
        set
        {
            // Equal assignments are ignored, so bindings receive no redundant PropertyChanged.
            if (_isContiguous == value) return;
            _isContiguous = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsContiguous)));
        }
    }

    /// <summary>連続範囲選択の近傍。</summary>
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
}
