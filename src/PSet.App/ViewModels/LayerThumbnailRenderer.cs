/*
 * Turns layers into small frozen WPF bitmaps for the layer panel. Dot layers are converted from
 * palette indices to BGRA, and reference layers use their decoded BGRA directly. Both are then
 * nearest-neighbor shrunk so the longer displayed side becomes 32 pixels. Pixels with zero alpha
 * are replaced by a checkerboard or a solid color, so they become opaque. Render picks the path by
 * node type and, for a layer disabled at the frame, draws a red diagonal on top.
 * RenderCelAtDotResolution skips the shrink and keeps one output pixel per cel dot.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;

namespace PSet.App.ViewModels;

internal static class LayerThumbnailRenderer
{
    /// <summary>
    /// Target length in pixels of a thumbnail's longer displayed side; the shorter side is scaled
    /// by the same factor, rounded, and never drops below 1.
    /// </summary>
    public const int Size = 32;
    private const int DisabledMarkThickness = 2;
    private const int ThumbnailCheckerCellPixels = 4;
    private const int CheckerCellDots = 4;

    public static ImageSource? Render(
        LayerNode node,
        int frameIndex,
        Palette palette,
        bool isDisabledAtFrame,
        DotAspect aspect,
        bool useChecker,
        Rgb24 solidBackground,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        WorkPalette? workPalette = null)
    {
        // Node types other than dot and reference layers yield null, so the caller gets no
        // thumbnail for them.
        ImageSource? result = node switch
        {
            DotLayer dot => RenderDotLayer(dot, frameIndex, palette, aspect, useChecker, solidBackground, passThroughIndex, workPalette),
            ReferenceLayer reference => RenderReferenceLayer(reference, useChecker, solidBackground),
            _ => null,
        };
        // The disabled mark is drawn only on a produced thumbnail; a null result stays null even
        // when the layer is disabled at this frame.
        if (result is not null && isDisabledAtFrame)
        {
            return OverlayDisabledMark(result);
        }
        return result;
    }

    /// <summary>
    /// Renders one cel at 1:1 canvas dot resolution for the small front-most floating swatch.
    /// </summary>
    public static ImageSource? RenderCelAtDotResolution(
        DotLayer dot,
        int frameIndex,
        Palette palette,
        bool useChecker,
        Rgb24 solidBackground,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        WorkPalette? workPalette = null)
    {
        // A missing cel at this frame means no swatch at all, unlike RenderDotLayer, which still
        // draws an empty background footprint.
        if (!dot.Cels.TryGet(frameIndex, out var cel)) return null;
        byte[] bgra = BuildCelBgra(cel, palette, passThroughIndex, workPalette);
        FillTransparentWithBackground(bgra, cel.Width, cel.Height, useChecker, solidBackground, CheckerCellDots);
        var bitmap = new WriteableBitmap(cel.Width, cel.Height, 96, 96, PixelFormats.Bgra32, null);
        // Stride is width times 4 because Bgra32 packs four bytes per pixel and the buffer has no
        // row padding.
        bitmap.WritePixels(new Int32Rect(0, 0, cel.Width, cel.Height), bgra, cel.Width * 4, 0);
        // Freezing makes the bitmap immutable so WPF can share it freely, including across
        // threads.
        bitmap.Freeze();
        return bitmap;
    }

    private static ImageSource RenderDotLayer(
        DotLayer dot,
        int frameIndex,
        Palette palette,
        DotAspect aspect,
        bool useChecker,
        Rgb24 solidBackground,
        byte passThroughIndex,
        WorkPalette? workPalette)
    {
        int width = dot.Cels.Width;
        int height = dot.Cels.Height;
        byte[] bgra = dot.Cels.TryGet(frameIndex, out var cel)
            ? BuildCelBgra(cel, palette, passThroughIndex, workPalette)
            : new byte[width * height * 4]; // all-transparent, but its bounds still drive the thumbnail footprint.
        // Aspect scales stretch the display footprint, not the source: a 32x32 cel with
        // DisplayScaleX 2 displays as 64x32 and becomes a 32x16 thumbnail.
        var metrics = AspectMetrics.For(aspect);
        return DownsampleToThumbnail(bgra, width, height, metrics.DisplayScaleX, metrics.DisplayScaleY, useChecker, solidBackground);
    }

    // Thumbnail transparent pixels follow the same background setting as the canvas (checker vs solid).
    // The checker cell parameter lets the small front-most mini-swatch reuse this path instead of
    // duplicating it; the layer-panel thumbnail keeps the default 4-pixel cell.
    private static void FillTransparentWithBackground(byte[] bgra, int width, int height, bool useChecker, Rgb24 solidBackground, int checkerCell = ThumbnailCheckerCellPixels)
    {
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int p = (y * width + x) * 4;
                // Only alpha exactly 0 is replaced; partly transparent pixels, which reference
                // images can contain, keep their color and alpha.
                if (bgra[p + 3] == 0)
                {
                    byte b, g, r;
                    if (useChecker)
                    {
                        // Cells alternate by the parity of cell column plus cell row: with 4-pixel
                        // cells, pixel (5,0) lies in cell (1,0), which is odd, so it gets gray
                        // 204, while (0,0) gets white 255.
                        byte v = ((x / checkerCell + y / checkerCell) & 1) == 0 ? (byte)255 : (byte)204;
                        r = g = b = v;
                    }
                    else
                    {
                        b = solidBackground.B; g = solidBackground.G; r = solidBackground.R;
                    }
                    bgra[p] = b; bgra[p + 1] = g; bgra[p + 2] = r; bgra[p + 3] = 255;
                }
            }
        }
    }

    private static byte[] BuildCelBgra(PixelBuffer cel, Palette palette, byte passThroughIndex, WorkPalette? workPalette)
    {
        PaletteEntry[] entries = palette.Entries;
        var bgra = new byte[cel.Width * cel.Height * 4];
        // When a work palette is attached, its colors override the palette colors at this thumbnail draw.
        byte[]? work = workPalette is not null ? cel.Work : null;
        for (int y = 0; y < cel.Height; y++)
        {
            for (int x = 0; x < cel.Width; x++)
            {
                byte idx = cel[x, y];
                int p = (y * cel.Width + x) * 4;
                if (work is not null)
                {
                    // The work buffer uses the same row-major layout as the cel; 0 means no
                    // override, and value w selects work palette entry w-1, so w = 3 reads
                    // Entries[2].
                    byte w = work[y * cel.Width + x];
                    if (w != 0)
                    {
                        Rgb24 c = workPalette!.Entries[w - 1].Color;
                        bgra[p] = c.B; bgra[p + 1] = c.G; bgra[p + 2] = c.R; bgra[p + 3] = 255;
                        continue;
                    }
                }
                // The pass-through test comes after the work override, so a work color still shows
                // on a pass-through dot.
                if (idx == passThroughIndex)
                {
                    continue; // already transparent (0,0,0,0)
                }
                // Every other index reads its palette color directly and is drawn fully opaque.
                Rgb24 color = entries[idx].Color;
                bgra[p] = color.B; bgra[p + 1] = color.G; bgra[p + 2] = color.R; bgra[p + 3] = 255;
            }
        }
        return bgra;
    }

    private static ImageSource RenderReferenceLayer(ReferenceLayer reference, bool useChecker, Rgb24 solidBackground)
    {
        DecodedImage source = reference.Source;
        // Reference images are downsampled from their decoded pixels with no aspect stretch.
        return DownsampleToThumbnail(source.Bgra, source.Width, source.Height, 1.0, 1.0, useChecker, solidBackground);
    }

    // Nearest-neighbor downsample into the uniform 32px thumbnail. Display-space footprint is
    // src * displayScale; the longest display side is scaled to 32px, so the thumbnail keeps the
    // layer's displayed proportions.
    // Transparent pixels show the configured background (checker or solid) instead of plain white.
    private static WriteableBitmap DownsampleToThumbnail(byte[] src, int srcWidth, int srcHeight, double displayScaleX, double displayScaleY, bool useChecker, Rgb24 solidBackground)
    {
        double displayWidth = srcWidth * displayScaleX;
        double displayHeight = srcHeight * displayScaleY;
        // Example: a 64x32 display footprint gives scale 0.5, so the thumbnail is 32x16.
        double scale = Size / Math.Max(displayWidth, displayHeight);
        int dstWidth = Math.Max(1, (int)Math.Round(displayWidth * scale));
        int dstHeight = Math.Max(1, (int)Math.Round(displayHeight * scale));

        var dst = new byte[dstWidth * dstHeight * 4];
        for (int y = 0; y < dstHeight; y++)
        {
            // Each destination row samples source row floor(y*srcHeight/dstHeight): when 64 rows
            // are shrunk to 32, row 5 reads source row 10, and Min clamps to the last row.
            int sy = Math.Min(srcHeight - 1, (y * srcHeight) / dstHeight);
            int rowBase = sy * srcWidth;
            int dstRowBase = y * dstWidth;
            for (int x = 0; x < dstWidth; x++)
            {
                int sx = Math.Min(srcWidth - 1, (x * srcWidth) / dstWidth);
                int si = (rowBase + sx) * 4;
                int di = (dstRowBase + x) * 4;
                dst[di] = src[si]; dst[di + 1] = src[si + 1]; dst[di + 2] = src[si + 2]; dst[di + 3] = src[si + 3];
            }
        }

        // The background is filled after downsampling, so checker cells are measured in thumbnail
        // pixels rather than source dots.
        FillTransparentWithBackground(dst, dstWidth, dstHeight, useChecker, solidBackground);

        var bitmap = new WriteableBitmap(dstWidth, dstHeight, 96, 96, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, dstWidth, dstHeight), dst, dstWidth * 4, 0);
        bitmap.Freeze();
        return bitmap;
    }

    // Overlay a red 2px diagonal spanning the full thumbnail. Composited via DrawingGroup, DrawingVisual and
    // RenderTargetBitmap so the result has the same size as the thumbnail.
    private static ImageSource OverlayDisabledMark(ImageSource image)
    {
        // With the 96 DPI bitmaps built here, Width and Height in device-independent units equal
        // pixel counts.
        int dw = Math.Max(1, (int)Math.Round(image.Width));
        int dh = Math.Max(1, (int)Math.Round(image.Height));
        var group = new DrawingGroup();
        using (DrawingContext ctx = group.Open())
        {
            ctx.DrawImage(image, new Rect(0, 0, dw, dh));
            var pen = new Pen(Brushes.Red, DisabledMarkThickness);
            // The line runs from the top-left corner to the bottom-right corner.
            ctx.DrawLine(pen, new Point(0, 0), new Point(dw, dh));
        }
        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            ctx.DrawDrawing(group);
        }
        // The marked result is rendered as premultiplied Pbgra32 at the thumbnail's own size.
        var rtb = new RenderTargetBitmap(dw, dh, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }
}
