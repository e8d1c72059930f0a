/*
 * Looks up nodes by Guid in the project's current layer tree, turning a missing node or a
 * non-folder into an InvalidOperationException instead of a null.
 */
using System;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Internal plumbing for the layer commands -- resolving a Guid back to its <see cref="LayerNode"/>/<see cref="LayerFolder"/>
/// off the command's <see cref="EditContext"/>, so no command needs to hold a raw model reference to a location across Execute/Undo.
/// </summary>
internal static class LayerCommandSupport
{
    /// <summary>
    /// The first throw fires when no node has the Guid; the second fires when the node exists but
    /// is not a LayerFolder.
    /// </summary>
    public static LayerFolder ResolveFolder(EditContext ctx, Guid folderId) =>
        (ctx.Project.RootFolder.FindById(folderId) ?? throw new InvalidOperationException($"Folder {folderId} not found."))
            as LayerFolder ?? throw new InvalidOperationException($"Node {folderId} is not a LayerFolder.");

    public static LayerNode ResolveNode(EditContext ctx, Guid nodeId) =>
        ctx.Project.RootFolder.FindById(nodeId) ?? throw new InvalidOperationException($"Node {nodeId} not found.");
}
