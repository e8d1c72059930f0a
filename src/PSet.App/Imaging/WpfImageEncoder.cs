/*
 * Writes a tightly packed Bgra32 pixel array to a stream as a single-frame PNG at 96 DPI.
 */
using PSet.Core.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PSet.App.Imaging;

public sealed class WpfImageEncoder : IImageEncoder
{
    public void EncodePng(Stream dest, byte[] bgra, int width, int height)
    {
        // bgra must hold at least height*width*4 bytes, with rows packed and no padding.
        int stride = width * 4;
        var source = BitmapSource.Create(
            width,
            height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            bgra,
            stride);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(dest);
    }
}
