/*
 * Deletes one animation frame and everything stored for it at that index, capturing at
 * construction a copy of each dot layer's cel there and each node's application flag there.
 * Execute removes the index from the frame list, from every node and from every dot layer's cels.
 * Undo reinserts the same frame object, inserts a slot at the index in each collection, then
 * writes back the copied cels and flags. The snapshots come from the project passed to the
 * constructor, so the command must run against that same project state.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Removes a frame, snapshotting every layer's cel and application flag at the frame so undo
/// can restore them (DOC-02 9.4 T30). Refuses to remove the last remaining frame: a project
/// always has at least one frame (DOC-02 6.1.2).
/// </summary>
public sealed class FrameRemoveCommand : IEditCommand
{
    private readonly int _at;
    private readonly int _affectedFrame;
    private readonly AnimationFrame _removedFrame;
    private readonly List<(Guid LayerId, PixelBuffer Snapshot)> _celSnapshots;
    private readonly List<(Guid NodeId, bool Applied)> _appliedSnapshots;

    public FrameRemoveCommand(string label, Project project, int at)
    {
        // Checked at construction only, so with a single frame the command cannot be built at all.
        if (project.Animation.FrameCount <= 1)
        {
            throw new InvalidOperationException("Cannot remove the last remaining frame (DOC-02 9.4 T30).");
        }

        Label = label;
        _at = at;
        // The same AnimationFrame instance is reinserted on undo, so its own settings, such as a
        // duration override, come back with it.
        _removedFrame = project.Animation.Frames[at];
        // Frame to show afterwards: the same index when a later frame slides into it, otherwise
        // the new last frame; removing index 4 of 5 frames gives min(4, 3) = 3, removing index 1
        // gives 1.
        _affectedFrame = Math.Min(at, project.Animation.FrameCount - 2);

        _celSnapshots = new List<(Guid, PixelBuffer)>();
        foreach (DotLayer dot in Editing.CanvasResizer.EnumerateDotLayers(project.RootFolder))
        {
            // Only existing cels are copied; a layer with no cel here gets nothing back on undo
            // beyond the slot InsertFrame creates.
            if (dot.Cels.TryGet(at, out PixelBuffer? buffer) && buffer is not null)
            {
                _celSnapshots.Add((dot.Id, ClonePixelBuffer(buffer)));
            }
        }

        _appliedSnapshots = new List<(Guid, bool)>();
        foreach (LayerNode node in Editing.CanvasResizer.EnumerateAllNodes(project.RootFolder))
        {
            // Flags are recorded for every node the enumeration yields, not only dot layers.
            _appliedSnapshots.Add((node.Id, node.IsAppliedAt(at)));
        }
    }

    public string Label { get; }

    public int? AffectedFrame => _affectedFrame;

    public void Execute(EditContext ctx)
    {
        ctx.Project.Animation.Frames.RemoveAt(_at);
        foreach (LayerNode node in Editing.CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.RemoveFrame(_at);
        }

        foreach (DotLayer dot in Editing.CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dot.Cels.RemoveFrame(_at);
        }

        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        ctx.Project.Animation.Frames.Insert(_at, _removedFrame);
        foreach (LayerNode node in Editing.CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.InsertFrame(_at);
        }

        foreach (DotLayer dot in Editing.CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dot.Cels.InsertFrame(_at);
        }

        foreach ((Guid layerId, PixelBuffer snapshot) in _celSnapshots)
        {
            // ResolveNode throws if a recorded layer has since been deleted; the type test only
            // skips nodes that are no longer dot layers.
            if (LayerCommandSupport.ResolveNode(ctx, layerId) is DotLayer dot)
            {
                // A fresh clone is placed each time so the snapshot stays unchanged across
                // repeated undo and redo.
                dot.Cels.Replace(_at, ClonePixelBuffer(snapshot));
            }
        }

        foreach ((Guid nodeId, bool applied) in _appliedSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, nodeId) is LayerNode node)
            {
                node.SetAppliedAt(_at, applied);
            }
        }

        ctx.NotifyStructureChanged();
    }

    private static PixelBuffer ClonePixelBuffer(PixelBuffer source)
    {
        var clone = new PixelBuffer(source.Width, source.Height, 255);
        Array.Copy(source.Data, clone.Data, source.Data.Length);
        return clone;
    }
}
