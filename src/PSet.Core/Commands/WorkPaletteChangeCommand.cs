using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that swaps the colours of all 32 work palette entries; Undo restores the old colours.
/// </summary>
public sealed class WorkPaletteChangeCommand : IEditCommand
{
    public string Label { get; }
    private readonly Rgb24[] _before;
    private readonly Rgb24[] _after;

    public WorkPaletteChangeCommand(string label, Rgb24[] before, Rgb24[] after)
    {
        _before = before;
        _after = after;
        Label = label;
    }

    /// <summary>Copies the current colours of every work palette entry.</summary>
    public static Rgb24[] Snapshot(WorkPalette workPalette) => workPalette.Entries.Select(e => e.Color).ToArray();

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private static void Apply(EditContext ctx, Rgb24[] colors)
    {
        WorkPaletteEntry[] entries = ctx.Project.WorkPalette.Entries;
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i].Color = colors[i];
        }
        ctx.NotifyPaletteChanged();
    }
}
