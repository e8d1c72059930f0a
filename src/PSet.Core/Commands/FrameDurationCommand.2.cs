namespace PSet.Core.Commands;

/// <summary>
/// Sets one frame's duration override (null = inherit the animation default). Undo re-applies
/// the before value.
/// </summary>
public sealed class FrameDurationCommand : IEditCommand
{
    private readonly int _at;
    private readonly int? _before;
    private readonly int? _after;

    public FrameDurationCommand(string label, int at, int? before, int? after)
    {
        _at = at;
        _before = before;
        _after = after;
        Label = label;
    }

    public string Label { get; }

    public int? AffectedFrame => _at;

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private void Apply(EditContext ctx, int? value)
    {
        // The index is used as given, so _at must be a valid frame index when applied.
        ctx.Project.Animation.Frames[_at].DurationMs = value;
        ctx.NotifyStructureChanged();
    }
}
