using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Executes a cel-writing command: on an applied frame it goes through the normal
/// <see cref="UndoStack"/>; on a frame where the layer is not applied, the layer is first
/// applied to that frame.
/// </summary>
/// <remarks>
/// The promotion and the write are recorded together as one <see cref="CompositeCommand"/>,
/// so a single undo reverts both.
/// </remarks>
public static class CelWriteExecutor
{
    /// <summary>Executes <paramref name="command"/> on <paramref name="layer"/>'s current frame.</summary>
    public static void Execute(UndoStack undo, LayerNode layer, IEditCommand command)
    {
        // A null command is ignored; nothing is executed or recorded.
        if (command is null)
        {
            return;
        }

        if (command.AffectedFrame is not int frameIndex)
        {
            throw new InvalidOperationException("Cel-writing commands must set AffectedFrame (改善計画_20260816 T31).");
        }

        // Already applied: a plain recorded execute, with no promotion step.
        if (layer.IsAppliedAt(frameIndex))
        {
            undo.Execute(command);
            return;
        }

        var promotion = new LayerFrameApplyCommand(layer.Id, frameIndex, before: false, after: true);
        // The frame is promoted before the write so the command lands on an applied frame. Neither
        // step is recorded separately, so only the composite below enters history.
        undo.ExecuteWithoutRecording(promotion);
        undo.ExecuteWithoutRecording(command);
        // Undoing the composite reverts the write first and the promotion second.
        undo.Push(new CompositeCommand(command.Label, [promotion, command]));
    }
}
