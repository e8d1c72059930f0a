/*
 * Sets one frame's DurationMs to the after value on Execute and to the before value on Undo, where
 * null leaves that frame on the global FPS.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>Changes one frame's individual duration (DOC-02 18.2's contextual menu); <c>null</c> clears the override back to the global FPS.</summary>
public sealed class FrameDurationCommand : IEditCommand
{
    private readonly int _frameIndex;
    private readonly int? _before;
    private readonly int? _after;

    public FrameDurationCommand(string label, int frameIndex, int? before, int? after)
    {
        _frameIndex = frameIndex;
        _before = before;
        _after = after;
        Label = label;
    }

    public string Label { get; }

    public int? AffectedFrame => _frameIndex;

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private void Apply(EditContext ctx, int? durationMs)
    {
        // The frame is looked up by index, so it must still be at that position whenever the
        // command is applied.
        ctx.Project.Animation.Frames[_frameIndex].DurationMs = durationMs;
        ctx.NotifyStructureChanged();
    }
}
