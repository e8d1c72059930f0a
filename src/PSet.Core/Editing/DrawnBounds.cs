/*
 * Returns the smallest rectangle holding every content pixel of a cel, or RectI.Empty when the cel
 * has none.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Editing;

/// <summary>
/// Scans for the bounding box of drawn pixels: those that differ from the pass-through index or carry a work pixel.
/// </summary>
public static class DrawnBounds
{
    public static RectI Compute(PixelBuffer buffer, byte passThroughIndex)
    {
        int width = buffer.Width;
        var data = buffer.Data;
        var work = buffer.Work;

        // Minimums start past the far edge and maximums at -1, so with no content maxX stays below
        // minX and the Empty branch is taken.
        int minX = width;
        int minY = buffer.Height;
        int maxX = -1;
        int maxY = -1;

        for (int y = 0; y < buffer.Height; y++)
        {
            int rowBase = y * width;
            for (int x = 0; x < width; x++)
            {
                bool isContent = data[rowBase + x] != passThroughIndex
                    || work is not null && work[rowBase + x] != 0;
                if (!isContent)
                {
                    continue;
                }

                if (x < minX)
                {
                    minX = x;
                }

                if (x > maxX)
                {
                    maxX = x;
                }

                if (y < minY)
                {
                    minY = y;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }
        }

        // Width and height are inclusive: content at (2,1) and (4,3) gives a rectangle at (2,1) of
        // size 3 by 3.
        return maxX >= minX ? new RectI(minX, minY, maxX - minX + 1, maxY - minY + 1) : RectI.Empty;
    }
}
