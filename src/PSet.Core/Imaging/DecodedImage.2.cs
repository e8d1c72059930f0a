using PSet.Core.Model;

namespace PSet.Core.Imaging;

/// <summary>
/// デコードした画像である。
/// <list type="bullet">
/// <item><description><see cref="Bgra"/> は上端を先頭にした 32bit BGRA のバイト配列で、行間に余白を持たない。</description></item>
/// <item><description><see cref="OriginalBytes"/> は元ファイルのバイト列である。</description></item>
/// </list>
/// </summary>
public sealed class DecodedImage
{
    /// <summary>上端を先頭にした 32bit BGRA のピクセルデータ（長さ <c>Width * Height * 4</c>）。</summary>
    public required byte[] Bgra { get; init; }

    /// <summary>画像の横幅。</summary>
    public required int Width { get; init; }

    /// <summary>画像の高さ。</summary>
    public required int Height { get; init; }

    /// <summary>形式変換を経ていない元ファイルのバイト列。</summary>
    public byte[]? OriginalBytes { get; init; }

    /// <summary>
    /// パレット添字で表した画素（<c>SourcePalette</c> の添字）。全長は <c>Width * Height</c>。
    /// </summary>
    public byte[]? IndexedPixels { get; init; }

    /// <summary>
    /// <c>IndexedPixels</c> の添字が指す元画像のパレット。
    /// </summary>
    public Rgb24[]? SourcePalette { get; init; }
}
