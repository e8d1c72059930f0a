/*
 * Puts a prebuilt node into a folder found by id and takes it out again on undo, holding the same
 * node instance throughout so redo reinserts that object with its contents intact.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>Inserts a node into a folder at an index (DOC-02 9.3.3). Undo removes it.</summary>
public sealed class LayerAddCommand : IEditCommand
{
    private readonly Guid _parentFolderId;
    private readonly int _index;
    private readonly LayerNode _node;

    public LayerAddCommand(string label, Guid parentFolderId, int index, LayerNode node)
    {
        _parentFolderId = parentFolderId;
        _index = index;
        _node = node;
        Label = label;
    }

    public string Label { get; }

    public void Execute(EditContext ctx)
    {
        LayerCommandSupport.ResolveFolder(ctx, _parentFolderId).Children.Insert(_index, _node);
        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        // Removal looks for the node itself rather than using _index, so it still finds the node
        // if siblings have shifted its position.
        LayerCommandSupport.ResolveFolder(ctx, _parentFolderId).Children.Remove(_node);
        ctx.NotifyStructureChanged();
    }
}
