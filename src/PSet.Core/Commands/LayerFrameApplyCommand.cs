/*
 * Sets one node's applied flag at one frame to a caller-supplied value, and back to a
 * caller-supplied previous value on Undo.
 */
using PSet.Core.Model;
using System;

namespace PSet.Core.Commands;

/// <summary>
/// Toggles one layer's per-frame <c>applied</c> flag at <paramref name="frameIndex"/>.
/// </summary>
public sealed class LayerFrameApplyCommand : IEditCommand
{
    private readonly Guid _layerId;
    private readonly int _frameIndex;
    /// <summary>
    /// Taken from the caller, not read from the model, so Undo writes _before whatever the flag
    /// held when Execute ran.
    /// </summary>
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

    /// <summary>
    /// Resolving by Guid each time keeps the command working after the node has moved in the tree.
    /// </summary>
    private void Apply(EditContext ctx, bool applied)
    {
        LayerNode node = LayerCommandSupport.ResolveNode(ctx, _layerId);
        node.SetAppliedAt(_frameIndex, applied);
        ctx.NotifyStructureChanged();
    }
}
