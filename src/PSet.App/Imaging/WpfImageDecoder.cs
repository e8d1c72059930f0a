/*
 * Decodes an image stream with WPF into a DecodedImage. The result always holds Bgra32 pixels, and
 * for indexed sources it also holds the raw palette indices and palette. Decode takes only the
 * first frame. FromBitmapSource captures the indexed data from the untouched source before
 * converting a copy to Bgra32, so both views describe the same pixels.
 */
using PSet.Core.Imaging;
using PSet.Core.Model;
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PSet.App.Imaging;

public sealed class WpfImageDecoder : IImageDecoder
{
    private const int BgraBytesPerPixel = 4;
    private const int IndexedBytesPerPixel = 1;

    public DecodedImage Decode(Stream src)
    {
        // PreservePixelFormat keeps indexed formats intact for TryExtractIndexed. OnLoad reads all
        // pixels now, so the stream is no longer needed after this call.
        var decoder = BitmapDecoder.Create(
            src,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        return FromBitmapSource(decoder.Frames[0]);
    }

    /// <summary>Converts a decoded frame into a <see cref="DecodedImage"/>.</summary>
    public static DecodedImage FromBitmapSource(BitmapSource source)
    {
        int width = source.PixelWidth;
        int height = source.PixelHeight;

        // Preserve the original indexed form (value 0x00 included) for the unique-index-buffer
        // import path.
        TryExtractIndexed(source, width, height, out byte[]? indexedPixels, out Rgb24[]? sourcePalette);

        // The indexed capture above has to come first, because the Bgra32 copy made here carries
        // no palette.
        BitmapSource converted = source;
        if (converted.Format != PixelFormats.Bgra32)
            converted = new FormatConvertedBitmap(converted, PixelFormats.Bgra32, null, 0);

        // Rows are packed with no padding, at four bytes per pixel times the width.
        int stride = width * BgraBytesPerPixel;
        byte[] bgra = new byte[height * stride];
        converted.CopyPixels(bgra, stride, 0);

        return new DecodedImage
        {
            Bgra = bgra,
            Width = width,
            Height = height,
            IndexedPixels = indexedPixels,
            SourcePalette = sourcePalette
        };
    }

    /// <summary>
    /// Captures an indexed source's original pixel values and palette so the pattern importer can
    /// place them on the unique index plane losslessly. No-op for non-indexed or malformed sources.
    /// </summary>
    private static void TryExtractIndexed(
        BitmapSource source, int width, int height,
        out byte[]? indexedPixels, out Rgb24[]? sourcePalette)
    {
        indexedPixels = null;
        sourcePalette = null;

        PixelFormat fmt = source.Format;
        bool isIndexed =
            fmt == PixelFormats.Indexed1 ||
            fmt == PixelFormats.Indexed2 ||
            fmt == PixelFormats.Indexed4 ||
            fmt == PixelFormats.Indexed8;

        BitmapPalette? palette = source.Palette;
        // Non-indexed sources and sources with a missing or empty palette return here with both
        // outputs null.
        if (!isIndexed || palette is null || palette.Colors.Count == 0)
            return;

        // Any of the caught failure types leaves both outputs null, and the caller still gets the
        // Bgra32 result.
        try
        {
            BitmapSource indexed = source;
            // Indexed1, 2 and 4 are widened to one byte per pixel with the same palette, so each
            // index value stays the same.
            if (fmt != PixelFormats.Indexed8)
                indexed = new FormatConvertedBitmap(source, PixelFormats.Indexed8, palette, 0);

            // After widening there is one byte per pixel, so the row stride equals the width.
            int stride = width * IndexedBytesPerPixel;
            byte[] pixels = new byte[height * stride];
            indexed.CopyPixels(pixels, stride, 0);

            var colors = palette.Colors;
            // Only the red, green and blue of each palette entry are kept. Alpha is dropped.
            var rgb = new Rgb24[colors.Count];
            for (int i = 0; i < rgb.Length; i++)
            {
                Color c = colors[i];
                rgb[i] = new Rgb24(c.R, c.G, c.B);
            }

            indexedPixels = pixels;
            sourcePalette = rgb;
        }
        catch (Exception ex) when (
            ex is ArgumentException or InvalidOperationException or NotSupportedException or IOException)
        {
            // Indexed extraction is best-effort; fall back to the generic ARGB path.
            indexedPixels = null;
            sourcePalette = null;
        }
    }
}
