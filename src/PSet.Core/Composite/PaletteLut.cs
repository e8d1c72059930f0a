/*
 * Builds 256-entry BGRA lookup tables from a palette, four bytes per index, for on-screen display
 * or for export, plus a separate 32-entry table for the work palette. Rebuild and RebuildForExport
 * fill the same table and differ only in how alpha is chosen, so whichever ran last is what AsSpan
 * and the indexer return.
 */
using PSet.Core.Model;

namespace PSet.Core.Composite;

/// <summary>
/// The palette LUT (DOC-03 11): an indexed buffer paired with its palette collapses each layer's
/// palette conversion to one table read per pixel. The BGRA entries are 4 bytes each, so the whole
/// table is <c>256 * 4 = 1024</c> bytes; the Alpha byte is emitted by
/// <see cref="Rebuild(Palette, byte)"/>/<see cref="RebuildForExport(Palette)"/>. A separate
/// work-index LUT (32 entries, <c>32 * 4 = 128</c> bytes, P-14) lives alongside it;
/// <see cref="AsSpan"/> stays the 256-entry palette LUT.
/// </summary>
public sealed class PaletteLut
{
    public const int EntryCount = 256;

    /// <summary>
    /// Byte length of the work-index LUT (<c>32 * 4 = 128</c> bytes, P-14): one BGRA entry per
    /// fixed work index. It is a separate table, not an extension of the 256-entry palette LUT
    /// (DOC-02 2: "256 表を無理に 288 へ拡張しない").
    /// </summary>
    public const int WorkTableLength = 128;

    /// <summary>
    /// Index i starts at byte offset i * 4, laid out as B, G, R, A.
    /// </summary>
    private readonly byte[] _table = new byte[EntryCount * 4];
    private readonly byte[] _workTable = new byte[WorkTableLength];

    /// <summary>Builds the Domain.Editing display-domain table (DOC-02 5.9): passThrough = all zero, everything else B,G,R,255.</summary>
    public void Rebuild(Palette palette, byte passThroughIndex = PixelBuffer.TransparentIndex)
    {
        // The palette's entries must hold at least 256 items, since every index from 0 to 255 is
        // read.
        PaletteEntry[] entries = palette.Entries;
        for (int i = 0; i < EntryCount; i++)
        {
            int o = i * 4;
            // Only the pass-through index becomes all zero; for example, with passThroughIndex
            // 255, index 3 colored R=10, G=20, B=30 yields bytes 12..15 = 30, 20, 10, 255.
            if (i == passThroughIndex)
            {
                _table[o] = 0;
                _table[o + 1] = 0;
                _table[o + 2] = 0;
                _table[o + 3] = 0;
            }
            else
            {
                Rgb24 c = entries[i].Color;
                _table[o] = c.B;
                _table[o + 1] = c.G;
                _table[o + 2] = c.R;
                _table[o + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Builds the export domain table. There is no pass-through overlay here; the export alpha is
    /// driven by <see cref="PaletteEntry.IsTransparent"/> alone.
    /// </summary>
    public void RebuildForExport(Palette palette)
    {
        PaletteEntry[] entries = palette.Entries;
        for (int i = 0; i < EntryCount; i++)
        {
            int o = i * 4;
            PaletteEntry entry = entries[i];
            _table[o] = entry.Color.B;
            _table[o + 1] = entry.Color.G;
            _table[o + 2] = entry.Color.R;
            // Alpha comes only from the entry's transparency flag, so the index used as
            // pass-through on screen keeps its palette color here.
            _table[o + 3] = entry.IsTransparent ? (byte)0 : (byte)255;
        }
    }

    /// <summary>
    /// The 32-entry work-index LUT (P-14, 128 bytes), rebuilt for the Editing or Export domain: in
    /// Editing every entry is opaque, in Export every entry is transparent. The palette LUT's 256
    /// entries (<see cref="AsSpan"/>) stay untouched.
    /// </summary>
    public ReadOnlySpan<byte> WorkTable => _workTable;

    /// <summary>Rebuilds the work-index LUT from the fixed work palette; <paramref name="forExport"/> selects the alpha of every entry.</summary>
    public void RebuildWork(WorkPalette workPalette, bool forExport) => FillWorkTable(_workTable, workPalette, forExport);

    /// <summary>
    /// Testability overload (P-14): fills a caller-owned 128-byte table with the same Editing/Export
    /// Alpha rule <see cref="RebuildWork"/> uses.
    /// </summary>
    internal static void FillWorkTable(byte[] table, WorkPalette workPalette, bool forExport)
    {
        WorkPaletteEntry[] entries = workPalette.Entries;
        // Alpha is the same for all 32 entries: 0 for export and 255 for display.
        byte alpha = forExport ? (byte)0 : (byte)255;
        // The table must be at least 128 bytes long and the work palette must hold at least 32
        // entries.
        for (int i = 0; i < WorkPalette.EntryCount; i++)
        {
            int o = i * 4;
            Rgb24 c = entries[i].Color;
            table[o] = c.B;
            table[o + 1] = c.G;
            table[o + 2] = c.R;
            table[o + 3] = alpha;
        }
    }

    /// <summary>
    /// The span views the live table, so it reflects later rebuilds without any copy.
    /// </summary>
    public ReadOnlySpan<byte> AsSpan() => _table;

    public (byte B, byte G, byte R, byte A) this[byte index]
    {
        get
        {
            // A byte index is at most 255, so o is at most 1020 and all four reads stay inside the
            // 1024-byte table.
            int o = index * 4;
            return (_table[o], _table[o + 1], _table[o + 2], _table[o + 3]);
        }
    }
}
