/*
 * Defines the contract every undoable edit implements: a label, an optional affected frame, and
 * paired Execute and Undo methods that act on an EditContext.
 */
namespace PSet.Core.Commands;

/// <summary>
/// A reversible change to the Model. Pixel cells, layer tree, palette and frames each have their own concrete
/// implementation.
/// </summary>
public interface IEditCommand
{
    /// <summary>Display name for the undo/redo menu entries.</summary>
    string Label { get; }

    /// <summary>
    /// The frame this edit primarily affects, if any. Null unless the command declares one.
    /// </summary>
    int? AffectedFrame => null;

    void Execute(EditContext ctx);

    void Undo(EditContext ctx);
}
