/*
 * Stores an arbitrary selection as a boolean mask cropped to the tight bounding box of its set
 * cells. The constructor scans the input mask over region, counts set cells and finds their
 * extents, then copies only that rectangle. Contains takes absolute coordinates, rejects anything
 * outside Bounds, then indexes the cropped mask.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Selection;

public sealed class BitmapSelection : ISelectionMask
{
    private readonly bool[] _mask;

    /// <summary>
    /// The mask is read row-major with stride region.Width, so it must hold at least Width*Height
    /// entries.
    /// </summary>
    public BitmapSelection(RectI region, bool[] mask)
    {
        // Extents are relative to region; the sentinels let the first set cell overwrite all four.
        int left = int.MaxValue,
            top = int.MaxValue,
            right = int.MinValue,
            bottom = int.MinValue,
            count = 0;

        for (int y = 0; y < region.Height; y++)
        {
            int row = y * region.Width;

            for (int x = 0; x < region.Width; x++)
                if (mask[row + x])
                {
                    count++;

                    if (x < left)
                        left = x;

                    if (x > right)
                        right = x;

                    if (y < top)
                        top = y;

                    if (y > bottom)
                        bottom = y;
                }
        }

        DotCount = count;
        if (count == 0)
        {
            Bounds = RectI.Empty;
            _mask = [];

            return;
        }

        // For example, a region at (10,20) with set cells in columns 2..4 of row 1 gives bounds
        // (12,21) of size 3x1.
        RectI trimmed = new(region.Left + left, region.Top + top, right - left + 1, bottom - top + 1);
        Bounds = trimmed;
        _mask = new bool[trimmed.Width * trimmed.Height];

        for (int y = 0; y < trimmed.Height; y++)
        {
            int sourceRow = (top + y) * region.Width + left,
                targetRow = y * trimmed.Width;

            for (int x = 0; x < trimmed.Width; x++)
                _mask[targetRow + x] = mask[sourceRow + x];
        }
    }

    public RectI Bounds { get; }

    public int DotCount { get; }

    public bool IsEmpty => DotCount == 0;

    public bool Contains(int dx, int dy) => dx >= Bounds.Left
        && dx < Bounds.Right
        && dy >= Bounds.Top
        && dy < Bounds.Bottom
        && _mask[(dy - Bounds.Top) * Bounds.Width + (dx - Bounds.Left)];
}
