/*
 * Neighbourhood of the contiguous fill and magic wand: edge neighbours only, or with diagonals.
 */
namespace PSet.Core.Tools;

/// <summary>連続塗り・連続範囲選択の近傍。</summary>
public enum FillNeighborhood
{
    Four,
    Eight
}
