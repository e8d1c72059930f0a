/*
 * Sets the animation's FPS or loop flag from boxed before/after values, applying the after value
 * on Execute and the before value on Undo, then raises a structure change.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Changes a single animation-wide scalar property (FPS or loop).
/// </summary>
public sealed class AnimationPropertyCommand : IEditCommand
{
    private readonly AnimationPropertyKind _kind;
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

    /// <summary>
    /// The cast must match the kind exactly: Fps needs a boxed double and Loop a boxed bool, and a
    /// boxed int for Fps throws InvalidCastException when the command is applied, not when it is
    /// built.
    /// </summary>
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
            default:
                throw new NotSupportedException($"Unknown AnimationPropertyKind: {_kind}");
        }

        ctx.NotifyStructureChanged();
    }
}
