/*
 * Runs a cel-writing command through the undo stack. When the target layer is not applied at the
 * written frame, it first executes a LayerFrameApplyCommand and then records both commands under
 * one CompositeCommand.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Executes a cel-writing command so that its first stroke pre-applies its own frame's application.
/// The pre-apply rides an internal companion frame command on
/// the same undo entry, so undoing that first stroke removes the content and restores the frame's
/// pre-edit applied state together.
/// </summary>
public static class CelWriteExecutor
{
    /// <summary>Executes <paramref name="command"/> (a no-op for a null command) with the frame pre-apply rule. A null <see cref="IEditCommand.AffectedFrame"/> means the command produced no cel write, an internal invariant violation.</summary>
    public static void Execute(UndoStack undo, LayerNode layer, IEditCommand? command)
    {
        if (command is null)
        {
            return;
        }

        int frame = command.AffectedFrame
            ?? throw new InvalidOperationException("Cel-writing commands must set AffectedFrame (改善計画_20260816 T31).");

        if (layer.IsAppliedAt(frame))
        {
            undo.Execute(command);
            return;
        }

        // Both commands run without recording and the composite is pushed afterwards, so one undo
        // entry holds them, and undoing it reverses the cel write before the frame command.
        LayerFrameApplyCommand apply = new(layer.Id, frame, before: false, after: true);
        undo.ExecuteWithoutRecording(apply);
        undo.ExecuteWithoutRecording(command);
        undo.Push(new CompositeCommand(command.Label, [apply, command]));
    }
}
