/*
 * Captures every palette entry plus the canvas default index in one record, built from a live
 * palette by From.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>パレット全エントリとキャンバス既定インデックスのスナップショット。</summary>
public sealed record PaletteSnapshot(IReadOnlyList<PaletteEntrySnapshot> Entries, byte CanvasDefaultIndex)
{
    public static PaletteSnapshot From(Palette palette) =>
        new(palette.Entries.Select(PaletteEntrySnapshot.From).ToArray(), palette.CanvasDefaultIndex);
}
