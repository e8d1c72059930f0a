/*
 * Copies an entire palette state from a snapshot into the live palette entries: the after snapshot
 * on Execute, the before snapshot on Undo. Then it raises a palette-change notification. A record
 * struct captures one entry's fields, so snapshots hold values read at capture time rather than
 * references to live entries.
 */
using System.Collections.Generic;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>An immutable copy of one palette entry's fields.</summary>
public readonly record struct PaletteEntrySnapshot(Rgb24 Color, byte Alpha, bool IsTransparent, bool ShowInPalette, string Note)
{
    public static PaletteEntrySnapshot From(PaletteEntry entry) =>
        new(entry.Color, entry.Alpha, entry.IsTransparent, entry.ShowInPalette, entry.Note);
}

/// <summary>
/// An edit that swaps the whole palette's contents (every entry's color, alpha, transparency, visibility and note, plus the
/// canvas default index). Pixels are left untouched.
/// </summary>
/// <remarks>
/// Before/after are whole palette snapshots, not per-field patches -- one history record per confirmed change.
/// </remarks>
public sealed class PaletteChangeCommand : IEditCommand
{
    public string Label { get; }
    private readonly PaletteSnapshot _before;
    private readonly PaletteSnapshot _after;

    public PaletteChangeCommand(string label, PaletteSnapshot before, PaletteSnapshot after)
    {
        _before = before;
        _after = after;
        Label = label;
    }

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private static void Apply(EditContext ctx, PaletteSnapshot snapshot)
    {
        Palette palette = ctx.Project.Palette;
        PaletteEntry[] entries = palette.Entries;
        IReadOnlyList<PaletteEntrySnapshot> snap = snapshot.Entries;
        // Loops over the live palette's entry count and reads the snapshot at the same positions,
        // so the snapshot needs at least as many entries.
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i].Color = snap[i].Color;
            entries[i].Alpha = snap[i].Alpha;
            entries[i].IsTransparent = snap[i].IsTransparent;
            entries[i].ShowInPalette = snap[i].ShowInPalette;
            entries[i].Note = snap[i].Note;
        }
        palette.CanvasDefaultIndex = snapshot.CanvasDefaultIndex;
        // Only a palette notification is raised, because no pixel data or layer structure changes.
        ctx.NotifyPaletteChanged();
    }
}
