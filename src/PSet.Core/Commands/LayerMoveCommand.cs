/*
 * Moves a layer node between two positions, each given as a parent folder Guid and an index.
 * Execute goes from old to new and Undo from new to old through one shared routine. Both folders
 * are resolved fresh on each call, so the command holds no live model references.
 */
using System;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Moves a node from one spot to another (<paramref name="oldParentId"/>/<paramref name="oldIndex"/> to
/// <paramref name="newParentId"/>/<paramref name="newIndex"/>) -- either within one folder (reorder) or across folders.
/// </summary>
/// <remarks>
/// A move is one Undo step. Locations are captured at construction as Guid + index (not as live
/// <see cref="LayerNode"/>/<see cref="LayerFolder"/> references) and re-resolved off <see cref="EditContext"/> on every
/// Execute/Undo.
/// </remarks>
public sealed class LayerMoveCommand : IEditCommand
{
    public string Label { get; }
    private readonly Guid _oldParentId;
    private readonly int _oldIndex;
    private readonly Guid _newParentId;
    private readonly int _newIndex;

    public LayerMoveCommand(string label, Guid oldParentId, int oldIndex, Guid newParentId, int newIndex)
    {
        _oldParentId = oldParentId;
        _oldIndex = oldIndex;
        _newParentId = newParentId;
        _newIndex = newIndex;
        Label = label;
    }

    public void Execute(EditContext ctx) => Move(ctx, _oldParentId, _oldIndex, _newParentId, _newIndex);

    public void Undo(EditContext ctx) => Move(ctx, _newParentId, _newIndex, _oldParentId, _oldIndex);

    private static void Move(EditContext ctx, Guid fromParentId, int fromIndex, Guid toParentId, int toIndex)
    {
        LayerFolder from = LayerCommandSupport.ResolveFolder(ctx, fromParentId);
        LayerFolder to = LayerCommandSupport.ResolveFolder(ctx, toParentId);

        // Folders are compared as instances after lookup; equal Guids resolve to the same folder,
        // so a reorder inside one folder takes this branch and uses the collection's own Move.
        if (ReferenceEquals(from, to))
        {
            from.Children.Move(fromIndex, toIndex);
        }
        else
        {
            // Across folders the node is taken by index, so fromIndex must still point at it when
            // the call runs; toIndex counts positions in the destination folder.
            LayerNode node = from.Children[fromIndex];
            from.Children.RemoveAt(fromIndex);
            to.Children.Insert(toIndex, node);
        }

        ctx.NotifyStructureChanged();
    }
}
