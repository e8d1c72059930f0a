/*
 * Undoable change to a reference layer's placement. The constructor clones both Transform2D
 * values, so tools that keep editing their transform in place cannot alter the history, and each
 * direction copies offset and scale onto the layer's existing transform object.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>下絵レイヤーの配置（移動・変形）の変更。開始時と確定時の Transform2D の値を持つ。</summary>
public sealed class ReferenceTransformCommand : IEditCommand
{
    private readonly Guid _layerId;
    private readonly Transform2D _before;
    private readonly Transform2D _after;

    public ReferenceTransformCommand(string label, Guid layerId, Transform2D before, Transform2D after)
    {
        Label = label;
        _layerId = layerId;
        _before = before.Clone();
        _after = after.Clone();
    }

    public string Label { get; }

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private void Apply(EditContext ctx, Transform2D value)
    {
        var layer = (ReferenceLayer)LayerCommandSupport.ResolveNode(ctx, _layerId);
        layer.Transform.OffsetX = value.OffsetX;
        layer.Transform.OffsetY = value.OffsetY;
        layer.Transform.ScaleX = value.ScaleX;
        layer.Transform.ScaleY = value.ScaleY;
        // The whole canvas is reported as changed, since a moved or scaled reference can cover any
        // dot.
        ctx.NotifyPixelsChanged(_layerId, new RectI(0, 0, ctx.Project.Canvas.Width, ctx.Project.Canvas.Height));
    }
}
