namespace PSet.Core.Commands;

/// <summary>
/// One undoable project edit (DOC-02 9.7). Concrete commands capture before/after snapshots
/// and apply through <see cref="EditContext"/> only; they never touch UI objects.
/// </summary>
public interface IEditCommand
{
    /// <summary>Human-readable label for the undo/redo menu (DOC-02 19.5 M3).</summary>
    string Label { get; }

    /// <summary>Affected frame index, for undo → frame switch (DOC-02 9.7.4); null = frame-independent.</summary>
    int? AffectedFrame => null;

    void Execute(EditContext ctx);

    void Undo(EditContext ctx);
}
