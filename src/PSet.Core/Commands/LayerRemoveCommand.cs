/*
 * Detaches a given node instance from a folder found by Guid, and on Undo inserts the same
 * instance back at a stored index.
 */
using System;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Detaches a node from a folder (undo puts it back at the same index).
/// </summary>
/// <remarks>
/// The removed <see cref="LayerNode"/> instance itself is kept, so Undo re-inserts the exact same instance rather than
/// reconstructing one.
/// </remarks>
public sealed class LayerRemoveCommand : IEditCommand
{
    public string Label { get; }
    private readonly Guid _parentFolderId;
    private readonly int _index;
    private readonly LayerNode _node;

    public LayerRemoveCommand(string label, Guid parentFolderId, int index, LayerNode node)
    {
        _parentFolderId = parentFolderId;
        _index = index;
        _node = node;
        Label = label;
    }

    public void Execute(EditContext ctx)
    {
        // Removes by instance, so _index plays no part here; Undo puts the node back in its old
        // place only if the caller passed the index it held before removal.
        LayerCommandSupport.ResolveFolder(ctx, _parentFolderId).Children.Remove(_node);
        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        LayerFolder folder = LayerCommandSupport.ResolveFolder(ctx, _parentFolderId);
        folder.Children.Insert(_index, _node);
        ctx.NotifyStructureChanged();
    }
}
