/*
 * Turns a region of an indexed PixelBuffer into packed BGRA bytes, row by row, with frame indices
 * colored through the palette LUT. When the buffer carries a work plane, a nonzero work value
 * overrides the frame index at that pixel and takes its color from the LUT's work table instead.
 */
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;
using System.Windows;

namespace PSet.App.Imaging;

/// <summary>
/// Converts an indexed composite into BGRA through a <see cref="PaletteLut"/>. The indexed buffer is
/// carried through composite/transform/display and converted to screen colors only at display.
/// </summary>
internal static class IndexBufferBgraConverter
{
    /// <summary>
    /// Work values start at 1, so value 1 maps to work table entry 0.
    /// </summary>
    private const int WorkNumberBase = 1; // BrushAction.WorkNumber(index) = index + WorkNumberBase
    private const int BytesPerPixel = 4;

    /// <summary>
    /// Converts the <paramref name="rect"/> region of <paramref name="source"/> (clip coordinates) into
    /// straight-alpha BGRA written to <paramref name="destination"/> (row-major, rect-sized). Work
    /// indices resolve through <see cref="PaletteLut.WorkTable"/>; frame indices through the palette.
    /// </summary>
    public static void Convert(PixelBuffer source, PaletteLut lut, RectI rect, byte[] destination)
    {
        // Destination rows are packed at the rect width, whatever the source width.
        int rowStride = rect.Width * BytesPerPixel;
        byte[]? work = source.Work;

        // With no work plane, every pixel takes the palette path and skips the per-pixel work
        // check.
        if (work is null)
        {
            for (int y = 0; y < rect.Height; y++)
            {
                int srcY = rect.Top + y;
                int dstRow = y * rowStride;
                for (int x = 0; x < rect.Width; x++)
                {
                    int srcX = rect.Left + x;
                    // Source reads use frame coordinates. rect.Left and rect.Top shift the
                    // destination's origin into the source.
                    byte index = source[srcX, srcY];
                    var (b, g, r, a) = lut[index];

                    int o = dstRow + x * BytesPerPixel;
                    destination[o] = b;
                    destination[o + 1] = g;
                    destination[o + 2] = r;
                    destination[o + 3] = a;
                }
            }
        }
        else
        {
            // Composite-side resolution: a positive Work wins, else the frame index resolves.
            // Work index 0 takes the frame path.
            ReadOnlySpan<byte> workTable = lut.WorkTable;
            int frameWidth = source.Width;
            for (int y = 0; y < rect.Height; y++)
            {
                int srcY = rect.Top + y;
                int dstRow = y * rowStride;
                for (int x = 0; x < rect.Width; x++)
                {
                    int srcX = rect.Left + x;
                    int o = dstRow + x * BytesPerPixel;
                    // The work plane is row-major over the full frame width, so rect coordinates
                    // are offset into the whole frame here.
                    byte workIndex = work[srcY * frameWidth + srcX];
                    if (workIndex != 0)
                    {
                        // Each work table entry is four bytes in B, G, R, A order. For example,
                        // work value 3 reads bytes 8 to 11.
                        int t = (workIndex - WorkNumberBase) * BytesPerPixel;
                        destination[o] = workTable[t];
                        destination[o + 1] = workTable[t + 1];
                        destination[o + 2] = workTable[t + 2];
                        destination[o + 3] = workTable[t + 3];
                    }
                    else
                    {
                        var (b, g, r, a) = lut[source[srcX, srcY]];
                        destination[o] = b;
                        destination[o + 1] = g;
                        destination[o + 2] = r;
                        destination[o + 3] = a;
                    }
                }
            }
        }
    }
}
