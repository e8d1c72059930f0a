using System.Collections.Generic;
using PSet.Core.Model;

namespace PSet.Core.Imaging;

/// <summary>
/// ドット画像取り込みを行う前の判定結果である。
/// </summary>
public sealed class DotImportAnalysis
{
    /// <summary>取り込む色とパレット上の近似先の対応一覧。</summary>
    public IReadOnlyList<DotImportColorMapping> Mappings { get; init; } = [];

    /// <summary>同じパレット色へ割り当てられる色の組の一覧。</summary>
    public IReadOnlyList<IReadOnlyList<Rgb24>> Collisions { get; init; } = [];

    /// <summary>画像に含まれる色の数。</summary>
    public int UniqueColorCount { get; init; }

    /// <summary>色数がパレットの容量を超えているか。</summary>
    public bool ExceedsPaletteCapacity { get; init; }

    /// <summary>パレットの色と完全に一致した数。</summary>
    public int ExactMatchCount { get; init; }

    /// <summary>近似色へ置き換えた数。</summary>
    public int ApproximatedCount { get; init; }

    /// <summary>透明な画素の数。</summary>
    public int TransparentPixelCount { get; init; }

    /// <summary>半透明な画素の数。</summary>
    public int SemiTransparentPixelCount { get; init; }

    /// <summary>透明な画素の置き換え先のパレット番号。</summary>
    public byte TransparentTargetIndex { get; init; }

    /// <summary>透明な画素の置き換え先がキャンバスの既定色か。</summary>
    public bool TransparentTargetIsCanvasDefault { get; init; }

    /// <summary>候補があるか。</summary>
    public bool HasCandidate { get; init; }

    /// <summary>取り込む画像の横幅。</summary>
    public int SourceWidth { get; init; }

    /// <summary>取り込む画像の高さ。</summary>
    public int SourceHeight { get; init; }
}
