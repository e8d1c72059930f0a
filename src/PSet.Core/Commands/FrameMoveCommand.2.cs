/*
 * Relocates one frame by removing it and reinserting it, applying the same from/to move to the
 * frame list, to each node's per-frame flags and to each dot layer's cels so their indices stay
 * aligned. Undo calls the same routine with the two indices swapped.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>Moves a frame from one index to another, shifting every aligned collection (DOC-02 9.4 T30).</summary>
public sealed class FrameMoveCommand : IEditCommand
{
    private readonly int _fromIndex;
    private readonly int _toIndex;

    public FrameMoveCommand(string label, int from, int to)
    {
        _fromIndex = from;
        _toIndex = to;
        Label = label;
    }

    public string Label { get; }

    /// <summary>
    /// The destination index is reported for both Execute and Undo.
    /// </summary>
    public int? AffectedFrame => _toIndex;

    public void Execute(EditContext ctx) => Move(ctx, _fromIndex, _toIndex);

    public void Undo(EditContext ctx) => Move(ctx, _toIndex, _fromIndex);

    private static void Move(EditContext ctx, int fromIndex, int toIndex)
    {
        IList<AnimationFrame> frames = ctx.Project.Animation.Frames;
        AnimationFrame frame = frames[fromIndex];
        // Remove-then-insert makes toIndex a position in the shortened list: moving 0 to 2 in
        // A,B,C,D gives B,C,A,D, and moving 2 back to 0 restores A,B,C,D.
        frames.RemoveAt(fromIndex);
        frames.Insert(toIndex, frame);

        foreach (LayerNode node in Editing.CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.MoveFrame(fromIndex, toIndex);
        }

        foreach (DotLayer dot in Editing.CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dot.Cels.MoveFrame(fromIndex, toIndex);
        }

        ctx.NotifyStructureChanged();
    }
}
