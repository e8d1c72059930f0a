/*
 * Lifts pixels of the active dot layer into the shared floating content on press, slides that
 * content by the pointer's dot delta while dragging, and commits it through the undo stack on
 * release. The lifted area is the selection's bounds when a non-empty selection exists, otherwise
 * the whole layer extent. On a reference layer the press snapshots the layer's transform and the
 * drag moves its offsets directly; one ReferenceTransformCommand is recorded on release only if
 * the transform differs from the snapshot. Cancel restores that snapshot, or cancels the float and
 * puts back the selection it held before. _dragOrigin gates move and release: while it is null
 * both do nothing.
 */
using PSet.Core.Commands;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Tools;

/// <summary>
/// Spec 22. Press extracts the selected content (or the whole layer) into a floating entity,
/// drag re-positions it and release commits it. Esc reverts. On a reference layer the drag
/// edits the layer's transform instead.
/// </summary>
public sealed class MoveTool : IEditTool
{
    /// <summary>
    /// Dot under the press. Null means no drag is active, so pointer move and pointer up return
    /// early.
    /// </summary>
    private PointI? _dragOrigin;
    /// <summary>
    /// Floating offset at press time. Each drag step sets offset = start + total delta instead of
    /// adding per-event deltas, so repeated moves cannot accumulate drift.
    /// </summary>
    private double _dragStartOffsetX;
    private double _dragStartOffsetY;
    /// <summary>
    /// Set only while a reference layer is being dragged; ApplyDrag and OnCancel test it before
    /// falling through to the floating path.
    /// </summary>
    private ReferenceLayer? _draggingReference;
    /// <summary>
    /// Transform at press time, used by OnCancel to restore and by CommitReferenceDrag as the undo
    /// command's start state.
    /// </summary>
    private Transform2D? _referenceDragStart;

    public string Id => "move";

    public string DisplayName => "移動";

    public IToolOptions Options { get; } = EmptyToolOptions.Instance;

    public ToolCursor Cursor => ToolCursor.Move;

    public void OnActivated(ToolContext ctx)
    {
    }

    public void OnDeactivating(ToolContext ctx)
    {
        // Leaving the tool mid-drag still records the reference move as an undo step rather than
        // leaving an unrecorded change.
        CommitReferenceDrag(ctx);
        _dragOrigin = null;
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!e.IsInsideCanvas)
        {
            return;
        }

        // May be null or a non-dot layer; TryBeginFloat reports both cases with a status message.
        LayerNode? active = ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId);

        // 下絵レイヤーは浮遊内容を持たない。変換だけを編集する。
        if (active is ReferenceLayer reference)
        {
            _draggingReference = reference;
            _referenceDragStart = reference.Transform.Clone();
            _dragOrigin = e.Dot;
            return;
        }

        // A float still pending from an earlier press is committed first, so the new extraction
        // reads pixels that already include it.
        if (ctx.Floating.IsFloating)
        {
            CommitFloating(ctx);
        }

        if (!TryBeginFloat(ctx, active))
        {
            // Clearing the origin keeps later move and up events from acting when no float was
            // started.
            _dragOrigin = null;
            return;
        }

        FloatingContent content = ctx.Floating.Current!;
        _dragStartOffsetX = content.Transform.OffsetX;
        _dragStartOffsetY = content.Transform.OffsetY;
        _dragOrigin = e.Dot;
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_dragOrigin is null)
        {
            return;
        }

        ApplyDrag(ctx, e.Dot);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_dragOrigin is null)
        {
            return;
        }

        // Applying the release point before committing uses the final position even when no move
        // event arrived at it.
        ApplyDrag(ctx, e.Dot);
        CommitReferenceDrag(ctx);
        _dragOrigin = null;

        if (ctx.Floating.IsFloating)
        {
            CommitFloating(ctx);
        }
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
    }

    public void OnCancel(ToolContext ctx)
    {
        // Only the offsets are restored because ApplyDrag changes nothing else on the reference
        // transform.
        if (_draggingReference is not null && _referenceDragStart is Transform2D start)
        {
            _draggingReference.Transform.OffsetX = start.OffsetX;
            _draggingReference.Transform.OffsetY = start.OffsetY;
            ctx.NotifyStructureChanged();
            _draggingReference = null;
            _referenceDragStart = null;
            _dragOrigin = null;
            return;
        }

        FloatingContent? content = ctx.Floating.Current;
        if (content is null)
        {
            return;
        }

        // Captured before Cancel so the notifications below do not depend on what Current holds
        // afterwards.
        RectI? originRect = content.OriginRect;
        Guid targetLayerId = content.TargetLayerId;
        bool tracksSelection = content.TracksSelection;
        ISelectionMask? selectionBefore = content.SelectionBefore;

        ctx.Floating.Cancel();
        ctx.NotifyFloatingChanged();

        // The selection is put back only when the float was tied to it; a whole-layer float leaves
        // the selection alone.
        if (tracksSelection)
        {
            ctx.Project.Selection = selectionBefore;
            ctx.NotifySelectionChanged();
        }

        if (originRect is RectI rect)
        {
            ctx.NotifyPixelsChanged(targetLayerId, rect);
        }

        _dragOrigin = null;
    }

    public void OnCommit(ToolContext ctx)
    {
        CommitReferenceDrag(ctx);

        if (!ctx.Floating.IsFloating)
        {
            return;
        }

        CommitFloating(ctx);
    }

    private static void CommitFloating(ToolContext ctx)
    {
        (Guid LayerId, RectI Rect)? result = ctx.Floating.Commit(ctx.Undo, ctx.Project.Selection);
        ctx.NotifyFloatingChanged();

        if (result is var (layerId, rect))
        {
            ctx.NotifyPixelsChanged(layerId, rect);
        }
    }

    private void ApplyDrag(ToolContext ctx, PointI current)
    {
        // Delta is measured from the press, e.g. press at (10,5), pointer at (13,3) gives dx=3,
        // dy=-2; a start offset of (4,4) becomes (7,2).
        PointI origin = _dragOrigin!.Value;
        int dx = current.X - origin.X;
        int dy = current.Y - origin.Y;

        if (_draggingReference is not null && _referenceDragStart is Transform2D start)
        {
            _draggingReference.Transform.OffsetX = start.OffsetX + dx;
            _draggingReference.Transform.OffsetY = start.OffsetY + dy;
            ctx.NotifyStructureChanged();
            return;
        }

        FloatingContent? content = ctx.Floating.Current;
        if (content is null)
        {
            return;
        }

        content.Transform.OffsetX = _dragStartOffsetX + dx;
        content.Transform.OffsetY = _dragStartOffsetY + dy;
        ctx.NotifyFloatingChanged();
        ctx.SyncFloatingSelection();
    }

    private void CommitReferenceDrag(ToolContext ctx)
    {
        if (_draggingReference is not { } layer || _referenceDragStart is not Transform2D start)
        {
            return;
        }

        _draggingReference = null;
        _referenceDragStart = null;

        Transform2D end = layer.Transform.Clone();
        // Compares offsets and scale only; a click without movement leaves them equal and adds no
        // undo entry.
        if (start.OffsetX == end.OffsetX
            && start.OffsetY == end.OffsetY
            && start.ScaleX == end.ScaleX
            && start.ScaleY == end.ScaleY)
        {
            return;
        }

        ctx.Undo.Execute(new ReferenceTransformCommand("下絵の移動", layer.Id, start, end));
    }

    private static bool TryBeginFloat(ToolContext ctx, LayerNode? node)
    {
        if (node is not DotLayer layer)
        {
            ctx.Status.ShowMessage("ドットレイヤーまたは下絵レイヤーを選択してください。");
            return false;
        }

        if (!layer.IsVisible)
        {
            ctx.Status.ShowMessage("レイヤーが非表示のため移動できません。");
            return false;
        }

        if (layer.IsLocked)
        {
            ctx.Status.ShowMessage("レイヤーがロックされているため移動できません。");
            return false;
        }

        // Works on the current frame's cel, creating it if that frame has none yet.
        int frame = ctx.Project.ViewState.CurrentFrameIndex;
        PixelBuffer buffer = layer.Cels.GetOrCreate(frame);

        bool hasSelection = ctx.Project.Selection is { IsEmpty: false };
        RectI bounds = hasSelection
            ? ctx.Project.Selection!.Bounds
            : WholeLayerBounds(ctx, layer, buffer.Width, buffer.Height);
        // An empty area ends the press with no message and no float.
        if (bounds.IsEmpty)
        {
            return false;
        }

        ctx.Floating.BeginFromLayer(layer, frame, bounds, hasSelection, ctx.Project.Palette.CanvasDefaultIndex, hasSelection ? ctx.Project.Selection : null);
        // Pixels are notified before the floating change so the lifted area is redrawn as well as
        // the floating content.
        ctx.NotifyPixelsChanged(layer.Id, bounds);
        ctx.NotifyFloatingChanged();
        return true;
    }

    /// <summary>
    /// 選択なし移動の抽出範囲。通常はキャンバス全域。退避済みの食み出し画素があれば拡張範囲
    /// に広げる。
    /// </summary>
    private static RectI WholeLayerBounds(ToolContext ctx, DotLayer layer, int canvasWidth, int canvasHeight)
        => ctx.Floating.HasRetainedOverflow(layer.Id)
            ? LayerOverflowStore.ExtendedBounds(canvasWidth, canvasHeight)
            : new RectI(0, 0, canvasWidth, canvasHeight);
}
