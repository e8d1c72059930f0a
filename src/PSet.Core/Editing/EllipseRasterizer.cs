/*
 * Yields the cells of an ellipse outline fitted to a rectangle, lazily as PointI values.
 * RasterizeOutline handles empty, single-cell, single-row and single-column rectangles itself. It
 * passes every other rectangle, as inclusive corner cells, to RasterizeInscribed. That method
 * steps an integer error term through one quadrant and mirrors each step to all four.
 */
using System;
using System.Collections.Generic;
using PSet.Core.Geometry;

namespace PSet.Core.Editing;

/// <summary>
/// Integer midpoint (Bresenham) ellipse outline, emitted as cell positions.
/// </summary>
public static class EllipseRasterizer
{
    /// <summary>
    /// The inscribed ellipse's outline cells within <paramref name="bounds"/>. One-row or one-column bounds yield the
    /// straight run of cells.
    /// </summary>
    public static IEnumerable<PointI> RasterizeOutline(RectI bounds)
    {
        int width = bounds.Width;
        int height = bounds.Height;
        // A zero or negative size yields no cells.
        if (width is <= 0 || height is <= 0)
        {
            yield break;
        }

        if (width == 1 && height == 1)
        {
            yield return new PointI(bounds.X, bounds.Y);
            yield break;
        }

        if (height == 1)
        {
            for (int x = bounds.X; x < bounds.X + width; x++)
            {
                yield return new PointI(x, bounds.Y);
            }

            yield break;
        }

        if (width == 1)
        {
            for (int y = bounds.Y; y < bounds.Y + height; y++)
            {
                yield return new PointI(bounds.X, y);
            }

            yield break;
        }

        foreach (var point in RasterizeInscribed(bounds.X, bounds.Y, bounds.X + width - 1, bounds.Y + height - 1))
        {
            yield return point;
        }
    }

    /// <summary>
    /// Plots all four quadrants' mirrored cells per step, so a cell may be emitted more than once.
    /// </summary>
    private static IEnumerable<PointI> RasterizeInscribed(int x0, int y0, int x1, int y1)
    {
        // a and b are the width and height minus one. Using long keeps products such as 4*a*b*b
        // from overflowing int on large rectangles.
        long a = Math.Abs(x1 - x0);
        long b = Math.Abs(y1 - y0);
        // b1 holds the parity of b, which decides whether the ellipse has one centre row or two.
        long b1 = b & 1;

        long dx = 4 * (1 - a) * b * b;
        long dy = 4 * (b1 + 1) * a * a;
        long err = dx + dy + (b1 * a * a);

        if (x0 > x1)
        {
            x0 = x1;
            x1 += (int)a;
        }

        if (y0 > y1)
        {
            y0 = y1;
        }

        // y0 and y1 start at the centre row or rows. For a 4-high rectangle at y 0, b is 3, so y0
        // becomes 2 and y1 becomes 1. For a 3-high one, b is 2 and both become 1.
        y0 += (int)((b + 1) / 2);
        y1 = y0 - (int)b1;

        // From here on, a holds 8a² and b1 holds 8b², the amounts by which dy and dx grow on each
        // step.
        a *= 8 * a;
        b1 = 8 * b * b;

        // Each pass emits the four mirrored cells, then moves outward in y, inward in x, or both,
        // depending on the doubled error.
        do
        {
            yield return new PointI(x1, y0);
            yield return new PointI(x0, y0);
            yield return new PointI(x0, y1);
            yield return new PointI(x1, y1);

            long e2 = 2 * err;
            if (e2 <= dy)
            {
                y0++;
                y1--;
                dy += a;
                err += dy;
            }

            if (e2 >= dx || 2 * err > dy)
            {
                x0++;
                x1--;
                dx += b1;
                err += dx;
            }
        }
        while (x0 <= x1);

        // Early termination — typical for a flat ellipse: fill the tail in y-direction.
        while (y0 - y1 < b)
        {
            // x0 - 1 and x1 + 1 are the columns at which the main loop stopped, because it ends
            // once x0 has passed x1.
            yield return new PointI(x0 - 1, y0);
            yield return new PointI(x1 + 1, y0);
            y0++;

            yield return new PointI(x0 - 1, y1);
            yield return new PointI(x1 + 1, y1);
            y1--;
        }
    }
}
