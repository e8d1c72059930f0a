/*
 * Result records for a palette directory scan: the palettes found, plus warnings.
 */
using PSet.Core.Model;

namespace PSet.Core.Services;

public sealed record PaletteDirectoryScanResult(
    IReadOnlyList<SavedPalette> Palettes,
    IReadOnlyList<string> Warnings);

public sealed record SavedPalette(string Path, Palette Palette, bool IsBuiltIn);
