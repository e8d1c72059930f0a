/*
 * Describes where a preset's palette comes from: a required kind plus an optional path, Builtin
 * name or PaletteB64 value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PSet.Core.Model;
using PSet.Core.Profiles;

namespace PSet.Core.Presets;

public class PresetPaletteSource
{
    public required PaletteSourceKind Kind { get; init; }

    public string? Path { get; init; }

    public string? Builtin { get; init; }

    public string? PaletteB64 { get; init; }
}

public sealed class FilePaletteSource : PresetPaletteSource
{
    /// <summary>
    /// This hides the base Path with a separate required non-null property. Code typed as
    /// PresetPaletteSource still reads the base Path, which this initializer does not set.
    /// </summary>
    public new required string Path { get; init; }
}
