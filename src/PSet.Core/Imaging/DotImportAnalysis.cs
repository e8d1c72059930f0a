/*
 * Holds figures from analyzing an image for import into indexed colors: color mappings, groups of
 * colliding colors, counts of unique, exact, approximated, transparent and semi-transparent
 * colors, the transparent target index and the source size. The list properties default to empty
 * arrays rather than null.
 */
using PSet.Core.Model;

namespace PSet.Core.Imaging;

// インデックス色への取り込みの分析結果。
public sealed class DotImportAnalysis
{
    public IReadOnlyList<DotImportColorMapping> Mappings { get; init; } = Array.Empty<DotImportColorMapping>();
    public IReadOnlyList<IReadOnlyList<Rgb24>> Collisions { get; init; } = Array.Empty<IReadOnlyList<Rgb24>>();
    public int UniqueColorCount { get; init; }
    public bool ExceedsPaletteCapacity { get; init; }
    public int ExactMatchCount { get; init; }
    public int ApproximatedCount { get; init; }
    public int TransparentPixelCount { get; init; }
    public int SemiTransparentPixelCount { get; init; }

    public byte TransparentTargetIndex { get; init; }
    public bool TransparentTargetIsCanvasDefault { get; init; }

    public bool HasCandidate { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
}
