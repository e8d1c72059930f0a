/*
 * Copies or clears the pixels of one layer cel inside a rectangle, optionally limited by a
 * selection mask. ReadPixels and ReadWork return the two halves of a copy: palette indices with
 * work-pixel positions blanked to the pass-through index, and the work values themselves.
 * ClearRegion records pass-through writes through a StrokeShadowBuffer and returns the command
 * EndStroke builds.
 */
using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Editing;

public static class SelectionEditOperations
{
    /// <summary>Reads the palette indices inside the rectangle. Pixels outside the mask, and pixels that carry a
    /// work pixel, are written as the pass-through index (default 255).</summary>
    public static byte[] ReadPixels(DotLayer layer, int frameIndex, RectI rect) =>
        ReadPixels(layer, frameIndex, rect, mask: null);

    /// <summary>
    /// The cel is fetched through GetOrCreate, so an absent cel is created rather than skipped. The
    /// result is row-major with stride rect.Width, and rect must lie inside the buffer because
    /// coordinates are not clipped.
    /// </summary>
    public static byte[] ReadPixels(
        DotLayer layer,
        int frameIndex,
        RectI rect,
        ISelectionMask? mask,
        byte passThroughIndex = PixelBuffer.TransparentIndex)
    {
        var buffer = layer.Cels.GetOrCreate(frameIndex);
        var pixels = new byte[rect.Width * rect.Height];
        var work = buffer.Work;
        for (int yy = 0; yy < rect.Height; yy++)
        {
            for (int xx = 0; xx < rect.Width; xx++)
            {
                int absX = rect.Left + xx;
                int absY = rect.Top + yy;
                pixels[yy * rect.Width + xx] = mask is not null && !mask.Contains(absX, absY)
                    ? passThroughIndex
                    : buffer[absX, absY];
                // This runs after the mask test, so a work pixel forces the pass-through index
                // whether or not it is selected.
                if (work is not null && work[absY * buffer.Width + absX] != 0)
                {
                    pixels[yy * rect.Width + xx] = passThroughIndex;
                }
            }
        }

        return pixels;
    }

    /// <summary>The work-pixel half: <c>0</c> = no work pixel, otherwise the work index. <c>null</c> when neither
    /// the layer nor the selection has any, so the caller can skip the work half entirely.</summary>
    public static byte[]? ReadWork(DotLayer layer, int frameIndex, RectI rect, ISelectionMask? mask = null)
    {
        var buffer = layer.Cels.GetOrCreate(frameIndex);
        var work = buffer.Work;
        if (work is null)
        {
            return null;
        }

        // The sample array is allocated on the first selected nonzero work value. A rectangle with
        // no such value therefore returns null even when the buffer has a work array.
        byte[]? sample = null;
        for (int yy = 0; yy < rect.Height; yy++)
        {
            for (int xx = 0; xx < rect.Width; xx++)
            {
                int absX = rect.Left + xx;
                int absY = rect.Top + yy;
                if (mask is not null && !mask.Contains(absX, absY))
                {
                    continue;
                }

                byte value = work[absY * buffer.Width + absX];
                if (value == 0)
                {
                    continue;
                }

                sample ??= new byte[rect.Width * rect.Height];
                sample[yy * rect.Width + xx] = value;
            }
        }

        return sample;
    }

    public static PixelTileDiffCommand ClearRegion(DotLayer layer, int frameIndex, RectI rect, string label, byte passThroughIndex = PixelBuffer.TransparentIndex) =>
        ClearRegion(layer, frameIndex, rect, mask: null, label, passThroughIndex);

    /// <summary>If <paramref name="mask"/> is non-null, only pixels it contains are cleared — the same mask
    /// semantics as <c>ReadPixels</c>.</summary>
    public static PixelTileDiffCommand ClearRegion(
        DotLayer layer,
        int frameIndex,
        RectI rect,
        ISelectionMask? mask,
        string label,
        byte passThroughIndex = PixelBuffer.TransparentIndex)
    {
        // Each selected pixel is written with the pass-through index and a work value of 0, and
        // EndStroke then builds the command from the recorded writes.
        var shadow = new StrokeShadowBuffer(layer, frameIndex);
        for (int yy = 0; yy < rect.Height; yy++)
        {
            for (int xx = 0; xx < rect.Width; xx++)
            {
                int absX = rect.Left + xx;
                int absY = rect.Top + yy;
                if (mask is null || mask.Contains(absX, absY))
                {
                    shadow.Write(absX, absY, passThroughIndex, 0);
                }
            }
        }

        return shadow.EndStroke(label, layer.Id);
    }
}
