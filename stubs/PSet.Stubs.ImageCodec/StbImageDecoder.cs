/*
 * Stand-in for PSet.App.Imaging.WpfImageDecoder on machines without WPF: decodes the first frame
 * of a PNG, BMP, GIF or JPEG stream through StbImageSharp into Bgra32 pixels (straight alpha, top
 * row first). It does not recover an indexed source's palette, so IndexedPixels and SourcePalette
 * stay null, as WpfImageDecoder leaves them for non-indexed sources.
 */
using PSet.Core.Imaging;
using StbImageSharp;

namespace PSet.Stubs.ImageCodec;

public sealed class StbImageDecoder : IImageDecoder
{
    public DecodedImage Decode(Stream src)
    {
        ImageResult image = ImageResult.FromStream(src, ColorComponents.RedGreenBlueAlpha);
        byte[] bgra = image.Data;
        for (int i = 0; i < bgra.Length; i += 4)
        {
            (bgra[i], bgra[i + 2]) = (bgra[i + 2], bgra[i]);
        }

        return new DecodedImage { Bgra = bgra, Width = image.Width, Height = image.Height };
    }
}
