/*
 * Relabels palette slots by a 256-entry permutation. The constructor validates the permutation and
 * derives its inverse, and one shared routine applies either map. The routine captures all
 * entries, writes each old entry to its mapped slot, remaps the canvas default index, and rewrites
 * every DotLayer cel byte through the same map, so every pixel keeps its colour. Execute applies
 * the forward map and Undo the inverse.
 */
using PSet.Core.Editing;
using PSet.Core.Model;
using System;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that moves palette entries around without changing any pixel's final color: every old slot's full entry content
/// moves to its new slot, and every DotLayer cel index byte is relabeled to match.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="permutation"/>[old] = the new index that <paramref name="old"/>'s entry moves to -- a 256-entry bijection.
/// Undo's inverse permutation is derived from it at construction, never accepted as a second caller input.
/// </para>
/// <para>
/// Unlike <see cref="PaletteChangeCommand"/> (color-value change, pixels untouched), this one rewrites pixel bytes too.
/// Execute applies the forward permutation; Undo the inverse.
/// </para>
/// </remarks>
public sealed class PaletteReorderCommand : IEditCommand
{
    public string Label { get; }

    private readonly byte[] _forward;
    private readonly byte[] _inverse;

    /// <summary>
    /// Throws <see cref="ArgumentException"/> if <paramref name="permutation"/> is not a 256-entry bijection.
    /// </summary>
    public PaletteReorderCommand(string label, byte[] permutation)
    {
        if (permutation.Length != Palette.EntryCount)
        {
            throw new ArgumentException($"permutation.Length ({permutation.Length}) must equal {Palette.EntryCount}.", nameof(permutation));
        }
        byte[] inverse = new byte[Palette.EntryCount];
        bool[] targetSeen = new bool[Palette.EntryCount];
        // With exactly 256 entries and no target seen twice, each target 0–255 occurs once, so no
        // separate coverage check is needed.
        for (int i = 0; i < permutation.Length; i++)
        {
            byte target = permutation[i];
            if (targetSeen[target])
            {
                throw new ArgumentException("permutation must be a bijection (duplicate target).", nameof(permutation));
            }
            targetSeen[target] = true;
            // Example: if permutation[3]=7 and permutation[7]=3, then inverse[7]=3 and
            // inverse[3]=7.
            inverse[target] = (byte)i;
        }
        // Copied so that later changes to the caller's array cannot alter the map Execute uses.
        _forward = (byte[])permutation.Clone();
        _inverse = inverse;
        Label = label;
    }

    public void Execute(EditContext ctx) => Apply(ctx, _forward);

    public void Undo(EditContext ctx) => Apply(ctx, _inverse);

    private static void Apply(EditContext ctx, byte[] map)
    {
        Palette palette = ctx.Project.Palette;
        PaletteEntry[] entries = palette.Entries;

        // All entries are captured before any write; writing in place would otherwise overwrite a
        // source not yet read, as in a swap of slots 3 and 7.
        PaletteEntrySnapshot[] before = new PaletteEntrySnapshot[Palette.EntryCount];
        for (int i = 0; i < before.Length; i++)
        {
            before[i] = PaletteEntrySnapshot.From(entries[i]);
        }
        for (int oldIndex = 0; oldIndex < before.Length; oldIndex++)
        {
            PaletteEntrySnapshot src = before[oldIndex];
            PaletteEntry dst = entries[map[oldIndex]];
            dst.Color = src.Color;
            dst.Alpha = src.Alpha;
            dst.IsTransparent = src.IsTransparent;
            dst.ShowInPalette = src.ShowInPalette;
            dst.Note = src.Note;
        }
        // The default slot follows its entry, so the same colour stays the canvas default.
        palette.CanvasDefaultIndex = map[palette.CanvasDefaultIndex];

        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            foreach (int frameIndex in dotLayer.Cels.FrameIndices)
            {
                if (dotLayer.Cels.TryGet(frameIndex, out PixelBuffer? cel))
                {
                    byte[] data = cel!.Data;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // In the swap example, pixel byte 3 becomes 7, where entry 3 now sits, so
                        // the displayed colour is unchanged.
                        data[i] = map[data[i]];
                    }
                }
            }
        }
        ctx.NotifyPaletteChanged();
        ctx.NotifyStructureChanged();
    }
}
