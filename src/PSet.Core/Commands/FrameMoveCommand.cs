/*
 * Moves one frame by removing it from the frame list and reinserting it at the target index, then
 * applies the same move to every layer node's per-frame data and every DotLayer's cels so they
 * stay aligned. Undo runs the same routine with the indices swapped.
 */
using System.Collections.Generic;
using PSet.Core.Editing;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that moves the frame at one position to another.
/// Every layer's per-frame data and every DotLayer's cels move together with the frame; Undo moves it back.
/// </summary>
public sealed class FrameMoveCommand : IEditCommand
{
    public string Label { get; }

    private readonly int _from;
    private readonly int _to;

    public FrameMoveCommand(string label, int from, int to)
    {
        _from = from;
        _to = to;
        Label = label;
    }

    public int? AffectedFrame => _to;

    public void Execute(EditContext ctx) => Move(ctx, _from, _to);

    /// <summary>
    /// Swapping reverses the move because toIndex is the frame's final position: moving 1 to 3
    /// leaves the frame at 3, and moving 3 to 1 brings it back.
    /// </summary>
    public void Undo(EditContext ctx) => Move(ctx, _to, _from);

    private static void Move(EditContext ctx, int fromIndex, int toIndex)
    {
        IList<AnimationFrame> frames = ctx.Project.Animation.Frames;
        AnimationFrame moved = frames[fromIndex];
        frames.RemoveAt(fromIndex);
        frames.Insert(toIndex, moved);

        foreach (LayerNode node in CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.MoveFrame(fromIndex, toIndex);
        }
        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dotLayer.Cels.MoveFrame(fromIndex, toIndex);
        }

        ctx.NotifyStructureChanged();
    }
}
