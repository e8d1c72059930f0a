/*
 * Moves, resizes and flips either a reference layer's transform or a floating lift of dot-layer
 * pixels, with the target chosen when the tool is activated. Activation first commits any existing
 * floating content. It then either remembers the reference layer with a snapshot of its transform,
 * or lifts the selection bounds or drawn bounds of the current frame into the FloatingController.
 * Pointer down picks a handle and records the starting frame, offset and flip state; each later
 * event recomputes the transform from those start values and the total pointer delta. Commit or
 * deactivation records a reference change as one undo command, and cancel restores the start
 * state.
 */
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.Core.Tools;

/// <summary>
/// 自由変形ツール。以下のように動作する。
///
/// 1. アクティブが下絵レイヤーなら、その変形を直接編集する。
/// 2. 表示中でロックされていないドットレイヤーなら、選択範囲（無ければ描画済み範囲）を
///    持ち上げてフローティングにする。
/// 3. 上記以外はステータスバーで通知して何もしない。
///
/// Undo/Redo:
///   - 下絵: ReferenceTransformCommand（開始時 snapshot と確定時の値）。
///   - フローティング: FloatingController の確定に任せる。
///
/// ハンドル: 変形対象の外接枠に四隅と辺の中点の 8 つのハンドルを置く。
/// ハンドルを掴めば拡大縮小（反対側へ越えれば反転）、枠の中を押せば移動する。
/// Shift を押しながら四隅を動かすと縦横比を保つ。
/// </summary>
public sealed class TransformTool : IEditTool
{
    /// <summary>
    /// _referenceTarget and _referenceStart are set together in OnActivated and cleared together by
    /// commit or cancel. Both being non-null means an unrecorded reference edit.
    /// </summary>
    private ReferenceLayer? _referenceTarget;
    private Transform2D? _referenceStart;

    /// <summary>
    /// None means no drag is under way. Pointer move, pointer up and modifier changes are ignored
    /// in that state.
    /// </summary>
    private TransformHandle _activeHandle;
    /// <summary>
    /// This is the handle frame at press time. Resize math always works from it, not from the live
    /// bounds, so each step is computed afresh from the press state.
    /// </summary>
    private RectI _dragStartBounds;
    private PointI _dragOrigin;
    /// <summary>
    /// Kept so OnModifiersChanged can redo the drag at the last known pointer position without a
    /// new event.
    /// </summary>
    private PointI _lastPointer;

    /// <summary>
    /// Offset and flip state captured at press. Move adds the pointer delta to the offset, and
    /// ApplyResize XORs any new inversion with the flip flags.
    /// </summary>
    private double _dragStartOffsetX;
    private double _dragStartOffsetY;
    private bool _dragStartFlippedX;
    private bool _dragStartFlippedY;

    public string Id => "transform";
    public string DisplayName => "自由変形";
    public ToolCursor Cursor => ToolCursor.ResizeHandle;

    public IToolOptions Options { get; } = EmptyToolOptions.Instance;

    public void OnActivated(ToolContext ctx)
    {
        // 既存のフローティングを先に確定する。
        if (ctx.Floating.IsFloating)
        {
            // When Commit returns a layer id and dirty rectangle, the pattern match below redraws
            // that area.
            var committedImmediately = ctx.Floating.Commit(ctx.Undo, ctx.Project.Selection);
            ctx.NotifyFloatingChanged();
            if (committedImmediately is var (cmLayerId, cmDirtyRect))
            {
                ctx.NotifyPixelsChanged(cmLayerId, cmDirtyRect);
            }
        }

        // Only the active layer is considered. Each failing check below posts a status message and
        // returns, leaving nothing to transform.
        var activeLayer = ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId);

        // 下絵レイヤーなら持ち上げを起こさず直接変形する。
        if (activeLayer is ReferenceLayer referenceLayer)
        {
            _referenceTarget = referenceLayer;
            // This snapshot is what OnCancel restores and what CommitReferenceTransform compares
            // against and records as the undo start.
            _referenceStart = referenceLayer.Transform.Clone();
            return;
        }

        if (activeLayer is not DotLayer dotLayer)
        {
            ctx.Status.ShowMessage(StatusMessageId.SelectDotOrReferenceLayer);
            return;
        }

        // 非表示のレイヤーは変形しない。
        if (!dotLayer.IsVisible)
        {
            ctx.Status.ShowMessage(StatusMessageId.LayerHiddenCannotTransform);
            return;
        }

        // ロック中（直接または継承）のレイヤーは変形しない。
        if (dotLayer.IsEffectivelyLocked)
        {
            ctx.Status.ShowMessage(StatusMessageId.LayerLockedCannotTransform);
            return;
        }

        // The lift works on the cel for the frame currently shown in the view.
        var frameIndex = ctx.Project.ViewState.CurrentFrameIndex;
        var buffer = dotLayer.Cels.GetOrCreate(frameIndex);

        // 選択があれば選択範囲を切り出す。未選択ならドット全体。
        bool cutFirst = ctx.Project.Selection is { IsEmpty: false };
        // Without a non-empty selection, DrawnBounds computes the area from the buffer using the
        // canvas default palette index, and cutFirst stays false.
        RectI relocatedRectAbs = cutFirst
            ? ctx.Project.Selection!.Bounds
            : DrawnBounds.Compute(buffer, ctx.Project.Palette.CanvasDefaultIndex);

        if (relocatedRectAbs.IsEmpty)
        {
            ctx.Status.ShowMessage(StatusMessageId.NothingToTransform);
            return;
        }

        // selectionBefore is passed only when lifting a selection. OnCancel puts this value back
        // as the selection when the content tracks the selection.
        ctx.Floating.BeginFromLayer(
            layer: dotLayer,
            frameIndex: frameIndex,
            rect: relocatedRectAbs,
            tracksSelection: cutFirst,
            passThroughIndex: ctx.Project.Palette.CanvasDefaultIndex,
            selection: cutFirst ? ctx.Project.Selection : null);

        // 元ビットマップが空になったため描画を更新する。
        ctx.NotifyPixelsChanged(dotLayer.Id, relocatedRectAbs);
        // 持ち上げた内容と変形ハンドルを描画に反映する。
        ctx.NotifyFloatingChanged();
    }

    public void OnDeactivating(ToolContext ctx)
    {
        // Drops any drag in progress and records a pending reference edit. Floating content is not
        // committed here.
        _activeHandle = TransformHandle.None;
        CommitReferenceTransform(ctx);
    }

    // ------------------------------------------------------------------ 入力

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        // With no floating content and no reference target there is no frame, so the press is
        // ignored.
        if (GetHandleBounds(ctx) is not { } handleBounds) return;

        var handle = HitTestHandle(handleBounds, e.Dot, ctx.HandleGrabToleranceX, ctx.HandleGrabToleranceY);
        // A press away from every handle and outside the frame starts no drag.
        if (handle == TransformHandle.None) return;

        _activeHandle = handle;
        _dragStartBounds = handleBounds;
        _dragOrigin = e.Dot;
        _lastPointer = e.Dot;

        // Offsets and flips come from whichever transform is active. The move path reads only the
        // offsets and the resize path only the flips.
        var (target, _, _) = ResolveActiveTarget(ctx);
        if (target is not null)
        {
            _dragStartOffsetX = target.OffsetX;
            _dragStartOffsetY = target.OffsetY;
            _dragStartFlippedX = target.ScaleX < 0;
            _dragStartFlippedY = target.ScaleY < 0;
        }
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_activeHandle == TransformHandle.None) return;

        _lastPointer = e.Dot;
        ApplyHandleDrag(ctx, e.Dot, e.Modifiers);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_activeHandle == TransformHandle.None) return;

        _lastPointer = e.Dot;
        ApplyHandleDrag(ctx, e.Dot, e.Modifiers);
        // The handle is cleared after the final apply. The transform stays as dragged until commit
        // or cancel.
        _activeHandle = TransformHandle.None;
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
        // ドラッグ中に Shift が切り替わったら現在のポインタ位置で再計算する。
        if (_activeHandle == TransformHandle.None) return;

        // Reuses the last pointer position, so toggling Shift re-evaluates the aspect lock without
        // a pointer move.
        ApplyHandleDrag(ctx, _lastPointer, modifiers);
    }

    public void OnCancel(ToolContext ctx)
    {
        _activeHandle = TransformHandle.None;

        var content = ctx.Floating.Current;
        if (content is not null)
        {
            // These values are read before Floating.Cancel, because the notifications after it
            // still need them.
            var originRect = content.OriginRect;
            var layerId = content.TargetLayerId;
            bool tracksSel = content.TracksSelection;
            var selBefore = content.SelectionBefore;

            ctx.Floating.Cancel();
            ctx.NotifyFloatingChanged();

            // 選択を追従していたなら、持ち上げ前の選択を戻す。
            if (tracksSel)
            {
                ctx.Project.Selection = selBefore;
                ctx.NotifySelectionChanged();
            }

            // 元位置の内容が戻ったので再描画させる。
            if (originRect is not null)
            {
                ctx.NotifyPixelsChanged(layerId, originRect.Value);
            }
        }

        // Restores the four edited fields from the snapshot. The target is then cleared, so a
        // later deactivation records no undo entry.
        if (_referenceTarget is { } referenceTarget && _referenceStart is { } referenceStart)
        {
            referenceTarget.Transform.OffsetX = referenceStart.OffsetX;
            referenceTarget.Transform.OffsetY = referenceStart.OffsetY;
            referenceTarget.Transform.ScaleX = referenceStart.ScaleX;
            referenceTarget.Transform.ScaleY = referenceStart.ScaleY;
            ctx.NotifyStructureChanged();
        }

        _referenceTarget = null;
        _referenceStart = null;
    }

    public void OnCommit(ToolContext ctx)
    {
        _activeHandle = TransformHandle.None;

        if (ctx.Floating.IsFloating)
        {
            var committed = ctx.Floating.Commit(ctx.Undo, ctx.Project.Selection);
            ctx.NotifyFloatingChanged();
            if (committed is var (cmLayerId, cmDirtyRect))
            {
                ctx.NotifyPixelsChanged(cmLayerId, cmDirtyRect);
            }
        }

        // Runs after the floating commit. Each step does nothing when its state is absent.
        CommitReferenceTransform(ctx);
    }

    /// <summary>ハンドル表示用の枠。フローティングがあれば配置先の矩形、下絵なら変形後の範囲。</summary>
    public RectI? GetHandleBounds(ToolContext ctx)
    {
        var content = ctx.Floating.Current;
        if (content is not null)
            return content.GetDestinationBounds();

        if (_referenceTarget is not null)
            return _referenceTarget.Transform.GetDestinationBounds(
                _referenceTarget.Source.Width, _referenceTarget.Source.Height);

        return null;
    }

    /// <summary>
    /// ポインタの位置から最寄りのハンドルを選ぶ。
    /// <para>許容幅内にハンドルが無ければ、枠の中なら Move、枠の外なら None を返す。</para>
    /// </summary>
    public static TransformHandle HitTestHandle(RectI bounds, PointI dot, double toleranceX, double toleranceY)
    {
        int l = bounds.Left;
        int t = bounds.Top;
        // Handles sit on the last dot inside the frame, hence the -1 on the right and bottom, and
        // the centres round down. A frame at x 0 with width 4 gives l 0, r 3 and cx 1.
        int r = bounds.Right - 1;
        int b = bounds.Bottom - 1;
        int cx = l + (bounds.Width - 1) / 2;
        int cy = t + (bounds.Height - 1) / 2;

        ReadOnlySpan<(TransformHandle handle, int x, int y)> points =
        [
            (TransformHandle.TopLeft, l, t),
            (TransformHandle.TopRight, r, t),
            (TransformHandle.BottomLeft, l, b),
            (TransformHandle.BottomRight, r, b),
            (TransformHandle.Top, cx, t),
            (TransformHandle.Bottom, cx, b),
            (TransformHandle.Left, l, cy),
            (TransformHandle.Right, r, cy)
        ];

        var nearest = TransformHandle.None;
        double nearestDistance = double.MaxValue;
        foreach (var (handle, x, y) in points)
        {
            // Distance is divided by the tolerance on each axis and the larger ratio is kept, so a
            // hit lies within a tolerance box. With tolerance 1, a dot one across and one down
            // from a corner scores 1 and still counts.
            double d = Math.Max(Math.Abs(dot.X - x) / toleranceX, Math.Abs(dot.Y - y) / toleranceY);
            // The strict < keeps the earlier entry on ties, so corners win over edge midpoints
            // when a small frame puts them at the same distance.
            if (d <= 1.0 && d < nearestDistance)
            {
                nearestDistance = d;
                nearest = handle;
            }
        }

        if (nearest != TransformHandle.None) return nearest;
        // A press inside the frame but near no handle becomes a move.
        return bounds.Contains(dot) ? TransformHandle.Move : TransformHandle.None;
    }

    // ------------------------------------------------------------------ ドラッグ計算

    private void ApplyHandleDrag(ToolContext ctx, PointI pointer, ToolModifiers modifiers)
    {
        (var target, var contentWidth, var contentHeight) = ResolveActiveTarget(ctx);
        if (target is null) return;

        // Deltas are measured from the press point, not from the previous event.
        int deltaX = pointer.X - _dragOrigin.X;
        int deltaY = pointer.Y - _dragOrigin.Y;

        if (_activeHandle == TransformHandle.Move)
        {
            // A move sets the offset to the press-time offset plus the whole delta and leaves the
            // scale untouched.
            target.OffsetX = _dragStartOffsetX + deltaX;
            target.OffsetY = _dragStartOffsetY + deltaY;
        }
        else
        {
            // Shift による縦横比の固定は四隅のハンドルだけに効く。
            ApplyResize(target, contentWidth, contentHeight, _activeHandle, _dragStartBounds,
                        deltaX, deltaY, _dragStartFlippedX, _dragStartFlippedY,
                        lockAspect: modifiers.HasFlag(ToolModifiers.Shift));
        }

        NotifyChanged(ctx);
    }

    /// <summary>
    /// ハンドルの反対側の辺を固定して拡大縮小する。
    /// <para>動く辺が固定辺を越えた場合は反転する（開始時の反転状態との排他的論理和）。
    /// 四隅で <paramref name="lockAspect"/> が真なら、開始時の枠の縦横比を保つ。</para>
    /// </summary>
    private static void ApplyResize(Transform2D transform, int contentWidth, int contentHeight,
                                    TransformHandle handle, RectI start,
                                    int deltaX, int deltaY,
                                    bool startFlippedX, bool startFlippedY,
                                    bool lockAspect)
    {
        // ハンドルが動かす軸と、ハンドルのある側。
        bool touchesX = handle is TransformHandle.TopLeft or TransformHandle.TopRight
            or TransformHandle.Right or TransformHandle.BottomRight
            or TransformHandle.BottomLeft or TransformHandle.Left;
        bool touchesY = handle is TransformHandle.TopLeft or TransformHandle.TopRight
            or TransformHandle.BottomRight or TransformHandle.BottomLeft
            or TransformHandle.Top or TransformHandle.Bottom;
        // A handle on the left or top side holds the opposite right or bottom edge fixed.
        bool handleOnLeft = handle is TransformHandle.TopLeft or TransformHandle.BottomLeft or TransformHandle.Left;
        bool handleOnTop = handle is TransformHandle.TopLeft or TransformHandle.TopRight or TransformHandle.Top;

        // 固定する辺と、動く辺が伸びる向き
        int anchorX = handleOnLeft ? start.Right : start.Left;
        int anchorY = handleOnTop ? start.Bottom : start.Top;
        // The direction is -1 for a left or top handle. The span is then positive while the moving
        // edge stays on its own side of the fixed edge.
        double dirX = handleOnLeft ? -1 : 1;
        double dirY = handleOnTop ? -1 : 1;

        // 動く辺の新しい位置と、固定辺からの長さ
        double leadX = handleOnLeft ? start.Left + deltaX : start.Right + deltaX;
        double leadY = handleOnTop ? start.Top + deltaY : start.Bottom + deltaY;
        // Take a start frame with Left 10 and Right 18 and the Left handle dragged +12. Lead is
        // 22, anchor 18 and span -1×(22-18)=-4: the edge crossed the fixed side, so the width
        // becomes 4 and flipped.
        double spanX = dirX * (leadX - anchorX);
        double spanY = dirY * (leadY - anchorY);

        // 四隅 + Shift では縦横比を保つ。
        if (touchesX && touchesY && lockAspect)
        {
            // The larger relative change wins, and both spans take that factor with their own
            // signs. A start frame of 8×4 with spans 12 and 2 gives ratios 1.5 and 0.5, so the
            // spans become 12 and 6.
            double ratio = Math.Max(Math.Abs(spanX) / start.Width, Math.Abs(spanY) / start.Height);
            spanX = (spanX < 0 ? -1.0 : 1.0) * ratio * start.Width;
            spanY = (spanY < 0 ? -1.0 : 1.0) * ratio * start.Height;
        }

        if (touchesX)
        {
            double newLead = anchorX + dirX * spanX;
            // newLead is where the moving edge lands. The smaller of it and the fixed edge
            // becomes the offset, so a flipped frame still has its offset at its left edge; in the
            // example above that is 18.
            transform.OffsetX = Math.Min(anchorX, newLead);

            bool inverted = startFlippedX ^ (spanX < 0);
            // Scale is the span divided by the content's own width, so a 4-dot span over 8-dot
            // content gives 0.5. The sign is negative when exactly one of the start flip and the
            // edge crossing is true.
            transform.ScaleX = (inverted ? -1.0 : 1.0) * Math.Abs(spanX) / contentWidth;
        }

        if (touchesY)
        {
            double newLead = anchorY + dirY * spanY;
            // The vertical axis follows the same rules, measured against the top or bottom edge
            // and the content height.
            transform.OffsetY = Math.Min(anchorY, newLead);

            bool inverted = startFlippedY ^ (spanY < 0);
            transform.ScaleY = (inverted ? -1.0 : 1.0) * Math.Abs(spanY) / contentHeight;
        }
    }

    private void NotifyChanged(ToolContext ctx)
    {
        if (ctx.Floating.IsFloating)
        {
            // Floating changes also resync the selection. Reference edits only raise a structure
            // change.
            ctx.NotifyFloatingChanged();

            // 変形中は選択範囲を追従させる。
            ctx.SyncFloatingSelection();
        }
        else if (_referenceTarget is not null)
        {
            ctx.NotifyStructureChanged();
        }
    }

    private (Transform2D? target, int contentWidth, int contentHeight) ResolveActiveTarget(ToolContext ctx)
    {
        var content = ctx.Floating.Current;
        if (content is not null)
            return (content.Transform, content.Width, content.Height);

        if (_referenceTarget is not null)
            return (_referenceTarget.Transform, _referenceTarget.Source.Width, _referenceTarget.Source.Height);

        return (null, 0, 0);
    }

    private void CommitReferenceTransform(ToolContext ctx)
    {
        if (_referenceTarget is not { } referenceTarget
            || _referenceStart is not { } referenceStart)
        {
            return;
        }

        // Both fields are cleared before the comparison, so a second call, such as a commit
        // followed by deactivation, records nothing.
        _referenceTarget = null;
        _referenceStart = null;

        var current = referenceTarget.Transform.Clone();
        // Only the four fields the tool edits are compared. An unchanged transform adds nothing to
        // the undo stack.
        if (referenceStart.OffsetX == current.OffsetX
            && referenceStart.OffsetY == current.OffsetY
            && referenceStart.ScaleX == current.ScaleX
            && referenceStart.ScaleY == current.ScaleY)
        {
            return;
        }

        // The layer already holds the new transform when the command is executed with the start
        // snapshot and the current copy.
        ctx.Undo.Execute(new ReferenceTransformCommand(
            "下絵の変形",
            referenceTarget.Id,
            referenceStart,
            current));
    }
}
