using PSet.Core.Geometry;

namespace PSet.Core.Editing;

/// <summary>
/// Bresenham midpoint *outline* ellipse on pixel centres (FR-EDIT-04), plotted
/// inside a bounding rectangle.
/// </summary>
public static class EllipseRasterizer
{
    /// <summary>
    /// Plots the ellipse outline inscribed in <paramref name="bounds"/>.
    /// Degenerate bounds (width or height &lt;= 0) yield nothing. One-pixel-wide or
    /// -tall bounds plot that single dot / line.
    /// </summary>
    public static IEnumerable<PointI> RasterizeOutline(RectI bounds)
    {
        var width = bounds.Width;
        var height = bounds.Height;
        // Zero or negative sizes yield no points.
        if (width <= 0 || height <= 0)
            yield break;

        if (width == 1 && height == 1)
        {
            yield return new PointI(bounds.X, bounds.Y);
            yield break;
        }

        // Single-row and single-column bounds are plotted as straight lines instead of going
        // through the midpoint loop.
        if (height == 1)
        {
            for (var x = bounds.X; x < bounds.X + width; x++)
                yield return new PointI(x, bounds.Y);
            yield break;
        }

        if (width == 1)
        {
            for (var y = bounds.Y; y < bounds.Y + height; y++)
                yield return new PointI(bounds.X, y);
            yield break;
        }

        // Inclusive plot bounds: the ellipse spans the inscribed frame.
        foreach (var point in RasterizeInscribed(bounds.X, bounds.Y, bounds.X + width - 1, bounds.Y + height - 1))
            yield return point;
    }

    private static IEnumerable<PointI> RasterizeInscribed(int x0, int y0, int x1, int y1)
    {
        // Terms such as 4(1-a)b² exceed int range at moderate sizes (a = b = 1000 gives about
        // 4e9), so the arithmetic is done in long.
        long a = Math.Abs(x1 - x0);
        long b = Math.Abs(y1 - y0);
        var b1 = b & 1L;
        // error at step 1 / vertical error++ at step 1
        long dx = 4L * (1L - a) * b * b;
        long dy = 4L * (b1 + 1L) * a * a;
        long err = dx + dy + b1 * a * a;

        if (x0 > x1) { x0 = x1; x1 += (int)a; }     // if called with swapped points
        if (y0 > y1) y0 = y1;                       // .. exchange them
        // Starts at the vertical centre. With y0 = 0 and b = 3, y0 becomes 2 and y1 becomes 1, so
        // odd b starts on two rows.
        y0 += (int)((b + 1L) / 2L);
        y1 = y0 - (int)b1;                          // starting pixel
        // From here on, a and b1 hold the per-step increments 8a² and 8b².
        a *= 8L * a; b1 = 8L * b * b;

        do
        {
            // Four mirrored points per step; where they coincide at the extremes, the same point
            // is yielded more than once.
            yield return new PointI(x1, y0);  // I. Quadrant
            yield return new PointI(x0, y0);  // II. Quadrant
            yield return new PointI(x0, y1);  // III. Quadrant
            yield return new PointI(x1, y1);  // IV. Quadrant
            var e2 = 2L * err;
            if (e2 <= dy)
            {
                // y step
                y0++; y1--; err += dy += a;
            }
            if (e2 >= dx || 2L * err > dy)
            {
                // x step
                x0++; x1--; err += dx += b1;
            }
        }
        while (x0 <= x1);

        // Flat ellipses can end the loop before the vertical extent is reached, so the remaining
        // tip rows are plotted here.
        while (y0 - y1 < b) // too early stop of flat ellipses
        {
            yield return new PointI(x0 - 1, y0); // complete tip of ellipse
            yield return new PointI(x1 + 1, y0);
            y0++;
            yield return new PointI(x0 - 1, y1);
            yield return new PointI(x1 + 1, y1);
            y1--;
        }
    }
}
