/*
 * Moves content by the pointer's dot offset from where the drag started, along one of two separate
 * paths. If the active layer is a reference layer, its transform offset is changed directly. On
 * release, a changed transform is recorded as one undoable command, and cancel restores the start
 * offset. For a dot layer, a press lifts either the selection bounds or the whole layer into the
 * shared floating store. Moves shift that content and sync the selection, and release commits it
 * through the undo stack. A null _dragOrigin makes move and release events do nothing.
 */
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.Core.Tools;

/// <summary>
/// 選択範囲や下絵の移動。
/// </summary>
public sealed class MoveTool : IEditTool
{
    public string Id => "move";
    public string DisplayName => "移動";
    public ToolCursor Cursor => ToolCursor.Move;

    /// <summary>ドラッグ開始時のキャンバス座標。</summary>
    private PointI? _dragOrigin;
    /// <summary>ドラッグ開始時のオフセット。</summary>
    private double _dragStartOffsetX;
    private double _dragStartOffsetY;
    /// <summary>移動中の下絵レイヤー（DotLayer のフロート移動とは併用しない）。</summary>
    private ReferenceLayer? _draggingReference;
    private Transform2D? _referenceDragStart;

    public IToolOptions Options { get; } = EmptyToolOptions.Instance;

    public void OnActivated(ToolContext ctx)
    {
        // Lifted 開始はドラッグ開始時に行う（クリックだけでは移動しない）
    }

    /// <summary>
    /// Leaving the tool records an unfinished reference drag as an undo step instead of discarding
    /// it; floating dot content is not committed here.
    /// </summary>
    public void OnDeactivating(ToolContext ctx)
    {
        CommitReferenceDrag(ctx);
        _dragOrigin = null;
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!e.IsInsideCanvas) return;
        // The lookup can yield null or any node type; anything that is not a reference layer falls
        // through to TryBeginFloat, which reports non-dot nodes.
        var layer = ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId);

        if (layer is ReferenceLayer reference)
        {
            _draggingReference = reference;
            // The clone taken at press is the base for every drag offset, the value cancel
            // restores and the value commit compares against.
            _referenceDragStart = reference.Transform.Clone();
            _dragOrigin = e.Dot;
            return;
        }

        // 別の対象を掴む直前に、保留中の浮遊内容を確定・適用する。
        if (ctx.Floating.IsFloating) CommitFloating(ctx);
        // When lifting fails (wrong layer type, hidden, locked or empty bounds), clearing the
        // origin makes the following move and release events no-ops.
        if (!TryBeginFloat(ctx, layer)) { _dragOrigin = null; return; }
        var current = ctx.Floating.Current!;
        // Offsets are taken once at lift so each move sets start plus total delta instead of
        // accumulating per event; e.g. start offset 3, press at dot 10, pointer at dot 14 gives
        // offset 7.
        _dragStartOffsetX = current.Transform.OffsetX;
        _dragStartOffsetY = current.Transform.OffsetY;
        _dragOrigin = e.Dot;
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_dragOrigin is null) return;
        ApplyDrag(ctx, e.Dot);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_dragOrigin is null) return;
        // The release point is applied before committing, so a press and release with no move in
        // between still lands at the release dot.
        ApplyDrag(ctx, e.Dot);
        CommitReferenceDrag(ctx);
        _dragOrigin = null;
        // Committing at every release makes each drag of dot content its own undo step.
        if (ctx.Floating.IsFloating) CommitFloating(ctx);
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers) { }

    public void OnCancel(ToolContext ctx)
    {
        // A cancelled reference drag writes back only the X and Y offsets from the snapshot and
        // adds nothing to undo.
        if (_draggingReference is not null && _referenceDragStart is not null)
        {
            _draggingReference.Transform.OffsetX = _referenceDragStart.OffsetX;
            _draggingReference.Transform.OffsetY = _referenceDragStart.OffsetY;
            ctx.NotifyStructureChanged();
            _draggingReference = null;
            _referenceDragStart = null;
            _dragOrigin = null;
            return;
        }

        if (ctx.Floating.Current is not { } content) return;
        // These values are read before Cancel so they remain available once the floating store has
        // been cancelled.
        var originRect = content.OriginRect;
        var targetId = content.TargetLayerId;
        var tracksSelection = content.TracksSelection;
        var selectionBefore = content.SelectionBefore;

        ctx.Floating.Cancel();
        ctx.NotifyFloatingChanged();
        // The selection is restored only for content lifted from a selection, because moving it
        // kept the selection in step through SyncFloatingSelection.
        if (tracksSelection)
        {
            ctx.Project.Selection = selectionBefore;
            ctx.NotifySelectionChanged();
        }
        if (originRect is { } rect) ctx.NotifyPixelsChanged(targetId, rect);
        _dragOrigin = null;
    }

    public void OnCommit(ToolContext ctx)
    {
        CommitReferenceDrag(ctx);
        if (!ctx.Floating.IsFloating) return;
        CommitFloating(ctx);
    }

    /// <summary>
    /// Commit receives the current, possibly moved, selection; a null outcome means there is no
    /// area to repaint.
    /// </summary>
    private static void CommitFloating(ToolContext ctx)
    {
        var outcome = ctx.Floating.Commit(ctx.Undo, ctx.Project.Selection);
        ctx.NotifyFloatingChanged();
        if (outcome is { } o) ctx.NotifyPixelsChanged(o.LayerId, o.Bounds);
    }

    private void ApplyDrag(ToolContext ctx, PointI current)
    {
        // Only reached after the callers' null check on _dragOrigin.
        var origin = _dragOrigin!.Value;
        int dx = current.X - origin.X;
        int dy = current.Y - origin.Y;

        if (_draggingReference is not null && _referenceDragStart is not null)
        {
            _draggingReference.Transform.OffsetX = _referenceDragStart.OffsetX + dx;
            _draggingReference.Transform.OffsetY = _referenceDragStart.OffsetY + dy;
            ctx.NotifyStructureChanged();
            return;
        }

        if (ctx.Floating.Current is not { } content) return;
        content.Transform.OffsetX = _dragStartOffsetX + dx;
        content.Transform.OffsetY = _dragStartOffsetY + dy;
        ctx.NotifyFloatingChanged();
        ctx.SyncFloatingSelection();
    }

    private void CommitReferenceDrag(ToolContext ctx)
    {
        // With no reference drag active this returns at once, so the later of the calls from
        // release, commit and deactivation do nothing.
        if (_draggingReference is not { } reference || _referenceDragStart is not { } startTransform) return;

        // The fields are cleared before comparing so the drag ends even when no command is issued.
        _draggingReference = null;
        _referenceDragStart = null;

        var after = reference.Transform.Clone();
        // Dragging back to the start position leaves no undo entry; scale is part of the
        // comparison although this tool changes only offsets.
        if (startTransform.OffsetX == after.OffsetX
            && startTransform.OffsetY == after.OffsetY
            && startTransform.ScaleX == after.ScaleX
            && startTransform.ScaleY == after.ScaleY)
        {
            return;
        }

        ctx.Undo.Execute(new ReferenceTransformCommand("下絵の移動", reference.Id, startTransform, after));
    }

    private static bool TryBeginFloat(ToolContext ctx, LayerNode? node)
    {
        if (node is not DotLayer layer)
        {
            ctx.Status.ShowMessage(StatusMessageId.SelectDotOrReferenceLayer);
            return false;
        }
        if (!layer.IsVisible) { ctx.Status.ShowMessage(StatusMessageId.LayerHiddenCannotMove); return false; }
        if (layer.IsEffectivelyLocked) { ctx.Status.ShowMessage(StatusMessageId.LayerLockedCannotMove); return false; }

        int frame = ctx.Project.ViewState.CurrentFrameIndex;
        var cel = layer.Cels.GetOrCreate(frame);
        // A selection that exists but is empty counts as no selection, so the whole layer is
        // lifted.
        bool tracksSelection = ctx.Project.Selection is { IsEmpty: false };
        var rect = tracksSelection
            ? ctx.Project.Selection.Bounds
            : WholeLayerBounds(ctx, layer, cel.Width, cel.Height);
        // An empty rectangle lifts nothing and reports failure without any message.
        if (rect.IsEmpty) return false;

        // 選択ありはクリップ、なしはレイヤー全体
        ctx.Floating.BeginFromLayer(layer, frame, rect, tracksSelection,
            ctx.Project.Palette.CanvasDefaultIndex,
            tracksSelection ? ctx.Project.Selection : null);
        // The lifted area is repainted on the layer and then the floating overlay is refreshed.
        ctx.NotifyPixelsChanged(layer.Id, rect);
        ctx.NotifyFloatingChanged();
        return true;
    }

    /// <summary>
    /// 選択なしで切り出す外接矩形。退避オーバーフローがある場合はキャンバス外の掴んだ
    /// 絵も対象にするため、キャンバス＋退避オーバーフロー範囲を返す。
    /// </summary>
    private static RectI WholeLayerBounds(ToolContext ctx, DotLayer layer, int canvasWidth, int canvasHeight) =>
        ctx.Floating.HasRetainedOverflow(layer.Id)
            ? LayerOverflowStore.ExtendedBounds(canvasWidth, canvasHeight)
            : new RectI(0, 0, canvasWidth, canvasHeight);
}
