/*
 * Sets either the animation's frame rate or its loop flag to a value captured at construction;
 * Execute writes the after value and Undo the before value through one shared switch, and a
 * structure-changed notification follows either write.
 */
namespace PSet.Core.Commands;

/// <summary>Edits one animation property with captured before/after values (DOC-02 9.4 T30).</summary>
public sealed class AnimationPropertyCommand : IEditCommand
{
    private readonly AnimationPropertyKind _kind;
    /// <summary>
    /// Boxed as object so one field type serves both kinds; Apply unboxes it as double for Fps and
    /// bool for Loop, so a value boxed as any other type throws InvalidCastException when applied.
    /// </summary>
    private readonly object _before;
    private readonly object _after;

    public AnimationPropertyCommand(string label, AnimationPropertyKind kind, object before, object after)
    {
        _kind = kind;
        _before = before;
        _after = after;
        Label = label;
    }

    public string Label { get; }

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private void Apply(EditContext ctx, object value)
    {
        switch (_kind)
        {
            case AnimationPropertyKind.Fps:
                ctx.Project.Animation.Fps = (double)value;
                break;

            case AnimationPropertyKind.Loop:
                ctx.Project.Animation.Loop = (bool)value;
                break;

            // An unhandled kind throws before the notification below is raised.
            default:
                throw new NotSupportedException($"Unknown AnimationPropertyKind: {_kind}");
        }

        ctx.NotifyStructureChanged();
    }
}
