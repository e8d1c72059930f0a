/*
 * Builds the opaque BGRA32 source image for the CRT filter from a dot-resolution foreground. Each
 * dot is alpha-blended over its cell background colour, written prescaleX times across the first
 * output row of its block, and then that whole output row is copied to the remaining prescaleY − 1
 * rows. The result is a nearest-neighbour enlargement at dotWidth·prescaleX by
 * dotHeight·prescaleY.
 */
using System;
using PSet.Core.Model;

namespace PSet.Core.Imaging;

/// <summary>
/// ドットの前景とセル背景から CRT 表現の入力（BGRA32）を作る。
/// <para>
/// 前景の各ドットをセルの背景色へ alpha でブレンドし、
/// 横 prescaleX 倍・縦 prescaleY 倍へネアレストネイバーで拡大する。出力は不透明である。
/// </para>
/// </summary>
public static class CrtSourceBuilder
{
    /// <param name="dotBgra">前景 BGRA32。長さは <c>dotWidth * dotHeight * 4</c> 以上。</param>
    /// <param name="dotWidth">ドット単位の幅。</param>
    /// <param name="dotHeight">ドット単位の高さ。</param>
    /// <param name="prescaleX">横方向の前段階拡大倍率。1 以上。</param>
    /// <param name="prescaleY">縦方向の前段階拡大倍率。1 以上。</param>
    /// <param name="background">ドットごとの背景色。</param>
    /// <param name="destination">呼び出し側が所有する出力バッファ（長さ <c>(dotWidth*prescaleX) * (dotHeight*prescaleY) * 4</c> 以上）。</param>
    public static void BuildNative(
        byte[] dotBgra, int dotWidth, int dotHeight,
        int prescaleX, int prescaleY,
        in CrtBackground background, byte[] destination)
    {
        ArgumentNullException.ThrowIfNull(dotBgra);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotHeight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(prescaleX, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(prescaleY, 1);
        // Native size is the dot size times the scale factors; for example, 2×1 dots at 3×2 give a
        // 6×2 image.
        var nativeWidth = dotWidth * prescaleX;
        var nativeHeight = dotHeight * prescaleY;
        if (dotBgra.Length < dotWidth * dotHeight * 4)
        {
            throw new ArgumentException("入力バッファの長さが不足している。", nameof(dotBgra));
        }
        if (destination.Length < nativeWidth * nativeHeight * 4)
        {
            throw new ArgumentException("出力バッファの長さが不足している。", nameof(destination));
        }

        var nativeStride = nativeWidth * 4;
        for (var dotY = 0; dotY < dotHeight; dotY++)
        {
            var dotRowOffset = dotY * dotWidth * 4;
            // Byte offset of the first output row of this dot row's block, which is prescaleY
            // native rows per dot row.
            var nativeRowOffset = dotY * prescaleY * nativeStride;
            for (var dotX = 0; dotX < dotWidth; dotX++)
            {
                var sourceOffset = dotRowOffset + dotX * 4;
                var alpha = dotBgra[sourceOffset + 3];
                // The background colour is looked up per dot coordinate, so each cell can blend
                // against a different colour.
                var background2 = background.ColorAt(dotX, dotY);
                // Example blend: source 255 over background 0 at alpha 128 gives (32640 + 127) /
                // 255 = 128. Alpha 0 and 255 return background and source unchanged.
                var blue = Blend(dotBgra[sourceOffset], background2.B, alpha);
                var green = Blend(dotBgra[sourceOffset + 1], background2.G, alpha);
                var red = Blend(dotBgra[sourceOffset + 2], background2.R, alpha);

                // 拡大先の先頭行へ横方向に書き込み、残りの行は後で先頭行の複製で埋める
                var leftTop = nativeRowOffset + dotX * prescaleX * 4;
                for (var sub = 0; sub < prescaleX; sub++)
                {
                    var o = leftTop + sub * 4;
                    destination[o] = blue;
                    destination[o + 1] = green;
                    destination[o + 2] = red;
                    destination[o + 3] = 255;
                }
            }
            // The copy must run after the dotX loop has filled the whole first row, because each
            // copy duplicates the full nativeStride bytes of that row.
            for (var sub = 1; sub < prescaleY; sub++)
            {
                Array.Copy(destination, nativeRowOffset, destination, nativeRowOffset + sub * nativeStride, nativeStride);
            }
        }
    }

    // alpha で前景と背景を混ぜ、四捨五入で量子化する
    private static byte Blend(byte source, byte background, byte alpha)
        => alpha switch
        {
            0 => background,
            255 => source,
            _ => (byte)((source * alpha + background * (255 - alpha) + 127) / 255),
        };
}
