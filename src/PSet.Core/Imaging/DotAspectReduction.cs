/*
 * Result of Reduce: the pixels in the input's byte layout, the reduced size, the count of
 * non-uniform blocks and the leftover edge columns and rows; HasRemainder reports any leftovers.
 */
namespace PSet.Core.Imaging;

// ドット格子単位への縮小結果。
public sealed class DotAspectReduction
{
    public required byte[] Pixels { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public int MismatchedDotCount { get; init; }
    public int DroppedColumnCount { get; init; }
    public int DroppedRowCount { get; init; }
    public bool HasRemainder => DroppedColumnCount > 0 || DroppedRowCount > 0;
}
