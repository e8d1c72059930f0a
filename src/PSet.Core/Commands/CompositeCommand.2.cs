/*
 * Treats an ordered list of child commands as one edit under a single label, so one undo step
 * covers all of them.
 */
namespace PSet.Core.Commands;

/// <summary>Executes children in order and undoes them in reverse order (DOC-02 9.7.2).</summary>
public sealed class CompositeCommand : IEditCommand
{
    /// <summary>
    /// The list is stored as given, not copied, so the caller must not change it after
    /// construction.
    /// </summary>
    private readonly IReadOnlyList<IEditCommand> _children;

    public CompositeCommand(string label, IReadOnlyList<IEditCommand> children)
    {
        _children = children;
        Label = label;
    }

    public string Label { get; }

    /// <summary>
    /// Returns the first child that reports a frame; later children's frames are ignored, and null
    /// means no child reports one.
    /// </summary>
    public int? AffectedFrame
    {
        get
        {
            foreach (IEditCommand child in _children)
            {
                if (child.AffectedFrame is int frame)
                {
                    return frame;
                }
            }

            return null;
        }
    }

    public void Execute(EditContext ctx)
    {
        foreach (IEditCommand child in _children)
        {
            child.Execute(ctx);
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
