/*
 * Shrinks an image whose dots were enlarged into blocks of pixelPerDotX×pixelPerDotY pixels back
 * to one pixel per dot, for any number of bytes per pixel. Reduce checks its arguments, takes the
 * top-left pixel of each full block as the dot, and uses IsMismatched to count blocks that are not
 * uniform. Columns and rows that do not fill a whole block are left out and their counts reported.
 */
namespace PSet.Core.Imaging;

// 原画をドット格子単位に縮小する純関数。
// 切り出し開始原点は (0,0) 固定。
public static class DotAspectReducer
{
    // 格子の左上の画素を代表色とし、格子内に異なる色が 1 つでもあれば不一致数に数える。格子に満たない右端の列・下端の行は捨てる。
    public static DotAspectReduction Reduce(ReadOnlySpan<byte> pixels, int width, int height, int bytesPerPixel, int pixelPerDotX, int pixelPerDotY)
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

        // 負の寸法と、寸法に合わない長さは受け付けない。
        if (width < 0 || height < 0 || pixels.Length != (long)width * height * bytesPerPixel)
        {
            throw new ArgumentException($"pixels.Length ({pixels.Length}) must equal width*height*bytesPerPixel ({width}x{height}x{bytesPerPixel}).", nameof(pixels));
        }

        // 1×1 はそのまま複製する。
        if (pixelPerDotX == 1 && pixelPerDotY == 1)
        {
            return new DotAspectReduction { Pixels = pixels.ToArray(), Width = width, Height = height };
        }

        // For example, width 10 with 3 pixels per dot gives 3 dots and 1 dropped column.
        int reducedWidth = width / pixelPerDotX;
        int reducedHeight = height / pixelPerDotY;
        int droppedColumnCount = width % pixelPerDotX;
        int droppedRowCount = height % pixelPerDotY;
        // A grid larger than the image gives empty pixels but still reports the zero size and the
        // leftovers; for example, width 2 with 3 per dot gives width 0 and 2 dropped columns.
        if (reducedWidth == 0 || reducedHeight == 0)
        {
            return new DotAspectReduction
            {
                Pixels = Array.Empty<byte>(),
                Width = reducedWidth,
                Height = reducedHeight,
                DroppedColumnCount = droppedColumnCount,
                DroppedRowCount = droppedRowCount,
            };
        }

        var output = new byte[reducedWidth * reducedHeight * bytesPerPixel];
        int srcRowStride = width * bytesPerPixel;
        int dotStride = pixelPerDotX * bytesPerPixel;
        int mismatchedDotCount = 0;
        int dst = 0;
        for (int ry = 0; ry < reducedHeight; ry++)
        {
            int rowGroupTop = ry * pixelPerDotY * srcRowStride;
            for (int rx = 0; rx < reducedWidth; rx++)
            {
                int groupLeft = rowGroupTop + rx * dotStride;
                // The block's top-left pixel is taken as the dot color whether or not the block is
                // uniform.
                ReadOnlySpan<byte> representative = pixels.Slice(groupLeft, bytesPerPixel);
                representative.CopyTo(output.AsSpan(dst, bytesPerPixel));
                dst += bytesPerPixel;
                // Counts dots, not pixels: a block with several stray pixels adds only 1.
                if (IsMismatched(pixels, groupLeft, srcRowStride, pixelPerDotX, pixelPerDotY, bytesPerPixel, representative))
                {
                    mismatchedDotCount++;
                }
            }
        }

        return new DotAspectReduction
        {
            Pixels = output,
            Width = reducedWidth,
            Height = reducedHeight,
            MismatchedDotCount = mismatchedDotCount,
            DroppedColumnCount = droppedColumnCount,
            DroppedRowCount = droppedRowCount,
        };
    }

    /// <summary>
    /// Compares every byte of each pixel against the representative, alpha included when present,
    /// and stops at the first difference; the representative's own position always matches.
    /// </summary>
    private static bool IsMismatched(ReadOnlySpan<byte> pixels, int groupLeft, int rowStride, int countX, int countY, int bytesPerPixel, ReadOnlySpan<byte> representative)
    {
        for (int py = 0; py < countY; py++)
        {
            int rowBase = groupLeft + py * rowStride;
            for (int px = 0; px < countX; px++)
            {
                ReadOnlySpan<byte> cell = pixels.Slice(rowBase + px * bytesPerPixel, bytesPerPixel);
                if (!cell.SequenceEqual(representative))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
