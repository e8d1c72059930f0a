using System.Windows.Media;
using System.Windows.Media.Imaging;
using PSet.Core.Imaging;
using PSet.Core.Model;

namespace PSet.App.ViewModels;

// Renders a 32x32 preview of a layer node for the layer panel.
// - DotLayer: shows the active cel at the current frame, downsampled
//   to 32x32 by nearest-neighbor sampling. Color indices are looked up
//   in the palette passed in at render time.
// - ReferenceLayer: shows the imported image stretched to 32x32 by
//   nearest-neighbor sampling.
// - LayerFolder: returns null. The caller draws a folder glyph.
// - Disabled at this frame: a red diagonal line overlay so the artist can
//   tell at a glance why a row's canvas never shows the layer's content.
internal static class LayerThumbnailRenderer
{
    public const int Size = 32;
    private const int DisabledMarkThickness = 2;

    public static ImageSource? Render(
        LayerNode node,
        int frameIndex,
        Palette palette,
        bool isDisabledAtFrame,
        byte passThroughIndex = 255)
    {
        // Folders and any other node type yield null, which also skips the disabled overlay.
        ImageSource? image = node switch
        {
            DotLayer dot => RenderDotLayer(dot, frameIndex, palette, passThroughIndex),
            ReferenceLayer reference => RenderReferenceLayer(reference),
            LayerFolder => null,
            _ => null,
        };
        // The disabled mark is only stamped over an existing image, so a layer with no cel at this
        // frame shows nothing rather than a bare red line.
        if (image is null) return null;
        return isDisabledAtFrame ? OverlayDisabledMark(image) : image;
    }

    private static ImageSource? RenderDotLayer(
        DotLayer dot, int frameIndex, Palette palette, byte passThroughIndex)
    {
        if (!dot.Cels.TryGet(frameIndex, out var cel)) return null;
        var entries = palette.Entries;
        // Build a BGRA32 buffer at the cel size, then downsample.
        var src = new byte[cel.Width * cel.Height * 4];
        for (int y = 0; y < cel.Height; y++)
        {
            for (int x = 0; x < cel.Width; x++)
            {
                byte idx = cel[x, y];
                int o = (y * cel.Width + x) * 4;
                // Skipped pixels keep the zeroed bytes of the new array, so they come out with
                // alpha 0 and are fully transparent.
                if (idx == passThroughIndex)
                {
                    // Leave everything below visible.
                    continue;
                }
                // Direct RGB from the palette entry; ignore transparency
                // in the layer thumbnail (the active palette doesn't show
                // through other layers, this just identifies the layer).
                var c = entries[idx].Color;
                // Every index other than passThroughIndex must lie inside the palette, or the
                // lookup above throws.
                src[o + 0] = c.B;
                src[o + 1] = c.G;
                src[o + 2] = c.R;
                src[o + 3] = 255;
            }
        }
        return DownsampleToThumbnail(src, cel.Width, cel.Height);
    }

    private static ImageSource RenderReferenceLayer(ReferenceLayer reference)
    {
        var decoded = reference.Source;
        return DownsampleToThumbnail(decoded.Bgra, decoded.Width, decoded.Height);
    }

    // Downsample a BGRA32 source buffer to a 32x32 WriteableBitmap by
    // nearest-neighbor sampling. Shared between dot and reference layers
    // so the layer panel can mix them in one ItemsControl.
    private static WriteableBitmap DownsampleToThumbnail(byte[] src, int srcWidth, int srcHeight)
    {
        var dst = new byte[Size * Size * 4];
        for (int y = 0; y < Size; y++)
        {
            // Nearest-neighbour row pick. For a 16-row cel, thumbnail rows 0 and 1 both map to row
            // 0, and row 31 maps to 15 (31*16/32 = 15). Min keeps sy inside the source.
            int sy = Math.Min(srcHeight - 1, y * srcHeight / Size);
            int srcRow = sy * srcWidth;
            int dstRow = y * Size;
            for (int x = 0; x < Size; x++)
            {
                int sx = Math.Min(srcWidth - 1, x * srcWidth / Size);
                int srcIdx = (srcRow + sx) * 4;
                int dstIdx = (dstRow + x) * 4;
                dst[dstIdx + 0] = src[srcIdx + 0];
                dst[dstIdx + 1] = src[srcIdx + 1];
                dst[dstIdx + 2] = src[srcIdx + 2];
                dst[dstIdx + 3] = src[srcIdx + 3];
            }
        }

        var wb = new WriteableBitmap(Size, Size, 96, 96, PixelFormats.Bgra32, null);
        wb.WritePixels(new System.Windows.Int32Rect(0, 0, Size, Size), dst, Size * 4, 0);
        // Frozen so the bitmap is read-only and can be used from threads other than the one that
        // made it.
        wb.Freeze();
        return wb;
    }

    // Stamps a red diagonal line over a thumbnail to indicate the layer's
    // hidden at the current frame. Only built when the layer is disabled,
    // so the common case (visible layer) doesn't pay for the overlay.
    private static ImageSource OverlayDisabledMark(ImageSource image)
    {
        var drawingGroup = new DrawingGroup();
        // The drawing context must be closed, here by the using block, before the group holds the
        // drawn content.
        using (var dc = drawingGroup.Open())
        {
            dc.DrawImage(image, new System.Windows.Rect(0, 0, Size, Size));
            var pen = new System.Windows.Media.Pen(Brushes.Red, DisabledMarkThickness);
            dc.DrawLine(pen, new System.Windows.Point(0, 0), new System.Windows.Point(Size, Size));
        }

        // Convert the DrawingGroup to a bitmap source so it composes
        // correctly in an ItemsControl thumbnail slot.
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) dc.DrawDrawing(drawingGroup);
        // RenderTargetBitmap only accepts Pbgra32, so this result is premultiplied, unlike the
        // Bgra32 thumbnails.
        var bmp = new RenderTargetBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

}
