/*
 * Carries a decoded image as 4-byte BGRA pixels with its size, plus optional original file bytes,
 * palette indices and palette.
 */
using PSet.Core.Model;

namespace PSet.Core.Imaging;

// デコード結果。Bgra は BGRA8888。OriginalBytes/IndexedPixels/SourcePalette は元データの保持用。
public sealed class DecodedImage
{
    public required byte[] Bgra { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public byte[]? OriginalBytes { get; init; }
    public byte[]? IndexedPixels { get; init; }
    public Rgb24[]? SourcePalette { get; init; }
}
