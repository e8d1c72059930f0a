/*
 * Sets one node's application flag for one frame to a captured value, writing the after value on
 * Execute and the before value on Undo, and reports that frame for switching after undo.
 */
namespace PSet.Core.Commands;

/// <summary>Toggles one layer's per-frame application flag (DOC-02 6.1.3 フレーム適用 / 9.6.1 minimal rule).</summary>
public sealed class LayerFrameApplyCommand : IEditCommand
{
    private readonly Guid _layerId;
    private readonly int _frameIndex;
    private readonly bool _before;
    private readonly bool _after;

    public LayerFrameApplyCommand(Guid layerId, int frameIndex, bool before, bool after)
    {
        _layerId = layerId;
        _frameIndex = frameIndex;
        _before = before;
        _after = after;
    }

    public string Label => "フレーム適用切替";

    public int? AffectedFrame => _frameIndex;

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private void Apply(EditContext ctx, bool applied)
    {
        // The node is resolved by id on each apply, so the command holds no node reference and
        // throws if the id no longer resolves.
        LayerNode node = LayerCommandSupport.ResolveNode(ctx, _layerId);
        node.SetAppliedAt(_frameIndex, applied);
        ctx.NotifyStructureChanged();
    }
}
