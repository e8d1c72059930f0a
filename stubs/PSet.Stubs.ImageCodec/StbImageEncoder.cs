/*
 * Stand-in for PSet.App.Imaging.WpfImageEncoder on machines without WPF: writes tightly packed
 * Bgra32 pixels (straight alpha, top row first) as a single-frame PNG through StbImageWriteSharp.
 */
using PSet.Core.Imaging;
using StbImageWriteSharp;

namespace PSet.Stubs.ImageCodec;

public sealed class StbImageEncoder : IImageEncoder
{
    public void EncodePng(Stream dest, byte[] bgra, int width, int height)
    {
        // stb writes RGBA; swap blue and red into a copy so the caller's buffer stays untouched.
        byte[] rgba = new byte[width * height * 4];
        for (int i = 0; i < rgba.Length; i += 4)
        {
            rgba[i] = bgra[i + 2];
            rgba[i + 1] = bgra[i + 1];
            rgba[i + 2] = bgra[i];
            rgba[i + 3] = bgra[i + 3];
        }

        new ImageWriter().WritePng(rgba, width, height, ColorComponents.RedGreenBlueAlpha, dest);
    }
}
