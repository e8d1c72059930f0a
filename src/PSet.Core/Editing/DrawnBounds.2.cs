/*
 * Finds the tightest rectangle around every pixel whose index differs from the pass-through index,
 * in one scan of the buffer's flat row-major data.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Editing;

public static class DrawnBounds
{
    public static RectI Compute(PixelBuffer buffer, byte passThroughIndex)
    {
        var width = buffer.Width;
        var data = buffer.Data;
        // Minimums start past the far edge and maximums at -1, so the first drawn pixel sets all
        // four.
        var minX = width;
        var minY = buffer.Height;
        var maxX = -1;
        var maxY = -1;

        for (var y = 0; y < buffer.Height; y++)
        {
            var rowOffset = y * width;
            for (var x = 0; x < width; x++)
            {
                if (data[rowOffset + x] == passThroughIndex)
                    continue;

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // maxX is still -1 only when nothing was drawn, giving Empty; a single dot at (3,5) yields
        // (3,5,1,1).
        if (maxX < minX)
            return RectI.Empty;

        return new RectI(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
}
