/*
 * Wraps an inner pixel command with a selection swap: Execute runs the inner command and then sets
 * the after mask, while Undo undoes the inner command and then restores the before mask, notifying
 * selection listeners both times.
 */
using PSet.Core.Selection;

namespace PSet.Core.Commands;

/// <summary>
/// Commits a floating move: the inner pixel command followed by replacing the selection with the
/// moved mask, as one Undo unit. It composes an already-captured child rather than
/// deriving a new snapshot, so undo/redo never recomputes from intervening edits.
/// </summary>
public sealed class FloatingCommitCommand : IEditCommand
{
    private readonly IEditCommand _inner;
    private readonly ISelectionMask _selectionBefore;
    private readonly ISelectionMask _selectionAfter;

    public FloatingCommitCommand(IEditCommand inner, ISelectionMask before, ISelectionMask after)
    {
        _inner = inner;
        _selectionBefore = before;
        _selectionAfter = after;
    }

    /// <summary>
    /// Label and AffectedFrame come from the inner command, so CelWriteExecutor treats this wrapper
    /// like the write it contains.
    /// </summary>
    public string Label => _inner.Label;

    public int? AffectedFrame => _inner.AffectedFrame;

    public void Execute(EditContext ctx)
    {
        _inner.Execute(ctx);
        ctx.Project.Selection = _selectionAfter;
        ctx.NotifySelectionChanged();
    }

    public void Undo(EditContext ctx)
    {
        _inner.Undo(ctx);
        ctx.Project.Selection = _selectionBefore;
        ctx.NotifySelectionChanged();
    }
}
