/*
 * Sets the project's dot aspect to After on Execute and Before on Undo, raising a structure change
 * each time.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>Changes the project-wide dot aspect mode (doc2 12.1); purely visual, never writes cel pixels.</summary>
public sealed class DotAspectChangeCommand : IEditCommand
{
    public DotAspectChangeCommand(string label, DotAspect before, DotAspect after)
    {
        Before = before;
        After = after;
        Label = label;
    }

    public DotAspect Before { get; }

    public DotAspect After { get; }

    public string Label { get; }

    public void Execute(EditContext ctx) => Apply(ctx, After);

    public void Undo(EditContext ctx) => Apply(ctx, Before);

    private static void Apply(EditContext ctx, DotAspect aspect)
    {
        // Only the project setting changes here, and listeners refresh from the structure
        // notification.
        ctx.Project.DotAspect = aspect;
        ctx.NotifyStructureChanged();
    }
}
