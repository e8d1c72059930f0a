using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PSet.Core.Tools;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.App.ViewModels;

// Renders a Pattern bitmap into a BitmapSource for the panel's swatch
// slot. Nearest-neighbor at the pattern's own size — Image inside an
// ItemsControl with Stretch="Uniform" handles the upsize for display.
internal static class PatternThumbnailRenderer
{
    // Logical-pixel overload (a raw index grid rendered one pixel per
    // index; 255 is left transparent).
    public static ImageSource Render(byte[] pixels, int width, int height, Palette palette)
    {
        var entries = palette.Entries;
        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                byte idx = pixels[y * width + x];
                int o = (y * width + x) * 4;
                // Index 255 is fixed here, not a parameter, and those pixels keep alpha 0.
                if (idx == 255) continue;
                var c = entries[idx].Color;
                bgra[o + 0] = c.B;
                bgra[o + 1] = c.G;
                bgra[o + 2] = c.R;
                // Alpha is always 255, so an entry's transparent flag does not show in the
                // thumbnail.
                bgra[o + 3] = 255;
            }
        }
        var wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        wb.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), bgra, width * 4, 0);
        wb.Freeze();
        return wb;
    }

    /// <summary>
    /// Render in physical pixels: tile each logical pixel by
    /// <c>(PixelPerDotX, PixelPerDotY)</c> to match what the canvas
    /// would show on screen. The panel then shows the thumbnail at its
    /// true width:height ratio instead of diamond-squashed-into-a-square.
    /// </summary>
    public static ImageSource RenderPhysical(Pattern pattern, DotAspect aspect, Palette palette)
        => RenderPhysical(pattern.Pixels, pattern.Width, pattern.Height, aspect, palette);

    public static ImageSource RenderPhysical(byte[] pixels, int width, int height, DotAspect aspect, Palette palette)
    {
        var metrics = AspectMetrics.For(aspect);
        // If PixelPerDotX were 2 and PixelPerDotY 1, an 8x8 pattern would become 16x8 physical
        // pixels.
        int physW = width * metrics.PixelPerDotX;
        int physH = height * metrics.PixelPerDotY;
        var physical = new byte[physW * physH];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                byte idx = pixels[y * width + x];
                for (int dy = 0; dy < metrics.PixelPerDotY; dy++)
                {
                    int rowOff = (y * metrics.PixelPerDotY + dy) * physW;
                    for (int dx = 0; dx < metrics.PixelPerDotX; dx++)
                        physical[rowOff + x * metrics.PixelPerDotX + dx] = idx;
                }
            }
        }
        // Indices, not colours, are tiled here. The palette lookup happens once per physical pixel
        // inside Render.
        return Render(physical, physW, physH, palette);
    }
}
