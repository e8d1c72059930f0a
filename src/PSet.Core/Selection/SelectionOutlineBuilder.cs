/*
 * Builds a selection outline as unit-length segments on pixel corners, one for each edge between a
 * selected pixel and an unselected neighbour.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Selection;

public static class SelectionOutlineBuilder
{
    public static IReadOnlyList<(PointI Start, PointI End)> Build(ISelectionMask mask)
    {
        if (mask.IsEmpty)
            return [];

        RectI bounds = mask.Bounds;
        // Capacity is sized to the bounds area; interior pixels add no segments.
        List<(PointI, PointI)> segments = new(bounds.Width * bounds.Height);

        for (int y = bounds.Top; y < bounds.Bottom; y++)
        for (int x = bounds.Left; x < bounds.Right; x++)
        {
            if (!mask.Contains(x, y))
                continue;

            // Both mask types here answer false outside their bounds, so edge pixels always emit.
            // Segments are not joined, so a 2x1 selection yields six.
            if (!mask.Contains(x, y - 1))
                segments.Add((new PointI(x, y), new PointI(x + 1, y)));

            if (!mask.Contains(x, y + 1))
                segments.Add((new PointI(x, y + 1), new PointI(x + 1, y + 1)));

            if (!mask.Contains(x - 1, y))
                segments.Add((new PointI(x, y), new PointI(x, y + 1)));

            if (!mask.Contains(x + 1, y))
                segments.Add((new PointI(x + 1, y), new PointI(x + 1, y + 1)));
        }

        return segments;
    }
}
