/*
 * Holds one palette choice for presets: its shown name, its palette and an optional source;
 * ToString returns the name for list display.
 */
using PSet.Core.Model;
using PSet.Core.Presets;

namespace PSet.App.Views;

public sealed class PaletteSourceOption
{
    public required string DisplayName { get; init; }

    public bool IsBlank { get; init; }

    public PresetPaletteSource? Source { get; init; }

    public required Palette Palette { get; init; }

    public override string ToString()
    {
        return DisplayName;
    }
}
