using System;
using System.Collections.Generic;
using PSet.Core.Geometry;

namespace PSet.Core.Editing;

/// <summary>Line rasterization (Bresenham). Determinism: same
/// (from,to) -> always the exact same point sequence (fixed loop code, no random access /
/// floating point / PRNG).</summary>
public static class LineRasterizer
{
    /// <summary>Bresenham line rasterization between 2 points (inclusive), both endpoints included.</summary>
    public static IEnumerable<PointI> Rasterize(PointI from, PointI to)
    {
        int x0 = from.X, y0 = from.Y, x1 = to.X, y1 = to.Y;
        int dx = Math.Abs(x1 - x0);
        int sx = x0 < x1 ? 1 : -1;
        // dy is kept negative so one error term serves both axes; e2 can pass both tests, giving a
        // diagonal step.
        int dy = -Math.Abs(y1 - y0);
        int sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;

        while( true )
        {
            yield return new PointI(x0, y0);
            // Tested after the yield so the endpoint is emitted; from == to yields exactly one
            // point.
            if( x0 == x1 && y0 == y1 ) yield break;
            int e2 = 2 * err;
            if( e2 >= dy )
            {
                err += dy;
                x0 += sx;
            }
            if( e2 <= dx )
            {
                err += dx;
                y0 += sy;
            }
        }
    }
}
