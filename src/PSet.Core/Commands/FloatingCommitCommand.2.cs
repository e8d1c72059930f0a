using PSet.Core.Selection;

namespace PSet.Core.Commands;

/// <summary>
/// Commits a floating transform: wraps the pixel-write command and additionally applies the
/// selection mask as one undo unit (DOC-02 8.7.2). Undo restores the pre-transform pixels and
/// the original selection.
/// </summary>
public sealed class FloatingCommitCommand : IEditCommand
{
    private readonly IEditCommand _inner;
    private readonly ISelectionMask? _maskBefore;
    private readonly ISelectionMask? _maskAfter;

    public FloatingCommitCommand(IEditCommand inner, ISelectionMask? before, ISelectionMask? after)
    {
        _inner = inner;
        _maskBefore = before;
        _maskAfter = after;
    }

    public string Label => _inner.Label;

    public int? AffectedFrame => _inner.AffectedFrame;

    public void Execute(EditContext ctx)
    {
        // The pixels change before the selection, and undo follows the same order. Either mask may
        // be null and is assigned as given.
        _inner.Execute(ctx);
        ctx.Project.Selection = _maskAfter;
        ctx.NotifySelectionChanged();
    }

    public void Undo(EditContext ctx)
    {
        _inner.Undo(ctx);
        ctx.Project.Selection = _maskBefore;
        ctx.NotifySelectionChanged();
    }
}
