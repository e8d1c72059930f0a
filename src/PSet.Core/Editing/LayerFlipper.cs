/*
 * Mirrors cells of one layer cel by swapping pairs across the centre line of a bounding rectangle,
 * recording each change through a StrokeShadowBuffer. Flip first picks the rectangle and turns the
 * selection into a boolean stencil over it. It then walks half the columns or rows and calls Swap
 * for each mirrored pair. It returns the command from EndStroke, or null when the rectangle is
 * empty.
 */
using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Editing;

/// <summary>
/// Flips one layer's own pixel buffer in place, horizontally or vertically, within the selection or the drawn bounds.
/// </summary>
public static class LayerFlipper
{
    public static PixelTileDiffCommand? Flip(
        DotLayer layer,
        int frameIndex,
        FlipDirection direction,
        ISelectionMask? selection,
        byte passThroughIndex,
        string label)
    {
        var buffer = layer.Cels.GetOrCreate(frameIndex);
        RectI bounds;
        if (selection is not null && !selection.IsEmpty)
        {
            // The selection bounds are clipped to the buffer, so the stencil and the swaps stay
            // inside the cel.
            bounds = selection.Bounds.Intersect(new RectI(0, 0, buffer.Width, buffer.Height));
        }
        else
        {
            // An empty selection counts as no selection. Clearing it here makes the stencil step
            // below skip.
            selection = null;
            bounds = DrawnBounds.Compute(buffer, passThroughIndex);
        }

        if (bounds.IsEmpty)
        {
            return null;
        }

        int boundsWidth = bounds.Width;
        bool[]? mask = null;
        if (selection is not null)
        {
            // The stencil is row-major over bounds with stride boundsWidth, so Contains is called
            // once per cell rather than once per pair lookup.
            var stencil = new bool[boundsWidth * bounds.Height];
            for (int py = 0; py < bounds.Height; py++)
            {
                for (int px = 0; px < boundsWidth; px++)
                {
                    stencil[py * boundsWidth + px] = selection.Contains(bounds.Left + px, bounds.Top + py);
                }
            }

            mask = stencil;
        }

        var shadow = new StrokeShadowBuffer(layer, frameIndex);
        if (direction == FlipDirection.Horizontal)
        {
            // Integer halving leaves the middle column of an odd width in place. For example,
            // width 5 gives half 2, which swaps columns 0 with 4 and 1 with 3.
            int half = boundsWidth / 2;
            for (int py = 0; py < bounds.Height; py++)
            {
                int rowBase = py * boundsWidth;
                for (int px = 0; px < half; px++)
                {
                    int mirrored = boundsWidth - 1 - px;
                    // A pair is swapped only when both cells are selected, so a cell whose mirror
                    // lies outside the selection keeps its value.
                    if (mask is null || (mask[rowBase + px] && mask[rowBase + mirrored]))
                    {
                        Swap(buffer, shadow, bounds.Left + px, bounds.Top + py, bounds.Left + mirrored, bounds.Top + py);
                    }
                }
            }
        }
        else
        {
            int half = bounds.Height / 2;
            for (int py = 0; py < half; py++)
            {
                int mirrored = bounds.Height - 1 - py;
                for (int px = 0; px < boundsWidth; px++)
                {
                    if (mask is null || (mask[py * boundsWidth + px] && mask[mirrored * boundsWidth + px]))
                    {
                        Swap(buffer, shadow, bounds.Left + px, bounds.Top + py, bounds.Left + px, bounds.Top + mirrored);
                    }
                }
            }
        }

        return shadow.EndStroke(label, layer.Id);
    }

    /// <summary>
    /// Each cell belongs to exactly one pair, so reading buffer here sees the original values
    /// regardless of earlier swaps. Pairs whose palette and work values are both equal are skipped
    /// and add no write to the stroke.
    /// </summary>
    private static void Swap(
        PixelBuffer buffer,
        StrokeShadowBuffer shadow,
        int ax,
        int ay,
        int bx,
        int by)
    {
        byte paletteA = buffer[ax, ay];
        byte paletteB = buffer[bx, by];
        byte workA = buffer.GetWork(ax, ay);
        byte workB = buffer.GetWork(bx, by);

        if (paletteA == paletteB && workA == workB)
        {
            return;
        }

        shadow.Write(ax, ay, paletteB, workB);
        shadow.Write(bx, by, paletteA, workA);
    }
}
