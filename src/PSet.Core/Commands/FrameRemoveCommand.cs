/*
 * Removes one frame from the frame list, every layer node and every DotLayer's cels at the same
 * index. Because removal discards data, the constructor records the frame object, a copy of each
 * DotLayer's cel at that frame and each node's applied flag, keyed by Guid. Undo reinserts empty
 * slots at the index, then resolves each Guid in the current tree and writes the saved cel and
 * flag back. The snapshots come from the project given to the constructor, so it must match the
 * state Execute later runs on.
 */
using PSet.Core.Editing;
using PSet.Core.Model;
using System;
using System.Collections.Generic;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that removes the frame at one position from the animation.
/// The constructor snapshots the removed frame's cel of every DotLayer and every layer's applied bit, so Undo restores the
/// exact pre-remove cels and applied bits. Removing the last remaining frame is rejected at construction.
/// </summary>
public sealed class FrameRemoveCommand : IEditCommand
{
    public string Label { get; }

    private readonly int _at;
    private readonly int _affectedFrame;
    private readonly AnimationFrame _removedFrame;
    private readonly List<(Guid LayerId, PixelBuffer Cel)> _celSnapshots;
    private readonly List<(Guid NodeId, bool Applied)> _appliedSnapshots;

    public int? AffectedFrame => _affectedFrame;

    public FrameRemoveCommand(string label, Project project, int at)
    {
        if (project.Animation.FrameCount <= 1)
        {
            throw new InvalidOperationException("Cannot remove the last remaining frame (DOC-02 9.4 T30).");
        }

        Label = label;
        _at = at;
        _removedFrame = project.Animation.Frames[at];
        // After removal there are FrameCount-1 frames, so the last valid index is FrameCount-2:
        // removing index 4 of 5 frames reports 3, while removing index 1 reports 1.
        _affectedFrame = Math.Min(at, project.Animation.FrameCount - 2);

        _celSnapshots = new List<(Guid LayerId, PixelBuffer Cel)>();
        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(project.RootFolder))
        {
            // A DotLayer with no cel at this frame gets no snapshot and keeps the empty slot that
            // InsertFrame creates on Undo.
            if (dotLayer.Cels.TryGet(at, out PixelBuffer? cel))
            {
                // A copy, so edits to the live cel before Execute cannot change what Undo
                // restores.
                _celSnapshots.Add((dotLayer.Id, ClonePixelBuffer(cel!)));
            }
        }

        _appliedSnapshots = new List<(Guid NodeId, bool Applied)>();
        foreach (LayerNode node in CanvasResizer.EnumerateAllNodes(project.RootFolder))
        {
            _appliedSnapshots.Add((node.Id, node.IsAppliedAt(at)));
        }
    }

    public void Execute(EditContext ctx)
    {
        ctx.Project.Animation.Frames.RemoveAt(_at);
        foreach (LayerNode node in CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.RemoveFrame(_at);
        }
        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dotLayer.Cels.RemoveFrame(_at);
        }

        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        ctx.Project.Animation.Frames.Insert(_at, _removedFrame);
        foreach (LayerNode node in CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.InsertFrame(_at);
        }
        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dotLayer.Cels.InsertFrame(_at);
        }

        // Replace overwrites the slot InsertFrame just created with the snapshotted cel.
        foreach ((Guid layerId, PixelBuffer cel) in _celSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, layerId) is DotLayer dotLayer)
            {
                // Cloned again on each Undo so the restored cel never shares buffers with the
                // snapshot, which must stay intact for later redo and undo cycles.
                dotLayer.Cels.Replace(_at, ClonePixelBuffer(cel));
            }
        }
        foreach ((Guid nodeId, bool applied) in _appliedSnapshots)
        {
            // Throws if a snapshotted node is no longer in the tree.
            LayerNode node = LayerCommandSupport.ResolveNode(ctx, nodeId);
            node.SetAppliedAt(_at, applied);
        }

        ctx.NotifyStructureChanged();
    }

    /// <summary>
    /// Copies Data into a buffer of the same size, and copies Work through EnsureWork only when the
    /// source has one.
    /// </summary>
    private static PixelBuffer ClonePixelBuffer(PixelBuffer source)
    {
        PixelBuffer copy = new(source.Width, source.Height, 255);
        Array.Copy(source.Data, copy.Data, source.Data.Length);
        byte[]? work = source.Work;
        if (work is not null)
        {
            Array.Copy(work, copy.EnsureWork(), work.Length);
        }

        return copy;
    }
}
