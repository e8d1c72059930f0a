/*
 * Inserts a prepared layer node at a child index of a folder found by Guid, optionally clearing
 * its applied flag on leading frames first; Undo detaches the same instance again.
 */
using System;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that attaches a prepared node to a folder at (<paramref name="parentFolderId"/>, <paramref name="index"/>).
/// "Add layer" and "Add folder" both use this command with the respective node.
/// </summary>
/// <remarks>
/// <paramref name="disableFramesBefore"/> sets the added node's <c>applied</c> flag to false for that many leading frames
/// at Execute time. Defaults to 0 (no frames disabled).
/// </remarks>
public sealed class LayerAddCommand : IEditCommand
{
    public string Label { get; }

    private readonly Guid _parentFolderId;
    private readonly int _index;
    private readonly LayerNode _node;
    private readonly int _disableFramesBefore;

    public LayerAddCommand(string label, Guid parentFolderId, int index, LayerNode node, int disableFramesBefore = 0)
    {
        _parentFolderId = parentFolderId;
        _index = index;
        _node = node;
        _disableFramesBefore = disableFramesBefore;
        Label = label;
    }

    public void Execute(EditContext ctx)
    {
        // Runs on every Execute, including redo: a value of 3 clears frames 0, 1 and 2, and 0 or
        // less skips the loop.
        for (int i = 0; i < _disableFramesBefore; i++)
        {
            _node.SetAppliedAt(i, false);
        }
        // The folder is looked up on each call, so this throws if the parent Guid no longer names
        // a LayerFolder.
        LayerCommandSupport.ResolveFolder(ctx, _parentFolderId).Children.Insert(_index, _node);
        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        LayerFolder folder = LayerCommandSupport.ResolveFolder(ctx, _parentFolderId);
        // Removes by instance rather than by _index, so the node is found even if its position has
        // shifted.
        folder.Children.Remove(_node);
        ctx.NotifyStructureChanged();
    }
}
