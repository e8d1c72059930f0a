/*
 * Fills the active dot layer's current-frame cel with the primary index or a pattern in one
 * pointer-down, with no drag phase. The seed value is read from that cel or from an edit
 * composite. Matching pixels are found by a scanline flood when contiguous, or by a full scan
 * otherwise, clipped to the selection's bounds and mask. Writes collect in a StrokeShadowBuffer,
 * whose EndStroke yields a tile diff command; that command is executed with the undo stack before
 * listeners get the changed rectangle. Alt-click picks a colour instead of filling.
 */
using System.Collections.Generic;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Tools;

/// <summary>
/// 塗りつぶしツール。Interactive フェーズなしで即時実行する（Design.md 4.3.7）。
/// </summary>
public sealed class FillTool : IEditTool
{
    /// <summary>
    /// Backs the public properties below and is exposed through Options, so UI bindings and code
    /// setters share the same values.
    /// </summary>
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

    public FillContent Content
    {
        get => _options.Content;
        set => _options.Content = value;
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

        if (e.Modifiers.HasFlag(ToolModifiers.Alt))
        {
            // Modifiers are cleared so Pick's own Alt check doesn't switch it to the composite; an
            // Alt-click here always samples the active layer.
            EyedropperTool.Pick(ctx, new ToolPointerEventArgs(e.Dot, e.IsInsideCanvas, ToolModifiers.None, e.Button), EyedropperSource.ActiveLayer);
            return;
        }

        if (!TryGetActiveLayer(ctx, out DotLayer? layer, out string? reason))
        {
            ctx.Status.ShowMessage(reason);
            return;
        }

        ISelectionMask? selection = ctx.Project.Selection;
        // A click outside a non-empty selection does nothing; an empty selection counts as no
        // selection.
        if (selection is not null && !selection.IsEmpty && !selection.Contains(e.Dot.X, e.Dot.Y))
        {
            return;
        }

        Pattern? pattern = ctx.ActivePattern;
        // A pattern fill with no active pattern silently does nothing.
        if (Content == FillContent.Pattern && pattern is null)
        {
            return;
        }

        int frame = ctx.Project.ViewState.CurrentFrameIndex;
        // Bounds and the visited array below are sized from this cel, not from the sampled source.
        PixelBuffer buffer = layer!.Cels.GetOrCreate(frame);
        byte target = (byte)ctx.PrimaryIndex;

        // 判定は編集用合成に対して行うことを推奨する（Design 4.3.7）。
        PixelBuffer source = SampleAllLayers
            ? CompositeSampler.BuildEditComposite(ctx)
            : buffer;

        byte seedValue = source[e.Dot.X, e.Dot.Y];
        // Only a plain-colour fill is skipped when the seed equals the target; a pattern fill
        // continues because the pattern's values can differ from the seed.
        if (Content == FillContent.PrimaryIndex && seedValue == target)
        {
            return; // 塗る値と同じため変化はなく、差分は作らない。
        }

        RectI bounds = new(0, 0, buffer.Width, buffer.Height);
        if (selection is not null && !selection.IsEmpty)
        {
            // Clipping to the selection's box keeps the visited array small. For example, a 64x64
            // cel with an 8x4 selection box gets a 32-entry array. The per-pixel mask test still
            // happens in IsEligible and FillAll.
            bounds = bounds.Intersect(selection.Bounds);
        }

        // The fill routines only call Write on this object; the cel change comes from executing
        // the command that EndStroke returns.
        StrokeShadowBuffer shadow = new(layer, frame);
        bool[] visited = new bool[bounds.Width * bounds.Height];
        // The result is the union of the matched spans or pixels, including pattern positions left
        // unwritten, and becomes the dirty rectangle for NotifyPixelsChanged.
        RectI updateRect = IsContiguous
            ? FillScanline(shadow, source, bounds, visited, selection, e.Dot, seedValue, target, Neighborhood,
                Content, pattern)
            : FillAll(shadow, source, bounds, selection, seedValue, target, Content, pattern);

        PixelTileDiffCommand? command = shadow.EndStroke(DisplayName, layer!.Id);
        if (command is null)
        {
            return; // パターンのすべての値が透明の場合など、差分がなくても成功（Design 4.3.7）。
        }

        // The command is executed with ctx.Undo before notifying, so listeners are told only after
        // the write.
        CelWriteExecutor.Execute(ctx.Undo, layer, command);
        ctx.NotifyPixelsChanged(layer.Id, updateRect);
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

    // ------------------------------------------------------------ 判定領域

    /// <summary>
    /// スキャンライン方式で接続判定を行い、連結領域を塗りつぶす
    /// （Design.md 4.3.7）。
    /// </summary>
    private static RectI FillScanline(
        StrokeShadowBuffer shadow,
        PixelBuffer source,
        RectI bounds,
        bool[] visited,
        ISelectionMask? selection,
        PointI seed,
        byte v0,
        byte target,
        FillNeighborhood neighborhood,
        FillContent content,
        Pattern? pattern)
    {
        // Each popped seed grows left and right into a maximal run of unvisited, seed-valued,
        // selected pixels. The run is painted and marked, then one seed per eligible run is pushed
        // from the rows above and below. For example, seed (5,2) in a row matching x 3..7 fills
        // 3..7, then scans x 3..7 of rows 1 and 3, or x 2..8 with eight neighbours.
        bool eight = neighborhood == FillNeighborhood.Eight;
        var stack = new Stack<PointI>();
        stack.Push(seed);
        RectI result = RectI.Empty;

        while (stack.Count > 0)
        {
            PointI p = stack.Pop();
            // A pixel can be pushed more than once before its run is filled, so stale seeds are
            // dropped here. The selection isn't rechecked: OnPointerDown tested the click, and
            // PushRowSeeds tests later seeds.
            if (visited[VisitedIndex(bounds, p.X, p.Y)] || source[p.X, p.Y] != v0)
            {
                continue;
            }

            int left = p.X;
            while (left - 1 >= bounds.Left && IsEligible(source, visited, bounds, selection, left - 1, p.Y, v0))
            {
                left--;
            }

            int right = p.X;
            while (right + 1 < bounds.Right && IsEligible(source, visited, bounds, selection, right + 1, p.Y, v0))
            {
                right++;
            }

            for (int x = left; x <= right; x++)
            {
                visited[VisitedIndex(bounds, x, p.Y)] = true;
                WriteValue(shadow, x, p.Y, target, content, pattern);
            }

            // The whole run is added even when pattern sampling skipped some of its pixels.
            result = result.Union(new RectI(left, p.Y, right - left + 1, 1));

            // 8 近傍では上下行の走査範囲を左右 1 ずつ広げ、斜め隣接も含める。
            int scanLeft = eight ? left - 1 : left;
            int scanRight = eight ? right + 1 : right;

            // 上下の行から未訪問の連続区間をシードとして積む。
            PushRowSeeds(stack, source, bounds, visited, selection, scanLeft, scanRight, p.Y - 1, v0);
            PushRowSeeds(stack, source, bounds, visited, selection, scanLeft, scanRight, p.Y + 1, v0);
        }

        return result;
    }

    private static void PushRowSeeds(
        Stack<PointI> stack,
        PixelBuffer source,
        RectI bounds,
        bool[] visited,
        ISelectionMask? selection,
        int scanLeft,
        int scanRight,
        int y,
        byte v0)
    {
        // Rows outside bounds are ignored, as are columns that the widened eight-neighbour range
        // pushes past the edges. runOpen makes only the first pixel of each eligible run a seed,
        // because FillScanline expands it to the full run.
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

            if (IsEligible(source, visited, bounds, selection, x, y, v0))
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
    /// Callers keep x and y inside bounds before calling, because VisitedIndex does no range check.
    /// </summary>
    private static bool IsEligible(PixelBuffer source, bool[] visited, RectI bounds, ISelectionMask? selection, int x, int y, byte v0) =>
        !visited[VisitedIndex(bounds, x, y)] && source[x, y] == v0 && (selection is null || selection.Contains(x, y));

    /// <summary>
    /// Row-major offset relative to bounds. For bounds at (2,3) with width 4, pixel (5,4) maps to
    /// (4-3)*4+(5-2)=7.
    /// </summary>
    private static int VisitedIndex(RectI bounds, int x, int y) => (y - bounds.Top) * bounds.Width + (x - bounds.Left);

    /// <summary>フラッド塗りを使わない場合は対象領域の全画素を判定する（Design 4.3.7）。</summary>
    private static RectI FillAll(
        StrokeShadowBuffer shadow,
        PixelBuffer source,
        RectI bounds,
        ISelectionMask? selection,
        byte v0,
        byte target,
        FillContent content,
        Pattern? pattern)
    {
        // Matches every seed-valued pixel inside bounds regardless of connectivity, testing the
        // selection mask per pixel and growing the result one pixel at a time.
        RectI result = RectI.Empty;
        for (int y = bounds.Top; y < bounds.Bottom; y++)
        {
            for (int x = bounds.Left; x < bounds.Right; x++)
            {
                if (source[x, y] != v0)
                {
                    continue;
                }

                if (selection is not null && !selection.Contains(x, y))
                {
                    continue;
                }

                WriteValue(shadow, x, y, target, content, pattern);
                result = result.Union(new RectI(x, y, 1, 1));
            }
        }

        return result;
    }

    // ------------------------------------------------------------ 書き込み値

    private static void WriteValue(StrokeShadowBuffer shadow, int x, int y, byte target, FillContent content, Pattern? pattern)
    {
        if (content == FillContent.Pattern)
        {
            // The pattern is non-null because OnPointerDown returns early without one. It is
            // sampled at canvas coordinates, not at offsets from the click.
            byte patternValue = PatternSampler.SampleAt(pattern!, x, y);
            if (patternValue == 255)
            {
                return; // パターンとして塗りつぶされない位置（Design 4.3.7）。
            }

            shadow.Write(x, y, patternValue);
            return;
        }

        shadow.Write(x, y, target);
    }

    // ------------------------------------------------------------ 検証

    private static bool TryGetActiveLayer(ToolContext ctx, out DotLayer? layer, out string? reason)
    {
        // Checks run in order: not a dot layer, then hidden, then locked. The first failure
        // supplies the status message; on success, reason is an empty string.
        if (ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId) is not DotLayer selected)
        {
            layer = null;
            reason = "ドットレイヤーを選択してください。";
            return false;
        }

        if (!selected.IsVisible)
        {
            layer = null;
            reason = "レイヤーが非表示のため描画できません。";
            return false;
        }

        if (selected.IsLocked)
        {
            layer = null;
            reason = "レイヤーがロックされているため描画できません。";
            return false;
        }

        layer = selected;
        reason = string.Empty;
        return true;
    }
}
