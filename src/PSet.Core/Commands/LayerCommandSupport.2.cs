/*
 * Looks nodes up by id under the project root for the commands, throwing InvalidOperationException
 * when the id is missing or, for folders, names a node of another type.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

internal static class LayerCommandSupport
{
    public static LayerFolder ResolveFolder(EditContext ctx, Guid folderId)
    {
        LayerNode node = ctx.Project.RootFolder.FindById(folderId)
            ?? throw new InvalidOperationException($"Folder {folderId} not found.");
        return node as LayerFolder ?? throw new InvalidOperationException($"Node {folderId} is not a LayerFolder.");
    }

    /// <summary>
    /// Never returns null, so callers' type tests only filter by node kind.
    /// </summary>
    public static LayerNode ResolveNode(EditContext ctx, Guid nodeId)
        => ctx.Project.RootFolder.FindById(nodeId) ?? throw new InvalidOperationException($"Node {nodeId} not found.");
}
