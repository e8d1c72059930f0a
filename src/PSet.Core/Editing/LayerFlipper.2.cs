using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Editing;

/// <summary>DOC-06 7.4 — flips pixel art in place + undo support. Selection-aware: with a non-empty
/// selection only the selection bounds are flipped, and a mirrored pixel pair is swapped only when both
/// positions lie inside the selection; without one, the drawn bounds of the cel are flipped.</summary>
public static class LayerFlipper
{
    public static PixelTileDiffCommand? Flip(DotLayer layer, int frameIndex, FlipDirection direction, ISelectionMask? selection, byte passThroughIndex, string label)
    {
        PixelBuffer buffer = layer.Cels.GetOrCreate(frameIndex);

        RectI area;
        if( selection is not null && !selection.IsEmpty )
        {
            // Clamp to the canvas so selection bounds reaching past the buffer never index outside
            // it.
            area = selection.Bounds.Intersect(new RectI(0, 0, buffer.Width, buffer.Height));
        }
        else
        {
            selection = null; // no usable selection -> flip the drawn bounds, no mask needed at all.
            area = DrawnBounds.Compute(buffer, passThroughIndex);
        }
        if( area.IsEmpty ) return null; // nothing to flip: don't register an empty undo entry.

        int W = area.Width;

        bool[]? inside = null;
        if( selection is not null )
        {
            // Membership grid local to the area (W x Height, row-major), built once so the swap
            // loops don't query the mask twice per pair.
            inside = new bool[W * area.Height];
            for( int y = 0; y < area.Height; y++ )
            {
                for( int x = 0; x < W; x++ )
                {
                    inside[y * W + x] = selection.Contains(area.Left + x, area.Top + y);
                }
            }
        }

        var shadow = new StrokeShadowBuffer(layer, frameIndex);

        if( direction == FlipDirection.Horizontal )
        {
            // For odd widths the middle column maps onto itself and is skipped, e.g. W=5 swaps
            // columns 0<->4 and 1<->3.
            int half = W / 2;
            for( int ly = 0; ly < area.Height; ly++ )
            {
                int rowBase = ly * W;
                for( int j = 0; j < half; j++ )
                {
                    int mj = W - 1 - j;
                    // A pair is swapped only when both ends are selected, so pixels never move
                    // across the selection edge.
                    if( inside is null || (inside[rowBase + j] && inside[rowBase + mj]) )
                    {
                        Swap(buffer, shadow, area.Left + j, area.Top + ly, area.Left + mj, area.Top + ly);
                    }
                }
            }
        }
        else
        {
            int H = area.Height;
            // Same as the horizontal case: with an odd height the middle row stays put.
            int half = H / 2;
            for( int i = 0; i < half; i++ )
            {
                int mi = H - 1 - i;
                for( int lx = 0; lx < W; lx++ )
                {
                    if( inside is null || (inside[i * W + lx] && inside[mi * W + lx]) )
                    {
                        Swap(buffer, shadow, area.Left + lx, area.Top + i, area.Left + lx, area.Top + mi);
                    }
                }
            }
        }

        return shadow.EndStroke(label, layer.Id); // null if nothing actually changed.
    }

    private static void Swap(PixelBuffer buffer, StrokeShadowBuffer shadow, int ax, int ay, int bx, int by)
    {
        // Both values are read before either write, so the second write does not see the first.
        byte a = buffer[ax, ay];
        byte b = buffer[bx, by];
        if( a == b ) return; // both identical: registering the swap is pointless.
        // Writes go through the shadow so the undo entry records both positions.
        shadow.Write(ax, ay, b);
        shadow.Write(bx, by, a);
    }
}
