/*
 * Groups commands into one undoable step: Execute runs the children first to last and Undo runs
 * them last to first, so each child's undo sees the state its execute left.
 */
namespace PSet.Core.Commands;

/// <summary>
/// Executes children in order and undoes them in reverse order. Children must target distinct
/// layers/frames so their effects do not overlap. <see cref="CelWriteExecutor"/> wraps a cel write
/// with the frame pre-apply it needs.
/// </summary>
public sealed class CompositeCommand : IEditCommand
{
    private readonly IReadOnlyList<IEditCommand> _children;

    public CompositeCommand(string label, IReadOnlyList<IEditCommand> children)
    {
        _children = children;
        Label = label;
    }

    public string Label { get; }

    public int? AffectedFrame
    {
        get
        {
            // Returns the first non-null frame among the children; for children reporting null, 3
            // and 5 the result is 3, and it is null when none reports a frame.
            foreach (IEditCommand child in _children)
            {
                if (child.AffectedFrame is { } frame)
                {
                    return frame;
                }
            }

            return null;
        }
    }

    public void Execute(EditContext ctx)
    {
        for (int i = 0; i < _children.Count; i++)
        {
            _children[i].Execute(ctx);
        }
    }

    public void Undo(EditContext ctx)
    {
        for (int i = _children.Count - 1; i >= 0; i--)
        {
            _children[i].Undo(ctx);
        }
    }
}
