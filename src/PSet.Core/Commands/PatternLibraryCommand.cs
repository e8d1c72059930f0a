using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that swaps the whole pattern library list (register, load, rename, delete); Undo restores the old list.
/// </summary>
public sealed class PatternLibraryCommand : IEditCommand
{
    public string Label { get; }
    private readonly Pattern[] _before;
    private readonly Pattern[] _after;

    public PatternLibraryCommand(string label, Pattern[] before, Pattern[] after)
    {
        _before = before;
        _after = after;
        Label = label;
    }

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private static void Apply(EditContext ctx, Pattern[] patterns)
    {
        // The panel follows the library through CollectionChanged.
        var list = ctx.Project.Patterns.Patterns;
        list.Clear();
        foreach (var pattern in patterns)
        {
            list.Add(pattern);
        }
    }
}
