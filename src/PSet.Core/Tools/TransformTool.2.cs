using System;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Tools;

/// <summary>
/// 自由変形ツール。
/// アクティブなドットレイヤー or 下絵に介入し、ハンドルドラッグで位置・拡大（反転はマイナス倍率）を操作する。
///
/// ドットレイヤーでは、有効化時に選択範囲（無ければ描かれている範囲）を切り離し、
/// コンテンツ全体を 1 かたまりとして移動・拡大する。
///
/// 下絵の変形は数値をその場で書き換え、ツール切替時（<see cref="OnDeactivating"/>）または確定時に
/// <see cref="ReferenceTransformCommand"/> として 1 件積む。
/// </summary>
public sealed class TransformTool : IEditTool
{
    public string Id => "transform";

    public string DisplayName => "自由変形";

    public ToolCursor Cursor => ToolCursor.ResizeHandle;

    public IToolOptions Options { get; } = EmptyToolOptions.Instance;

    private ReferenceLayer? _referenceTarget;
    private Transform2D? _referenceStart;

    private TransformHandle _activeHandle;
    private RectI _dragStartBounds;
    private PointI _dragOrigin;
    private PointI _lastPointer;
    private double _dragStartOffsetX;
    private double _dragStartOffsetY;
    private bool _dragStartFlippedX;
    private bool _dragStartFlippedY;

    public void OnActivated(ToolContext ctx)
    {
        // 残っているフローティングは先に確定する。
        if (ctx.Floating.IsFloating)
        {
            (Guid LayerId, RectI Dirty)? committed = ctx.Floating.Commit(ctx.Undo, ctx.Project.Selection);
            ctx.NotifyFloatingChanged();
            if (committed is var (layerId, dirty))
            {
                ctx.NotifyPixelsChanged(layerId, dirty);
            }
        }

        LayerNode active = ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId);
        if (active is ReferenceLayer reference)
        {
            // A reference layer is edited through its transform values only. No visibility or lock
            // check is made for it, and no pixels are lifted.
            _referenceTarget = reference;
            _referenceStart = reference.Transform.Clone();
            return;
        }
        if (active is not DotLayer dotLayer)
        {
            ctx.Status.ShowMessage("ドットレイヤーまたは下絵レイヤーを選択してください。");
            return;
        }
        if (!dotLayer.IsVisible)
        {
            ctx.Status.ShowMessage("レイヤーが非表示のため変形できません。");
            return;
        }
        if (dotLayer.IsLocked)
        {
            ctx.Status.ShowMessage("レイヤーがロックされているため変形できません。");
            return;
        }

        int frame = ctx.Project.ViewState.CurrentFrameIndex;
        PixelBuffer cel = dotLayer.Cels.GetOrCreate(frame);

        // 選択があれば選択範囲の外形、無ければレイヤーの描かれている範囲を切り出す。
        bool hasSelection = ctx.Project.Selection is { IsEmpty: false };
        // The selection's bounds are lifted even when the mask is not rectangular. The mask itself
        // goes to BeginFromLayer only when there is a selection.
        RectI liftRect = hasSelection
            ? ctx.Project.Selection!.Bounds
            : DrawnBounds.Compute(cel, ctx.Project.Palette.CanvasDefaultIndex);
        // With nothing to lift, no target is set, so GetHandleBounds returns null and pointer
        // presses are ignored.
        if (liftRect.IsEmpty)
        {
            ctx.Status.ShowMessage("変形する内容がありません。");
            return;
        }

        ctx.Floating.BeginFromLayer(
            dotLayer, frame, liftRect,
            hasSelection,
            ctx.Project.Palette.CanvasDefaultIndex,
            hasSelection ? ctx.Project.Selection : null);
        // The layer's pixels in liftRect change when they are lifted, so the canvas is told before
        // the floating view.
        ctx.NotifyPixelsChanged(dotLayer.Id, liftRect);
        ctx.NotifyFloatingChanged();
    }

    public void OnDeactivating(ToolContext ctx)
    {
        _activeHandle = TransformHandle.None;
        // Only the reference edit is committed here; floating pixels are not committed by this
        // method.
        CommitReferenceTransform(ctx);
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        RectI? bounds = GetHandleBounds(ctx);
        if (bounds is not { } b)
        {
            return;
        }

        TransformHandle handle = HitTestHandle(b, e.Dot, ctx.HandleGrabToleranceX, ctx.HandleGrabToleranceY);
        if (handle == TransformHandle.None)
        {
            return;
        }

        _activeHandle = handle;
        // Bounds, pointer and offsets are fixed at press time. Each later move is computed from
        // them rather than from the previous move.
        _dragStartBounds = b;
        _dragOrigin = e.Dot;
        _lastPointer = e.Dot;

        Transform2D? transform = ResolveActiveTarget(ctx).Transform;
        if (transform != null)
        {
            _dragStartOffsetX = transform.OffsetX;
            _dragStartOffsetY = transform.OffsetY;
            // The flip state at press time is the baseline for deciding whether a drag crosses the
            // fixed side.
            _dragStartFlippedX = transform.ScaleX < 0;
            _dragStartFlippedY = transform.ScaleY < 0;
        }
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_activeHandle == TransformHandle.None)
        {
            return;
        }
        _lastPointer = e.Dot;
        ApplyHandleDrag(ctx, e.Dot, e.Modifiers);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_activeHandle == TransformHandle.None)
        {
            return;
        }
        _lastPointer = e.Dot;
        ApplyHandleDrag(ctx, e.Dot, e.Modifiers);
        _activeHandle = TransformHandle.None;
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
        if (_activeHandle == TransformHandle.None)
        {
            return;
        }
        // A modifier change replays the last pointer, so Shift toggles the aspect lock without any
        // pointer movement.
        ApplyHandleDrag(ctx, _lastPointer, modifiers);
    }

    public void OnCancel(ToolContext ctx)
    {
        _activeHandle = TransformHandle.None;

        if (ctx.Floating.Current is { } floating)
        {
            // These are captured before Cancel is called, so the notifications after it can still
            // use them.
            RectI? originRect = floating.OriginRect;
            Guid layerId = floating.TargetLayerId;
            bool tracksSelection = floating.TracksSelection;
            ISelectionMask? selectionBefore = floating.SelectionBefore;
            ctx.Floating.Cancel();
            ctx.NotifyFloatingChanged();
            if (tracksSelection)
            {
                // 切り離し前の選択範囲に戻す。
                ctx.Project.Selection = selectionBefore;
                ctx.NotifySelectionChanged();
            }
            if (originRect is not null)
            {
                ctx.NotifyPixelsChanged(layerId, originRect.Value);
            }
        }

        // The reference is restored field by field from the start values, and no undo entry is
        // made.
        if (_referenceTarget != null && _referenceStart != null)
        {
            _referenceTarget.Transform.OffsetX = _referenceStart.OffsetX;
            _referenceTarget.Transform.OffsetY = _referenceStart.OffsetY;
            _referenceTarget.Transform.ScaleX = _referenceStart.ScaleX;
            _referenceTarget.Transform.ScaleY = _referenceStart.ScaleY;
            ctx.NotifyStructureChanged();
        }
        // Clearing the target makes a later CommitReferenceTransform do nothing.
        _referenceTarget = null;
        _referenceStart = null;
    }

    public void OnCommit(ToolContext ctx)
    {
        _activeHandle = TransformHandle.None;

        if (ctx.Floating.IsFloating)
        {
            (Guid LayerId, RectI Dirty)? committed = ctx.Floating.Commit(ctx.Undo, ctx.Project.Selection);
            ctx.NotifyFloatingChanged();
            if (committed is var (layerId, dirty))
            {
                ctx.NotifyPixelsChanged(layerId, dirty);
            }
        }

        CommitReferenceTransform(ctx);
    }

    /// <summary>
    /// ハンドルの掴み判定範囲（ドット座標）。フローティング中はそのコンテンツ、
    /// 下絵編集中はその下絵の、変形後の外形から求める。対象が無ければ null。
    /// </summary>
    public RectI? GetHandleBounds(ToolContext ctx)
    {
        // Floating content takes precedence over a reference target.
        if (ctx.Floating.Current is { } floating)
        {
            return floating.GetDestinationBounds();
        }

        if (_referenceTarget is { } reference)
        {
            return reference.Transform.GetDestinationBounds(reference.Source.Width, reference.Source.Height);
        }

        return null;
    }

    /// <summary>
    /// ドット座標 <paramref name="dot"/> がどのハンドル上にあるかを判定する。
    /// 各ハンドルとの距離を判定半径で割った値が 1 以下のうち最も近いものを返す。
    /// どのハンドルにも当たらず外形の内側なら移動、外側なら None。
    /// </summary>
    public static TransformHandle HitTestHandle(RectI bounds, PointI dot, double toleranceX, double toleranceY)
    {
        int left = bounds.Left;
        int top = bounds.Top;
        // Right and Bottom are exclusive, so subtracting 1 gives the last dot inside. For example,
        // left 0 and width 8 give right 7 and midX 3.
        int right = bounds.Right - 1;
        int bottom = bounds.Bottom - 1;
        int midX = left + (bounds.Width - 1) / 2;
        int midY = top + (bounds.Height - 1) / 2;

        // 同じ距離なら先に並んでいるハンドル（隅→上下の辺→左右の辺）を優先する。
        (TransformHandle Handle, int X, int Y)[] handles =
        {
            (TransformHandle.TopLeft, left, top),
            (TransformHandle.TopRight, right, top),
            (TransformHandle.BottomLeft, left, bottom),
            (TransformHandle.BottomRight, right, bottom),
            (TransformHandle.Top, midX, top),
            (TransformHandle.Bottom, midX, bottom),
            (TransformHandle.Left, left, midY),
            (TransformHandle.Right, right, midY)
        };

        TransformHandle best = TransformHandle.None;
        double bestDistance = double.MaxValue;
        foreach ((TransformHandle handle, int x, int y) in handles)
        {
            // This is a per-axis scaled box distance. With radius 1, the dot diagonal to a corner
            // scores exactly 1 and still hits. The strict < keeps the earlier handle on a tie.
            double distance = Math.Max(Math.Abs(dot.X - x) / toleranceX, Math.Abs(dot.Y - y) / toleranceY);
            if (distance <= 1.0 && distance < bestDistance)
            {
                bestDistance = distance;
                best = handle;
            }
        }
        if (best != TransformHandle.None)
        {
            return best;
        }

        if (!bounds.Contains(dot))
        {
            return TransformHandle.None;
        }
        // Move is returned only inside the outline. A dot outside it that misses every handle gets
        // None.
        return TransformHandle.Move;
    }

    private void ApplyHandleDrag(ToolContext ctx, PointI pointer, ToolModifiers modifiers)
    {
        (Transform2D? transform, int contentWidth, int contentHeight) = ResolveActiveTarget(ctx);
        if (transform == null)
        {
            return;
        }

        int deltaX = pointer.X - _dragOrigin.X;
        int deltaY = pointer.Y - _dragOrigin.Y;

        if (_activeHandle == TransformHandle.Move)
        {
            transform.OffsetX = _dragStartOffsetX + deltaX;
            transform.OffsetY = _dragStartOffsetY + deltaY;
        }
        else
        {
            ApplyResize(transform, contentWidth, contentHeight, _activeHandle,
                _dragStartBounds, deltaX, deltaY, _dragStartFlippedX, _dragStartFlippedY,
                modifiers.HasFlag(ToolModifiers.Shift));
        }

        NotifyChanged(ctx);
    }

    /// <summary>
    /// 掴んだハンドルの反対側を固定して拡大する。
    /// 反転はドラッグ開始時の向きを基準に、動く側が固定側を追い越したかで判定する。
    /// ここでは変形モデルの数値だけを更新し、ピクセルは触らない。
    /// </summary>
    private static void ApplyResize(
        Transform2D transform, int contentWidth, int contentHeight,
        TransformHandle handle, RectI start, int deltaX, int deltaY,
        bool startFlippedX, bool startFlippedY, bool lockAspect)
    {
        bool resizesHorizontal = handle is TransformHandle.TopLeft or TransformHandle.TopRight
            or TransformHandle.Right or TransformHandle.BottomRight or TransformHandle.BottomLeft
            or TransformHandle.Left;
        bool resizesVertical = handle is TransformHandle.TopLeft or TransformHandle.Top or TransformHandle.TopRight
            or TransformHandle.BottomRight or TransformHandle.Bottom or TransformHandle.BottomLeft;
        bool baseOnLeft = handle is TransformHandle.TopLeft or TransformHandle.Left or TransformHandle.BottomLeft;
        bool baseOnTop = handle is TransformHandle.TopLeft or TransformHandle.Top or TransformHandle.TopRight;

        // The side opposite the grabbed handle stays fixed. Note that Right and Bottom are
        // exclusive edges.
        int baseX = baseOnLeft ? start.Right : start.Left;
        int baseY = baseOnTop ? start.Bottom : start.Top;
        int outwardX = baseOnLeft ? -1 : 1;
        int outwardY = baseOnTop ? -1 : 1;

        // 動く側のハンドルの端（ドラッグ開始時の位置に pointer 移動量を足したもの）。
        int movingEdgeX = baseOnLeft ? start.Left + deltaX : start.Right + deltaX;
        int movingEdgeY = baseOnTop ? start.Top + deltaY : start.Bottom + deltaY;

        // This is the new signed width, not a change. For example, start Left 4 and width 6 give
        // Right 10. Dragging the Right handle +3 gives 9, and dragging it −8 gives −2, which flips
        // the content with OffsetX 2.
        double deltaWidth = outwardX * (movingEdgeX - baseX);
        double deltaHeight = outwardY * (movingEdgeY - baseY);

        // The aspect lock applies only to corner handles and keeps the larger relative size. For
        // example, 6x4 dragged to 9x4 gives a ratio of 1.5, which is 9x6. The signs are kept.
        if (resizesHorizontal && resizesVertical && lockAspect)
        {
            double ratio = Math.Max(Math.Abs(deltaWidth) / start.Width, Math.Abs(deltaHeight) / start.Height);
            deltaWidth = (deltaWidth < 0 ? -1 : 1) * ratio * start.Width;
            deltaHeight = (deltaHeight < 0 ? -1 : 1) * ratio * start.Height;
        }

        if (resizesHorizontal)
        {
            double movingEdgeXNew = baseX + outwardX * deltaWidth;
            transform.OffsetX = Math.Min(baseX, movingEdgeXNew);

            // 向きはドラッグ開始時の向きを基準に判定する。
            // 動く側のハンドルが固定側を追い越すと向きが切り替わる。
            bool flipped = startFlippedX ^ (deltaWidth < 0);
            // Scale is relative to the content's own size, not to the bounds at drag start.
            transform.ScaleX = (flipped ? -1.0 : 1.0) * Math.Abs(deltaWidth) / contentWidth;
        }

        if (resizesVertical)
        {
            double movingEdgeYNew = baseY + outwardY * deltaHeight;
            transform.OffsetY = Math.Min(baseY, movingEdgeYNew);

            bool flipped = startFlippedY ^ (deltaHeight < 0);
            transform.ScaleY = (flipped ? -1.0 : 1.0) * Math.Abs(deltaHeight) / contentHeight;
        }
    }

    private void NotifyChanged(ToolContext ctx)
    {
        if (ctx.Floating.IsFloating)
        {
            ctx.NotifyFloatingChanged();
            // The selection follows the floating outline on every change.
            ctx.SyncFloatingSelection();
            return;
        }

        if (_referenceTarget != null)
        {
            ctx.NotifyStructureChanged();
        }
    }

    private (Transform2D? Transform, int ContentWidth, int ContentHeight) ResolveActiveTarget(ToolContext ctx)
    {
        if (ctx.Floating.Current is { } floating)
        {
            return (floating.Transform, floating.Width, floating.Height);
        }
        if (_referenceTarget is { } reference)
        {
            return (reference.Transform, reference.Source.Width, reference.Source.Height);
        }

        return (null, 0, 0);
    }

    private void CommitReferenceTransform(ToolContext ctx)
    {
        if (_referenceTarget is not { } target || _referenceStart is not { } start)
        {
            return;
        }
        // The target is cleared before the equality check, so an unchanged transform still ends
        // the edit.
        _referenceTarget = null;
        _referenceStart = null;

        Transform2D after = target.Transform.Clone();
        if (start.OffsetX == after.OffsetX && start.OffsetY == after.OffsetY
            && start.ScaleX == after.ScaleX && start.ScaleY == after.ScaleY)
        {
            // 開始時と同じ変形なら履歴を残さない。
            return;
        }
        // Start and end values go into one undo entry.
        ctx.Undo.Execute(new ReferenceTransformCommand("下絵の変形", target.Id, start, after));
    }
}
