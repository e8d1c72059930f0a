/*
 * Undoes an integer prescale on a packed pixel buffer by taking the top-left pixel of each
 * pixelPerDotX × pixelPerDotY block as the dot's colour. Every pixel of each block is compared
 * with that representative, and a block with any difference counts once in MismatchedDotCount.
 * Trailing columns and rows that do not fill a whole block are skipped and only reported as
 * dropped counts. A 1×1 scale returns a plain copy, and a width or height smaller than one block
 * yields an empty pixel array.
 */
using System;

namespace PSet.Core.Imaging;

/// <summary>
/// 前段階拡大倍率（横 <c>PixelPerDotX</c>・縦 <c>PixelPerDotY</c>）の画面を
/// 1×1（1 画素 = 1 ドット）へ戻して格子探索の入力にする。
/// <para>
/// 各ドットの代表色には、拡大されたブロックの左上の画素を使う。
/// ブロック内に代表色と異なる画素があるドットは不一致として数える。
/// 端数は、横余りは右端列・縦余りは下端行を切り詰め、切り詰めた分はドットに数えない。
/// </para>
/// </summary>
public static class DotAspectReducer
{
    /// <summary>
    /// <paramref name="pixels"/> は上端を先頭にし余白のない <c>bpp</c> バイトピクセルの配列で、長さは
    /// <c>width * height * bytesPerPixel</c> と一致しなければならない。
    /// </summary>
    public static DotAspectReduction Reduce(
        ReadOnlySpan<byte> pixels, int width, int height, int bytesPerPixel,
        int pixelPerDotX, int pixelPerDotY)
    {
        if (pixelPerDotX < 1)
        {
            throw new ArgumentException("pixelPerDotX must be >= 1.", nameof(pixelPerDotX));
        }
        if (pixelPerDotY < 1)
        {
            throw new ArgumentException("pixelPerDotY must be >= 1.", nameof(pixelPerDotY));
        }
        if (bytesPerPixel < 1)
        {
            throw new ArgumentException("bytesPerPixel must be >= 1.", nameof(bytesPerPixel));
        }
        // The product is computed in long so that a large width * height * bytesPerPixel cannot
        // wrap around and pass the check.
        if (width < 0 || height < 0 || pixels.Length != (long)width * height * bytesPerPixel)
        {
            throw new ArgumentException(
                $"pixels.Length ({pixels.Length}) must equal width*height*bytesPerPixel ({width}x{height}x{bytesPerPixel}).",
                nameof(pixels));
        }

        // 1×1 なら元画面のコピーだけを返す
        if (pixelPerDotX == 1 && pixelPerDotY == 1)
        {
            // Identity case: the pixels are copied, and the mismatch and dropped counts keep their
            // default of 0.
            return new DotAspectReduction
            {
                Pixels = pixels.ToArray(),
                Width = width,
                Height = height,
            };
        }

        // 切り詰めの段はドットを数えない
        var reducedWidth = width / pixelPerDotX;
        // Integer division drops partial blocks; for example, width 10 at pixelPerDotX 3 gives 3
        // dots and 1 dropped column.
        var reducedHeight = height / pixelPerDotY;
        var droppedColumnCount = width % pixelPerDotX;
        var droppedRowCount = height % pixelPerDotY;
        // If either axis holds no complete block there is nothing to sample, but the dropped
        // counts are still reported.
        if (reducedWidth == 0 || reducedHeight == 0)
        {
            return new DotAspectReduction
            {
                Pixels = [],
                Width = reducedWidth,
                Height = reducedHeight,
                DroppedColumnCount = droppedColumnCount,
                DroppedRowCount = droppedRowCount,
            };
        }

        var reducedPixels = new byte[reducedWidth * reducedHeight * bytesPerPixel];
        var sourceRowStride = width * bytesPerPixel;
        var stepBytes = pixelPerDotX * bytesPerPixel;
        var mismatchedDotCount = 0;
        var writeOffset = 0;
        for (var dotY = 0; dotY < reducedHeight; dotY++)
        {
            // Byte offset of the top row of this block row; source rows are width * bytesPerPixel
            // bytes apart.
            var groupTop = dotY * pixelPerDotY * sourceRowStride;
            for (var dotX = 0; dotX < reducedWidth; dotX++)
            {
                var groupLeft = groupTop + dotX * stepBytes;
                // The representative is a view into the source, not a copy, so comparisons in
                // IsMismatched read the original bytes.
                var representative = pixels.Slice(groupLeft, bytesPerPixel);
                representative.CopyTo(reducedPixels.AsSpan(writeOffset, bytesPerPixel));
                writeOffset += bytesPerPixel;

                // Counts dots, not pixels: a block with several differing pixels adds 1.
                if (IsMismatched(pixels, groupLeft, sourceRowStride, pixelPerDotX, pixelPerDotY, bytesPerPixel, representative))
                {
                    mismatchedDotCount++;
                }
            }
        }
        return new DotAspectReduction
        {
            Pixels = reducedPixels,
            Width = reducedWidth,
            Height = reducedHeight,
            MismatchedDotCount = mismatchedDotCount,
            DroppedColumnCount = droppedColumnCount,
            DroppedRowCount = droppedRowCount,
        };
    }

    /// <summary>
    /// Scans one block row by row and returns at the first pixel whose bytes differ from the
    /// representative; the representative compares equal to itself.
    /// </summary>
    private static bool IsMismatched(
        ReadOnlySpan<byte> pixels, int groupLeft, int rowStride,
        int countX, int countY, int bytesPerPixel, ReadOnlySpan<byte> representative)
    {
        for (var rowIndex = 0; rowIndex < countY; rowIndex++)
        {
            var rowOffset = groupLeft + rowIndex * rowStride;
            for (var columnIndex = 0; columnIndex < countX; columnIndex++)
            {
                // Compares all bytesPerPixel bytes, so with 4-byte pixels a difference in alpha
                // alone also counts as a mismatch.
                if (!pixels.Slice(rowOffset + columnIndex * bytesPerPixel, bytesPerPixel).SequenceEqual(representative))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
