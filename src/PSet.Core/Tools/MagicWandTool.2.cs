/*
 * Replaces the project's selection with the pixels that share the clicked pixel's value, sampled
 * from the active dot layer's current cel or from an edit composite. Contiguous mode runs the same
 * scanline flood as the fill tool but marks a boolean mask instead of writing pixels.
 * Non-contiguous mode marks every matching pixel. The mask covers the whole cel and becomes a
 * BitmapSelection, bypassing undo, and the change is announced through NotifySelectionChanged.
 */
using System.Collections.Generic;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Tools;

/// <summary>
/// 自動選択ツール。クリック位置と同じ値の画素を選択範囲にする
/// （Design.md 4.3.7）。
/// </summary>
public sealed class MagicWandTool : IEditTool
{
    /// <summary>
    /// Backs the public properties and Options, so both see the same settings.
    /// </summary>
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

    public bool IsContiguous
    {
        get => _options.IsContiguous;
        set => _options.IsContiguous = value;
    }

    public FillNeighborhood Neighborhood
    {
        get => _options.Neighborhood;
        set => _options.Neighborhood = value;
    }

    public bool SampleAllLayers
    {
        get => _options.SampleAllLayers;
        set => _options.SampleAllLayers = value;
    }

    public void OnActivated(ToolContext ctx)
    {
    }

    public void OnDeactivating(ToolContext ctx)
    {
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!e.IsInsideCanvas)
        {
            return;
        }

        // Hidden or locked dot layers are accepted here; only a non-dot active node is refused.
        if (ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId) is not DotLayer layer)
        {
            ctx.Status.ShowMessage("ドットレイヤーを選択してください。");
            return;
        }

        // When SampleAllLayers is set, only this cel's size is used; the seed value and the
        // matches come from the composite.
        PixelBuffer buffer = layer.Cels.GetOrCreate(ctx.Project.ViewState.CurrentFrameIndex);
        PixelBuffer source = SampleAllLayers
            ? CompositeSampler.BuildEditComposite(ctx)
            : buffer;

        byte seedValue = source[e.Dot.X, e.Dot.Y];
        // There is no clipping to the current selection: the wand always scans the full cel, and
        // the new selection ignores the old one.
        RectI bounds = new(0, 0, buffer.Width, buffer.Height);
        bool[] mask = new bool[bounds.Width * bounds.Height];

        if (IsContiguous)
        {
            ScanContiguous(source, bounds, mask, e.Dot, seedValue, Neighborhood);
        }
        else
        {
            ScanAll(source, bounds, mask, seedValue);
        }

        // 選択は Undo に記録せず、既存の選択を直接置き換える。
        BitmapSelection result = new(bounds, mask);
        // A result with no marked pixels is stored as null rather than as an empty selection.
        ctx.Project.Selection = result.IsEmpty ? null : result;
        ctx.NotifySelectionChanged();
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
    }

    public void OnCancel(ToolContext ctx)
    {
    }

    public void OnCommit(ToolContext ctx)
    {
    }

    private static void ScanContiguous(
        PixelBuffer source,
        RectI bounds,
        bool[] mask,
        PointI seed,
        byte v0,
        FillNeighborhood neighborhood)
    {
        // The mask doubles as the visited set, so the final mask is exactly the connected region.
        // For example, with four neighbours, rows 1 1 0 and 0 1 1 and seed (0,0) select (0,0),
        // (1,0), (1,1) and (2,1).
        bool eight = neighborhood == FillNeighborhood.Eight;
        var stack = new Stack<PointI>();
        stack.Push(seed);

        while (stack.Count > 0)
        {
            PointI p = stack.Pop();
            // Stale seeds whose pixel an earlier run already marked are skipped.
            if (mask[VisitedIndex(bounds, p.X, p.Y)] || source[p.X, p.Y] != v0)
            {
                continue;
            }

            int left = p.X;
            while (left - 1 >= bounds.Left && IsEligible(source, mask, bounds, left - 1, p.Y, v0))
            {
                left--;
            }

            int right = p.X;
            while (right + 1 < bounds.Right && IsEligible(source, mask, bounds, right + 1, p.Y, v0))
            {
                right++;
            }

            for (int x = left; x <= right; x++)
            {
                mask[VisitedIndex(bounds, x, p.Y)] = true;
            }

            // Widening the scanned span by one column on each side lets diagonal neighbours become
            // seeds in eight-neighbour mode.
            int scanLeft = eight ? left - 1 : left;
            int scanRight = eight ? right + 1 : right;
            PushRowSeeds(stack, source, bounds, mask, scanLeft, scanRight, p.Y - 1, v0);
            PushRowSeeds(stack, source, bounds, mask, scanLeft, scanRight, p.Y + 1, v0);
        }
    }

    private static void PushRowSeeds(
        Stack<PointI> stack,
        PixelBuffer source,
        RectI bounds,
        bool[] mask,
        int scanLeft,
        int scanRight,
        int y,
        byte v0)
    {
        // Pushes one seed per run of eligible pixels in row y between scanLeft and scanRight,
        // ignoring rows and columns outside bounds.
        if (y < bounds.Top || y >= bounds.Bottom)
        {
            return;
        }

        bool runOpen = false;
        for (int x = scanLeft; x <= scanRight; x++)
        {
            if (x < bounds.Left || x >= bounds.Right)
            {
                runOpen = false;
                continue;
            }

            if (IsEligible(source, mask, bounds, x, y, v0))
            {
                if (!runOpen)
                {
                    stack.Push(new PointI(x, y));
                    runOpen = true;
                }
            }
            else
            {
                runOpen = false;
            }
        }
    }

    /// <summary>
    /// Unlike the fill tool's version, there is no selection test, so the existing selection never
    /// limits the wand.
    /// </summary>
    private static bool IsEligible(PixelBuffer source, bool[] mask, RectI bounds, int x, int y, byte v0) =>
        !mask[VisitedIndex(bounds, x, y)] && source[x, y] == v0;

    /// <summary>
    /// Row-major index relative to bounds; here bounds start at (0,0), so this equals y * width +
    /// x.
    /// </summary>
    private static int VisitedIndex(RectI bounds, int x, int y) => (y - bounds.Top) * bounds.Width + (x - bounds.Left);

    /// <summary>
    /// Marks every pixel equal to v0 anywhere in bounds, regardless of connectivity.
    /// </summary>
    private static void ScanAll(PixelBuffer source, RectI bounds, bool[] mask, byte v0)
    {
        for (int y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                if (source[x, y] == v0)
                {
                    mask[VisitedIndex(bounds, x, y)] = true;
                }
            }
        }
    }
}
