/*
 * Builds or moves the project's global rectangular selection from pointer drags in dot
 * coordinates. Pointer down picks the mode: a press inside a non-empty selection records that
 * selection's bounds for a move, and any other press starts a new rectangle from that dot. Each
 * move and release recomputes the result from the drag origin and the current dot, not from
 * step-by-step increments, so nothing accumulates. Each update replaces or clears
 * Project.Selection and then calls NotifySelectionChanged. A modifier change during a drag reruns
 * only the new-rectangle path.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Tools;

/// <summary>
/// 矩形選択ツール。ドラッグで選択範囲を指定する。
/// グローバル選択として <see cref="Project.Selection"/> に適用する。
///
///  - ドット単位でスナップする。
///  - Shift＝正方形に拘束、Alt＝起点中心。
///  - 選択範囲内ドラッグ＝既存選択の移動（選択枠そのものを動かす。
///    ドラッグ開始時点の選択矩形から現在位置で計算する）。
/// </summary>
public sealed class RectSelectTool : IEditTool
{
    /// <summary>
    /// None means no drag is under way. Pointer move, pointer up and modifier changes are ignored
    /// in that state.
    /// </summary>
    private enum DragMode
    {
        None,
        CreateNew,
        MoveSelection,
    }

    private DragMode _mode = DragMode.None;
    private PointI _origin;        // ドラッグ開始のドット座標
    private PointI _current;       // 現在のポインタ位置のドット座標
    private RectI _moveStartRect;  // MoveSelection モード開始時の選択矩形

    public string Id => "select";
    public string DisplayName => "矩形選択";
    public ToolCursor Cursor => ToolCursor.Crosshair;

    public IToolOptions Options { get; } = EmptyToolOptions.Instance;

    public void OnActivated(ToolContext ctx)
    {
    }

    public void OnDeactivating(ToolContext ctx)
    {
        // 未完了ドラッグの取り消しだけ。選択範囲は次のツールに引き継ぐ。
        _mode = DragMode.None;
    }

    /// <summary>指定ドットが現在の選択範囲の内側にあるか。</summary>
    public static bool IsInsideSelection(ToolContext ctx, PointI dot)
    {
        var selection = ctx.Project.Selection;
        // This is the same test OnPointerDown uses to decide on a move. A null or empty selection
        // counts as outside.
        return selection is not null && !selection.IsEmpty && selection.Contains(dot.X, dot.Y);
    }

    // -------------------------------------------------------- ポインタ

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        // A press outside the canvas starts nothing. The origin, current dot and mode are left as
        // they were.
        if (!e.IsInsideCanvas) return;

        _origin = e.Dot;
        _current = e.Dot;

        // 選択中の内部を押したら「移動」として始める。開始時の矩形を記録し、
        // 現在位置との差で移動量を算出する。
        var existing = ctx.Project.Selection;
        if (existing is not null && !existing.IsEmpty && existing.Contains(e.Dot.X, e.Dot.Y))
        {
            _mode = DragMode.MoveSelection;
            // Only the bounds are kept, and ApplyMove rebuilds a RectSelection from them. A
            // selection of another shape therefore becomes its bounding rectangle once it is
            // moved.
            _moveStartRect = existing.Bounds;
            return;
        }

        _mode = DragMode.CreateNew;
        // The origin still equals the current dot here, so this first ApplyRect sees a zero drag
        // and clears the selection. A plain click outside the selection therefore deselects.
        ApplyRect(ctx, e.Modifiers);
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_mode == DragMode.None) return;
        // The dot is taken even when it lies outside the canvas. Both apply paths clamp their
        // result to the canvas.
        _current = e.Dot;
        Apply(ctx, e.Modifiers);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_mode == DragMode.None) return;
        _current = e.Dot;
        Apply(ctx, e.Modifiers);
        // Apply runs before the mode is cleared, so the release position gives the final
        // selection.
        _mode = DragMode.None;
    }

    /// <summary>
    /// ドラッグ中に Shift/Alt が切り替わったら、現在のポインタ位置で選択矩形を再計算する。
    /// 移動ドラッグ中は何もしない。
    /// </summary>
    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
        // A move drag ignores modifiers, because ApplyMove uses only the pointer delta.
        if (_mode != DragMode.CreateNew) return;
        ApplyRect(ctx, modifiers);
    }

    public void OnCancel(ToolContext ctx)
    {
    }

    public void OnCommit(ToolContext ctx)
    {
    }

    // -------------------------------------------------------- 内部

    private void Apply(ToolContext ctx, ToolModifiers modifiers)
    {
        if (_mode == DragMode.MoveSelection)
        {
            ApplyMove(ctx);
            return;
        }
        ApplyRect(ctx, modifiers);
    }

    /// <summary>
    /// 開始時の選択矩形をポインタの移動量だけ平行移動し、キャンバス内にクランプする。
    /// キャンバス外に出きった場合は選択を解除する。
    /// </summary>
    private void ApplyMove(ToolContext ctx)
    {
        // Start rect (2,3,4,4) pressed at (3,4) with the pointer now at (6,2) gives delta (3,-2)
        // and a moved rect of (5,1,4,4) before clamping.
        var delta = new PointI(_current.X - _origin.X, _current.Y - _origin.Y);
        var moved = new RectI(
            _moveStartRect.X + delta.X, _moveStartRect.Y + delta.Y,
            _moveStartRect.Width, _moveStartRect.Height);
        var canvasRect = new RectI(0, 0, ctx.Project.Canvas.Width, ctx.Project.Canvas.Height);
        // Clamping trims the part outside the canvas, so a selection pushed past an edge shrinks
        // instead of stopping. Each move starts again from _moveStartRect, so dragging back
        // restores the full size.
        var clamped = moved.Intersect(canvasRect);

        // A rect moved entirely off the canvas clears the selection instead of leaving an empty
        // one.
        ctx.Project.Selection = clamped.IsEmpty ? null : new RectSelection(clamped);
        ctx.NotifySelectionChanged();
    }

    private void ApplyRect(ToolContext ctx, ToolModifiers modifiers)
    {
        var aspect = ctx.Project.DotAspect;
        var dx = _current.X - _origin.X;
        var dy = _current.Y - _origin.Y;

        // ドラッグが動いていない時は選択を解除。Shift＝画面の視覚的な正方形で拘束する。
        if (dx == 0 && dy == 0)
        {
            ctx.Project.Selection = null;
            ctx.NotifySelectionChanged();
            return;
        }

        // Shift is applied before Alt, so a centred drag can also be square.
        if (modifiers.HasFlag(ToolModifiers.Shift))
            (dx, dy) = ToSquare(dx, dy, aspect);

        var end = new PointI(_origin.X + dx, _origin.Y + dy);
        // Alt mirrors the anchor through the origin, which makes the origin the centre. Origin
        // (10,10) and current (13,12) give anchor (7,8), end (13,12) and a 7×5 rectangle at (7,8).
        // Width and height are always odd in this mode.
        var anchor = modifiers.HasFlag(ToolModifiers.Alt)
            ? new PointI(_origin.X - dx, _origin.Y - dy)
            : _origin;

        // Both corners are included in the rectangle.
        var rect = FromCorners(anchor, end);

        // キャンバス内にクランプする。
        var canvasRect = new RectI(0, 0, ctx.Project.Canvas.Width, ctx.Project.Canvas.Height);
        // A drag that runs past the canvas keeps only the part on the canvas.
        rect = rect.Intersect(canvasRect);

        if (rect.IsEmpty)
        {
            ctx.Project.Selection = null;
        }
        else
        {
            ctx.Project.Selection = new RectSelection(rect);
        }

        ctx.NotifySelectionChanged();
    }

    /// <summary>
    /// ドラッグ量を、画面上の表示倍率で見て正方形になるドット量へ変える。
    /// 長い方の辺に合わせ、符号はドラッグの向きを保つ。
    /// </summary>
    private static (int dx, int dy) ToSquare(int dx, int dy, DotAspect aspect)
    {
        // Take an aspect with display scales of 2 across and 1 down, and dx 3, dy -4. Side is
        // max(6,4)=6, which gives 3 dots across and 6 down, returned as (3,-6).
        var m = AspectMetrics.For(aspect);
        var side = Math.Max(Math.Abs(dx) * m.DisplayScaleX, Math.Abs(dy) * m.DisplayScaleY);
        // Floor rounds down, so when side is not a multiple of a scale, that axis gets the smaller
        // dot count.
        var dotsX = (int)Math.Floor(side / m.DisplayScaleX);
        var dotsY = (int)Math.Floor(side / m.DisplayScaleY);
        var squareX = dx < 0 ? -dotsX : dotsX;
        var squareY = dy < 0 ? -dotsY : dotsY;

        return (squareX, squareY);
    }

    /// <summary>
    /// Corners are inclusive dot positions, hence the +1. Corners (5,5) and (2,7) give x 2, y 5,
    /// width 4 and height 3.
    /// </summary>
    private static RectI FromCorners(PointI a, PointI b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var w = Math.Abs(b.X - a.X) + 1;
        var h = Math.Abs(b.Y - a.Y) + 1;
        return new RectI(x, y, w, h);
    }
}
