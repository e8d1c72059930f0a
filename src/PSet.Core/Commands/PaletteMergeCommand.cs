/*
 * Merges one or more visible palette slots into a target slot. The constructor validates the
 * selection and builds a 256-entry index map, the before and after palette snapshots, and a copy
 * of every DotLayer cel's index bytes. Execute writes the after palette and passes every cel byte
 * through the map. Undo writes the before palette and copies the saved bytes back into cels that
 * still exist. All the work is computed up front, so Execute and Undo only apply it.
 */
using PSet.Core.Editing;
using PSet.Core.Model;
using System;
using System.Collections.Generic;

namespace PSet.Core.Commands;

/// <summary>
/// An edit that collapses every pixel holding any <paramref name="mergedSources"/> index onto <paramref name="target"/> and
/// hides the vacated slots.
/// </summary>
/// <remarks>
/// <para>
/// Both <paramref name="target"/> and every entry of <paramref name="mergedSources"/> must be visible slots
/// (<see cref="PaletteEntry.ShowInPalette"/> == true, not the canvas default slot); a violation throws at construction.
/// </para>
/// <para>
/// All selected sources are relabeled to the target in one pixel pass, then the remaining visible slots shift down to fill
/// the gaps, preserving their relative order. The vacated slots at the end are cleared and hidden.
/// </para>
/// </remarks>
public sealed class PaletteMergeCommand : IEditCommand
{
    public string Label { get; }

    /// <summary>The content written into the slots vacated by the shift: black, opaque, hidden.</summary>
    private static readonly PaletteEntrySnapshot VacatedEntry = new(new Rgb24(0, 0, 0), 255, false, false, "");

    private readonly byte[] _map;
    private readonly PaletteSnapshot _beforePalette;
    private readonly PaletteSnapshot _afterPalette;
    private readonly List<(Guid LayerId, int FrameIndex, byte[] BeforeIndices)> _beforeCels;

    public PaletteMergeCommand(string label, Project project, int target, IReadOnlyList<int> mergedSources)
    {
        Label = label;
        Palette palette = project.Palette;
        PaletteEntry[] entries = palette.Entries;
        byte defaultIndex = palette.CanvasDefaultIndex;

        // Visible slots in ascending index order; the surviving slots are packed into these
        // positions.
        List<int> visible = new();
        // The canvas default slot is not a "visible" slot for merge purposes even when its ShowInPalette bit reads true.
        for (int i = 0; i < entries.Length; i++)
        {
            if (entries[i].ShowInPalette && i != defaultIndex)
            {
                visible.Add(i);
            }
        }

        HashSet<int> sources = new();
        foreach (int idx in mergedSources)
        {
            if (!visible.Contains(idx) || idx == target)
            {
                throw new ArgumentException($"mergedSources must be visible slots other than target (invalid: {idx}).", nameof(mergedSources));
            }
            if (!sources.Add(idx))
            {
                throw new ArgumentException($"mergedSources must be distinct (duplicate: {idx}).", nameof(mergedSources));
            }
        }
        if (sources.Count == 0)
        {
            throw new ArgumentException("mergedSources must contain at least one slot.", nameof(mergedSources));
        }
        if (!visible.Contains(target))
        {
            throw new ArgumentException($"target must be a visible slot ({target}).", nameof(target));
        }

        // Shift list: visible slots after dropping every mergedSources source, in ascending visible order.
        List<int> survivors = new();
        foreach (int v in visible)
        {
            if (!sources.Contains(v))
            {
                survivors.Add(v);
            }
        }

        // Starts as the identity, so slots outside the visible set, including the canvas default,
        // keep their index.
        _map = new byte[Palette.EntryCount];
        for (int i = 0; i < _map.Length; i++)
        {
            _map[i] = (byte)i;
        }
        // The i-th surviving slot moves to the i-th visible position. Example: with visible
        // 1,2,3,4,5 (default 0), target 4 and sources {2}, survivors are 1,3,4,5, so 1→1, 3→2, 4→3 and
        // 5→4.
        for (int i = 0; i < survivors.Count; i++)
        {
            _map[survivors[i]] = (byte)visible[i];
        }
        // The target's slot after the shift; in the example, survivors.IndexOf(4) is 2 and visible[2]
        // is 3.
        byte newTargetIndex = (byte)visible[survivors.IndexOf(target)];
        foreach (int s in sources)
        {
            // Sources map directly to the target's new slot, so in the example pixels holding 2
            // become 3, which holds old entry 4 after the shift.
            _map[s] = newTargetIndex;
        }

        PaletteEntrySnapshot[] beforeEntries = new PaletteEntrySnapshot[Palette.EntryCount];
        for (int i = 0; i < beforeEntries.Length; i++)
        {
            beforeEntries[i] = PaletteEntrySnapshot.From(entries[i]);
        }
        PaletteEntrySnapshot[] afterEntries = (PaletteEntrySnapshot[])beforeEntries.Clone();
        // Entry content moves exactly as the map does, so every remapped pixel keeps its colour;
        // the example gives slots 1,2,3,4 holding old 1,3,4,5.
        for (int i = 0; i < survivors.Count; i++)
        {
            afterEntries[visible[i]] = beforeEntries[survivors[i]];
        }
        // The last sources.Count visible positions have no survivor left; in the example slot 5
        // gets the vacated entry.
        for (int i = survivors.Count; i < visible.Count; i++)
        {
            afterEntries[visible[i]] = VacatedEntry;
        }
        _beforePalette = new PaletteSnapshot(beforeEntries, defaultIndex);
        _afterPalette = new PaletteSnapshot(afterEntries, defaultIndex);

        // Every existing cel is copied here, so the project must be in this same state when
        // Execute first runs.
        _beforeCels = new List<(Guid, int, byte[])>();
        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(project.RootFolder))
        {
            foreach (int frameIndex in dotLayer.Cels.FrameIndices)
            {
                if (dotLayer.Cels.TryGet(frameIndex, out PixelBuffer? cel))
                {
                    _beforeCels.Add((dotLayer.Id, frameIndex, (byte[])cel!.Data.Clone()));
                }
            }
        }
    }

    /// <summary>Maps one palette index to its post-merge slot -- available before Execute too (for e.g. a previewed fill color).</summary>
    public byte GetNewIndex(int old) => _map[old];

    public void Execute(EditContext ctx)
    {
        ApplyPalette(ctx.Project.Palette, _afterPalette);
        foreach (DotLayer dotLayer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            foreach (int frameIndex in dotLayer.Cels.FrameIndices)
            {
                if (dotLayer.Cels.TryGet(frameIndex, out PixelBuffer? cel))
                {
                    byte[] data = cel!.Data;
                    for (int i = 0; i < data.Length; i++)
                    {
                        // The map has 256 entries, so every byte value is a valid index; each byte
                        // is read once, which makes the in-place rewrite sound.
                        data[i] = _map[data[i]];
                    }
                }
            }
        }
        ctx.NotifyPaletteChanged();
        ctx.NotifyStructureChanged();
    }

    public void Undo(EditContext ctx)
    {
        ApplyPalette(ctx.Project.Palette, _beforePalette);
        foreach ((Guid layerId, int frameIndex, byte[] before) in _beforeCels)
        {
            // Skips a layer that is not a DotLayer or a frame with no cel; ResolveNode still
            // throws if the layer Guid is gone entirely.
            if (LayerCommandSupport.ResolveNode(ctx, layerId) is DotLayer dotLayer && dotLayer.Cels.TryGet(frameIndex, out PixelBuffer? cel))
            {
                // Copies into the existing buffer instead of replacing it, so the same cel object
                // that Execute remapped gets its bytes back.
                Array.Copy(before, cel!.Data, before.Length);
            }
        }
        ctx.NotifyPaletteChanged();
        ctx.NotifyStructureChanged();
    }

    private static void ApplyPalette(Palette palette, PaletteSnapshot snapshot)
    {
        PaletteEntry[] entries = palette.Entries;
        IReadOnlyList<PaletteEntrySnapshot> snap = snapshot.Entries;
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i].Color = snap[i].Color;
            entries[i].Alpha = snap[i].Alpha;
            entries[i].IsTransparent = snap[i].IsTransparent;
            entries[i].ShowInPalette = snap[i].ShowInPalette;
            entries[i].Note = snap[i].Note;
        }
        palette.CanvasDefaultIndex = snapshot.CanvasDefaultIndex;
    }
}
