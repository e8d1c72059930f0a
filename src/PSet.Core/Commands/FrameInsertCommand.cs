/*
 * Inserts a new frame at an index in the frame list, then opens a matching slot at that index in
 * every layer node and in every DotLayer's cels, so all per-frame data stays aligned. In
 * duplicate-from mode each new slot is filled from the source frame's slot after the shift. Undo
 * removes that index from all three places again, and both paths raise a structure-change
 * notification.
 */
using PSet.Core.Editing;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that inserts one frame into the animation, shifting the frames already at `at` and later.
/// Every layer gets a new per-frame slot, and every DotLayer gets a new cel slot. In duplicate-from mode the new frame
/// takes the source frame's cels and each layer's applied flag. Undo removes the inserted frame again.
/// </summary>
public sealed class FrameInsertCommand : IEditCommand
{
    /// <summary>The display name used for the undo/redo menus.</summary>
    public string Label { get; }

    private readonly int _at;
    private readonly FrameInsertMode _mode;
    private readonly int _sourceFrame;
    /// <summary>
    /// Created once in the constructor, so every redo reinserts the same AnimationFrame instance
    /// that the previous Undo removed.
    /// </summary>
    private readonly AnimationFrame _insertedFrame;

    /// <summary>The position of the inserted frame.</summary>
    public int? AffectedFrame => _at;

    public FrameInsertCommand(string label, int at, FrameInsertMode mode, int sourceFrame = 0)
    {
        _at = at;
        _mode = mode;
        _sourceFrame = sourceFrame;
        _insertedFrame = new AnimationFrame();
        Label = label;
    }

    public void Execute(EditContext ctx)
    {
        // The source frame's index once the insert has shifted the frames at and after `_at`.
        int? sourceForApplied = _mode == FrameInsertMode.DuplicateFrom && _sourceFrame >= _at ? _sourceFrame + 1 : _sourceFrame;

        // The frame list changes first, and node and cel slots are inserted before the source is
        // read, so reads use post-insert indices: at=2 with source=3 reads index 4, while source=1
        // stays 1.
        ctx.Project.Animation.Frames.Insert(_at, _insertedFrame);
        foreach (LayerNode node in CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.InsertFrame(_at);
            if (_mode == FrameInsertMode.DuplicateFrom)
            {
                // Read after InsertFrame, so the unshifted source index would point at the wrong
                // frame here.
                node.SetAppliedAt(_at, node.IsAppliedAt(sourceForApplied!.Value));
            }
        }
        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dotLayer.Cels.InsertFrame(_at);
            if (_mode == FrameInsertMode.DuplicateFrom)
            {
                dotLayer.Cels.CopyFrame(sourceForApplied!.Value, _at);
            }
        }

        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        // Relies on the model being in the post-Execute state, where index _at holds the inserted
        // frame in every list.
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
}
