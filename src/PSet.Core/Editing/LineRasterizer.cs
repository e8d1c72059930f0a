/*
 * Yields the cells of a straight line from one point to another, both endpoints included, lazily.
 */
using System;
using System.Collections.Generic;
using PSet.Core.Geometry;

namespace PSet.Core.Editing;

/// <summary>
/// Integer Bresenham line, including both endpoints.
/// </summary>
public static class LineRasterizer
{
    public static IEnumerable<PointI> Rasterize(PointI from, PointI to)
    {
        int x0 = from.X;
        int y0 = from.Y;
        int x1 = to.X;
        int y1 = to.Y;

        int dx = Math.Abs(x1 - x0);
        int sx = x0 < x1 ? 1 : -1;
        // dy is kept negative so that err = dx + dy balances both axes, and when e2 passes both
        // tests x and y step together as a diagonal move. For example, (0,0) to (3,1) yields
        // (0,0), (1,0), (2,1) and (3,1).
        int dy = -Math.Abs(y1 - y0);
        int sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;

        while (true)
        {
            yield return new PointI(x0, y0);
            // Equal endpoints yield that single point.
            if (x0 == x1 && y0 == y1)
            {
                yield break;
            }

            int e2 = 2 * err;
            if (e2 >= dy)
            {
                err += dy;
                x0 += sx;
            }

            if (e2 <= dx)
            {
                err += dx;
                y0 += sy;
            }
        }
    }
}
