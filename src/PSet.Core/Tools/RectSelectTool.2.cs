using System;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Tools;

/// <summary>
/// 矩形選択ツール。
/// 空領域のドラッグで新規選択を作成し、選択範囲の内側のドラッグで
/// ピクセルを切り離さずに選択範囲を移動する。この移動は選択範囲だけの変更であり、
/// 描画済みの内容には触れず、アンドゥレコードも作らない。
/// </summary>
public sealed class RectSelectTool : IEditTool
{
    public string Id => "select";

    public string DisplayName => "矩形選択";

    public ToolCursor Cursor => ToolCursor.Crosshair;

    public IToolOptions Options { get; } = EmptyToolOptions.Instance;

    private DragMode _mode;
    private PointI _origin;
    private PointI _current;
    private RectI _moveStartRect;

    public void OnActivated(ToolContext ctx)
    {
    }

    public void OnDeactivating(ToolContext ctx)
    {
        // Dropping the mode ends any drag in progress, so a pointer move or release after a tool
        // switch changes nothing.
        _mode = DragMode.None;
    }

    /// <summary>
    /// 指定ドット座標が現在の選択範囲の内側か。
    /// </summary>
    public static bool IsInsideSelection(ToolContext ctx, PointI dot)
    {
        ISelectionMask? selection = ctx.Project.Selection;
        return selection != null && !selection.IsEmpty && selection.Contains(dot.X, dot.Y);
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!e.IsInsideCanvas)
        {
            return;
        }

        _origin = e.Dot;
        _current = e.Dot;

        ISelectionMask? selection = ctx.Project.Selection;
        // Pressing inside a non-empty selection starts a move; pressing anywhere else starts a new
        // selection. This is the same test as IsInsideSelection.
        if (selection != null && !selection.IsEmpty && selection.Contains(e.Dot.X, e.Dot.Y))
        {
            _mode = DragMode.MoveSelection;
            // The move is always computed from the bounds at press time, so clipping at the canvas
            // edge during the drag does not pile up. The moved selection is rebuilt as a rectangle
            // from these bounds.
            _moveStartRect = selection.Bounds;
            return;
        }

        _mode = DragMode.CreateNew;
        ApplyRect(ctx, e.Modifiers);
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_mode == DragMode.None)
        {
            return;
        }

        _current = e.Dot;
        Apply(ctx, e.Modifiers);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_mode == DragMode.None)
        {
            return;
        }

        _current = e.Dot;
        Apply(ctx, e.Modifiers);
        _mode = DragMode.None;
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
        // Only a new selection depends on modifiers, so a move ignores Shift and Alt.
        if (_mode != DragMode.CreateNew)
        {
            return;
        }
        ApplyRect(ctx, modifiers);
    }

    public void OnCancel(ToolContext ctx)
    {
    }

    public void OnCommit(ToolContext ctx)
    {
    }

    private void Apply(ToolContext ctx, ToolModifiers modifiers)
    {
        if (_mode == DragMode.MoveSelection)
        {
            ApplyMove(ctx);
            return;
        }
        ApplyRect(ctx, modifiers);
    }

    private void ApplyMove(ToolContext ctx)
    {
        int dx = _current.X - _origin.X;
        int dy = _current.Y - _origin.Y;
        RectI moved = new RectI(_moveStartRect.X + dx, _moveStartRect.Y + dy, _moveStartRect.Width, _moveStartRect.Height);
        RectI canvasBounds = new RectI(0, 0, ctx.Project.Canvas.Width, ctx.Project.Canvas.Height);
        RectI intersection = moved.Intersect(canvasBounds);
        ctx.Project.Selection = intersection.IsEmpty ? null : new RectSelection(intersection);
        ctx.NotifySelectionChanged();
    }

    private void ApplyRect(ToolContext ctx, ToolModifiers modifiers)
    {
        int dx = _current.X - _origin.X;
        int dy = _current.Y - _origin.Y;

        // A click without any drag clears the selection, so a single-dot selection cannot be made
        // by clicking.
        if (dx == 0 && dy == 0)
        {
            ctx.Project.Selection = null;
            ctx.NotifySelectionChanged();
            return;
        }

        if (modifiers.HasFlag(ToolModifiers.Shift))
        {
            // 正方形はドットではなく表示上の正方形にする。
            (dx, dy) = ToSquare(dx, dy, ctx.Project.DotAspect);
        }

        // Alt は、ドラッグ開始点を中心にして矩形を作る。
        PointI corner = new PointI(_origin.X + dx, _origin.Y + dy);
        // Alt mirrors the corner about the origin. For example, origin (10,10) and corner (13,12)
        // give anchor (7,8), which is a 7x5 rectangle.
        PointI anchor = modifiers.HasFlag(ToolModifiers.Alt)
            ? new PointI(_origin.X - dx, _origin.Y - dy)
            : _origin;

        RectI canvas = new RectI(0, 0, ctx.Project.Canvas.Width, ctx.Project.Canvas.Height);
        RectI raw = FromCorners(anchor, corner);
        // Parts outside the canvas are dropped. When nothing is left, the selection becomes null
        // rather than an empty mask.
        RectI selected = raw.Intersect(canvas);
        ctx.Project.Selection = selected.IsEmpty ? null : new RectSelection(selected);
        ctx.NotifySelectionChanged();
    }

    /// <summary>
    /// 表示上の倍率を比率で打ち消し、見た目が正方形になる「ドット数」の差分を返す。
    /// </summary>
    private static (int Dx, int Dy) ToSquare(int dx, int dy, DotAspect aspect)
    {
        AspectMetrics metrics = AspectMetrics.For(aspect);
        // The longer side in display units sets the size. For example, with scales 2 and 1 and a
        // drag of (3,4), the size is 6, which gives (3,6). Floor keeps the square from growing
        // past that size, and the drag signs are kept.
        double size = Math.Max(Math.Abs(dx) * metrics.DisplayScaleX, Math.Abs(dy) * metrics.DisplayScaleY);
        int squareDx = (int)Math.Floor(size / metrics.DisplayScaleX);
        int squareDy = (int)Math.Floor(size / metrics.DisplayScaleY);
        return (dx < 0 ? -squareDx : squareDx, dy < 0 ? -squareDy : squareDy);
    }

    private static RectI FromCorners(PointI a, PointI b)
    {
        int left = Math.Min(a.X, b.X);
        int top = Math.Min(a.Y, b.Y);
        // Both corners are inclusive. For example, (2,3) and (5,3) give a rectangle 4 wide and 1
        // high.
        int width = Math.Abs(b.X - a.X) + 1;
        int height = Math.Abs(b.Y - a.Y) + 1;
        return new RectI(left, top, width, height);
    }

    private enum DragMode
    {
        None,
        CreateNew,
        MoveSelection
    }
}
