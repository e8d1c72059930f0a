using PSet.Core.Editing;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Inserts a frame at the given index, extending every Cel container and every node's
/// application flags so indexes stay aligned (DOC-02 9.4 T30). Inserted cels start
/// transparent; under <see cref="FrameInsertMode.DuplicateFrom"/> each layer also copies its
/// cel pixels and flag from the source frame.
/// </summary>
public sealed class FrameInsertCommand : IEditCommand
{
    private readonly int _at;
    private readonly FrameInsertMode _mode;
    private readonly int _sourceFrame;
    private readonly AnimationFrame _insertedFrame;

    public FrameInsertCommand(string label, int at, FrameInsertMode mode, int sourceFrame = 0)
    {
        _at = at;
        _mode = mode;
        _sourceFrame = sourceFrame;
        // The same AnimationFrame instance is reinserted on every redo, keeping frame identity
        // stable across undo/redo.
        _insertedFrame = new AnimationFrame();
        Label = label;
    }

    public string Label { get; }

    public int? AffectedFrame => _at;

    public void Execute(EditContext ctx)
    {
        // Example: inserting at 2 with source 3 moves the source to 4, so the copy reads from 4.
        ctx.Project.Animation.Frames.Insert(_at, _insertedFrame);

        // After the insert, source positions >= _at shift by one.
        int sourceAfter = _mode == FrameInsertMode.DuplicateFrom && _sourceFrame >= _at
            ? _sourceFrame + 1
            : _sourceFrame;

        // Frame flags are inserted before cel containers; both must grow at _at to keep per-frame
        // indexes aligned.
        foreach (LayerNode node in Editing.CanvasResizer.EnumerateAllNodes(ctx.Project.RootFolder))
        {
            node.InsertFrame(_at);
            if (_mode == FrameInsertMode.DuplicateFrom)
            {
                node.SetAppliedAt(_at, node.IsAppliedAt(sourceAfter));
            }
        }

        foreach (DotLayer dot in Editing.CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dot.Cels.InsertFrame(_at);
            if (_mode == FrameInsertMode.DuplicateFrom)
            {
                dot.Cels.CopyFrame(sourceAfter, _at);
            }
        }

        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        // Undo needs no snapshot: the inserted frame, its flags and its cel all sit at _at and are
        // simply removed.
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
}
