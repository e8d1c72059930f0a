using PSet.Core.Model;

namespace PSet.Core.Imaging;

/// <summary>
/// Result of using the indices recorded in an indexed image directly as palette indices.
/// </summary>
public sealed class IndexedImportAnalysis
{
    /// <summary>Pixels whose index has another colour in the source palette than in the project palette.</summary>
    public int MismatchedIndexCount { get; init; }

    /// <summary>Pixels whose index lies outside the source palette.</summary>
    public int OutOfRangeIndexCount { get; init; }

    public bool IsLossless => MismatchedIndexCount == 0 && OutOfRangeIndexCount == 0;
}

/// <summary>
/// Maps the colours of a BGRA image to palette indices for dot import: analysis first, then the
/// index conversion with the mappings the user confirmed.
/// </summary>
public static class DotImporter
{
    /// <summary>
    /// Counts the colours of the image and maps each opaque or semi-transparent colour to the nearest
    /// visible, non-transparent palette entry. Fully transparent pixels (alpha 0) go to the canvas
    /// default index. Over 256 colours no mapping is made.
    /// </summary>
    public static DotImportAnalysis Analyze(byte[] bgra, int width, int height, Palette palette)
    {
        var counts = new Dictionary<Rgb24, int>();
        int transparent = 0;
        int semiTransparent = 0;
        for (int i = 0; i < width * height; i++)
        {
            int o = i * 4;
            byte alpha = bgra[o + 3];
            if (alpha == 0)
            {
                transparent++;
                continue;
            }
            if (alpha < 255)
            {
                semiTransparent++;
            }
            var color = new Rgb24(bgra[o + 2], bgra[o + 1], bgra[o]);
            counts[color] = counts.TryGetValue(color, out int n) ? n + 1 : 1;
        }

        var candidates = new List<int>();
        for (int i = 0; i < Palette.EntryCount; i++)
        {
            PaletteEntry entry = palette.Entries[i];
            if (entry.ShowInPalette && !entry.IsTransparent)
            {
                candidates.Add(i);
            }
        }

        bool exceeds = counts.Count > Palette.EntryCount;
        var mappings = new List<DotImportColorMapping>();
        if (!exceeds && candidates.Count > 0)
        {
            // Most used colours first.
            foreach (var (color, pixelCount) in counts.OrderByDescending(c => c.Value))
            {
                int best = candidates[0];
                int bestDistance = int.MaxValue;
                foreach (int index in candidates)
                {
                    int d = SquaredDistance(color, palette.Entries[index].Color);
                    if (d < bestDistance)
                    {
                        best = index;
                        bestDistance = d;
                    }
                }
                mappings.Add(new DotImportColorMapping(color, (byte)best, bestDistance, pixelCount));
            }
        }

        return new DotImportAnalysis
        {
            Mappings = mappings,
            Collisions = mappings.GroupBy(m => m.Index).Where(g => g.Count() > 1)
                .Select(g => (IReadOnlyList<Rgb24>)g.Select(m => m.Source).ToArray()).ToArray(),
            UniqueColorCount = counts.Count,
            ExceedsPaletteCapacity = exceeds,
            ExactMatchCount = mappings.Count(m => m.IsExactMatch),
            ApproximatedCount = mappings.Count(m => !m.IsExactMatch),
            TransparentPixelCount = transparent,
            SemiTransparentPixelCount = semiTransparent,
            TransparentTargetIndex = palette.CanvasDefaultIndex,
            TransparentTargetIsCanvasDefault = true,
            HasCandidate = candidates.Count > 0,
            SourceWidth = width,
            SourceHeight = height,
        };
    }

    /// <summary>
    /// Compares each recorded index's source colour with the project palette colour at that index.
    /// </summary>
    public static IndexedImportAnalysis AnalyzeIndexed(byte[] indexedPixels, Rgb24[] sourcePalette, Palette palette)
    {
        int mismatched = 0;
        int outOfRange = 0;
        foreach (byte index in indexedPixels)
        {
            if (index >= sourcePalette.Length)
            {
                outOfRange++;
            }
            else if (sourcePalette[index] != palette.Entries[index].Color)
            {
                mismatched++;
            }
        }
        return new IndexedImportAnalysis { MismatchedIndexCount = mismatched, OutOfRangeIndexCount = outOfRange };
    }

    /// <summary>
    /// Converts the image to one index per pixel: alpha 0 gives the transparent target, a mapped
    /// colour its mapped index, any other colour the fallback index.
    /// </summary>
    public static byte[] ToIndices(
        byte[] bgra, int width, int height, IReadOnlyList<DotImportColorMapping> mappings,
        byte transparentTargetIndex, byte fallbackIndex)
    {
        var lookup = new Dictionary<Rgb24, byte>();
        foreach (var mapping in mappings)
        {
            lookup[mapping.Source] = mapping.Index;
        }
        var indices = new byte[width * height];
        for (int i = 0; i < indices.Length; i++)
        {
            int o = i * 4;
            indices[i] = bgra[o + 3] == 0
                ? transparentTargetIndex
                : lookup.TryGetValue(new Rgb24(bgra[o + 2], bgra[o + 1], bgra[o]), out byte index) ? index : fallbackIndex;
        }
        return indices;
    }

    private static int SquaredDistance(Rgb24 a, Rgb24 b)
    {
        int dr = a.R - b.R;
        int dg = a.G - b.G;
        int db = a.B - b.B;
        return dr * dr + dg * dg + db * db;
    }
}
