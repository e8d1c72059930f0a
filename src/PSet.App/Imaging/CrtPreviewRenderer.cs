/*
 * Renders the CRT preview through three byte buffers and one bitmap. Each pass writes its own
 * buffer and the next pass reads it. The buffers are kept between calls and only grow, so repeated
 * renders at a stable size reallocate no buffers. The final WriteableBitmap is also kept until the
 * output size changes, so a caller only rebinds when Render returns true.
 */
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PSet.App.Imaging;

/// <summary>
/// CRT filter preview renderer: converts the indexed composite into BGRA one pixel per DOT, expands
/// it to native resolution, runs the CRT filter into a display-size buffer and uploads the result into
/// a <see cref="WriteableBitmap"/> for the UI.
/// </summary>
public sealed class CrtPreviewRenderer
{
    /// <summary>
    /// A buffer may be longer than the current frame needs. Each pass reads and writes only its
    /// leading width*height*4 bytes.
    /// </summary>
    private byte[] _dotBgra = [];
    private byte[] _nativeBgra = []; 
    private byte[] _outputBgra = [];

    public WriteableBitmap? Bitmap { get; private set; }

    /// <summary>
    /// Renders the CRT preview into <see cref="Bitmap"/>. Returns <c>true</c> when the bitmap was
    /// recreated (its dimensions changed), so the caller can rebind to the new instance.
    /// </summary>
    public bool Render(
        PixelBuffer composite, PaletteLut lut,
        int dotWidth, int dotHeight, AspectMetrics metrics,
        int outputWidth, int outputHeight,
        in CrtBackground background, CrtFilterSettings settings)
    {
        // A zero or negative size exits before any buffer or the Bitmap is touched, and reports no
        // recreation.
        if (dotWidth < 1 || dotHeight < 1 || outputWidth < 1 || outputHeight < 1)
            return false;

        // 1. Composite IndexBuffer to BGRA, one pixel per DOT
        EnsureBuffer(ref _dotBgra, dotWidth * dotHeight * 4);
        TransferDots(composite, lut, dotWidth, dotHeight);

        // 2. Scale to Native Resolution
        int pixelPerDotX = metrics.PixelPerDotX;
        int pixelPerDotY = metrics.PixelPerDotY;
        // Example: 320x200 dots at 2x2 pixels per dot gives a 640x400 native buffer of 1,024,000
        // bytes.
        int nativeWidth = dotWidth * pixelPerDotX;
        int nativeHeight = dotHeight * pixelPerDotY;
        EnsureBuffer(ref _nativeBgra, nativeWidth * nativeHeight * 4);

        CrtSourceBuilder.BuildNative(
            _dotBgra, dotWidth, dotHeight,
            pixelPerDotX, pixelPerDotY,
            in background,
            _nativeBgra
        );

        // 3. Apply CRT filter
        EnsureBuffer(ref _outputBgra, outputWidth * outputHeight * 4);

        // The filter parameters are derived from the native height, not the output height.
        CrtFilterParameters p = settings.ToParameters(nativeHeight);
        CrtFilter.Render(_nativeBgra, nativeWidth, nativeHeight, _outputBgra, outputWidth, outputHeight, in p);

        // 4. Upload into the presentation bitmap (recreate only on a size change).
        bool recreated = false;
        // Reusing the bitmap while the size matches keeps existing bindings valid. A new bitmap
        // sets the true return so the caller rebinds.
        if (Bitmap is null || Bitmap.PixelWidth != outputWidth || Bitmap.PixelHeight != outputHeight)
        {
            Bitmap = new WriteableBitmap(outputWidth, outputHeight, 96, 96, PixelFormats.Bgra32, null);
            recreated = true;
        }
        Bitmap.WritePixels(new Int32Rect(0, 0, outputWidth, outputHeight), _outputBgra, outputWidth * 4, 0);
        return recreated;
    }

    /// <summary>Converts the composite into BGRA, one pixel per DOT.</summary>
    private void TransferDots(PixelBuffer composite, PaletteLut lut, int dotWidth, int dotHeight)
    {
        IndexBufferBgraConverter.Convert(composite, lut, new RectI(0, 0, dotWidth, dotHeight), _dotBgra);
    }

    private static void EnsureBuffer(ref byte[] buffer, int length)
    {
        // The array grows only. A smaller request keeps the larger array.
        if (buffer.Length < length)
            buffer = new byte[length];
    }
}
