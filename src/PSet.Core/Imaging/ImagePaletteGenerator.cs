using PSet.Core.Commands;
using PSet.Core.Model;

namespace PSet.Core.Imaging;

/// <summary>A palette built from the colours of an imported image, with each colour's new index.</summary>
public sealed class GeneratedImagePalette
{
    public required IReadOnlyList<PaletteEntrySnapshot> Entries { get; init; }

    public required byte CanvasDefaultIndex { get; init; }

    public required IReadOnlyList<DotImportColorMapping> Mappings { get; init; }
}

/// <summary>
/// Builds a palette that holds exactly the colours of an image: colour i of the analysis goes to
/// index i, and the last index stays the transparent canvas default.
/// </summary>
public static class ImagePaletteGenerator
{
    /// <summary>Index 255 is kept for the canvas default, so at most 255 colours fit.</summary>
    public const int MaxColors = Palette.EntryCount - 1;

    public static bool CanGenerate(DotImportAnalysis analysis) =>
        !analysis.ExceedsPaletteCapacity && analysis.Mappings.Count <= MaxColors;

    public static GeneratedImagePalette Generate(DotImportAnalysis analysis)
    {
        var entries = new PaletteEntrySnapshot[Palette.EntryCount];
        var mappings = new DotImportColorMapping[analysis.Mappings.Count];
        for (int i = 0; i < entries.Length; i++)
        {
            bool used = i < mappings.Length;
            Rgb24 color = used ? analysis.Mappings[i].Source : default;
            entries[i] = new PaletteEntrySnapshot(color, 255, IsTransparent: i == MaxColors, ShowInPalette: used, string.Empty);
            if (used)
            {
                mappings[i] = analysis.Mappings[i] with { Index = (byte)i, SquaredDistance = 0 };
            }
        }
        return new GeneratedImagePalette { Entries = entries, CanvasDefaultIndex = MaxColors, Mappings = mappings };
    }
}
