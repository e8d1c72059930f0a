using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.Core.Export;

/// <summary>
/// Exports the canvas (or a region of it) to PNG (FR-EXP-01..05a, FR-EXP-10c).
///
/// The pixel grid is nearest-neighbour scaled by the dot aspect's pixel-per-dot
/// metrics, independently of the exported dot count (FR-EXP-05).
/// Transparency palette indices become real alpha. Scale 1–16 (FR-EXP-02).
/// </summary>
public sealed class PngExporter : IExporter
{
    private readonly IImageEncoder _encoder;

    public PngExporter(IImageEncoder encoder)
    {
        _encoder = encoder;
    }

    public string Id => "png";
    public string DisplayName => "PNG 画像";
    public string FileFilter => "PNG 画像 (*.png)|*.png";

    public ExportAvailability CheckAvailability(ExportContext ctx) => ExportAvailability.Available();

    public IExportOptions CreateDefaultOptions(ExportContext ctx) => new PngExportOptions
    {
        Scale = 1,
        TransparencyMode = PngTransparencyMode.Alpha,
        FillColor = DefaultFillColor(ctx.Palette),
    };

    public void Export(ExportContext ctx, IExportOptions options, string outputPath)
    {
        if (options is not PngExportOptions png)
            throw new ArgumentException("'options' must be a PngExportOptions.", nameof(options));
        // Options are mutable and unchecked when set, so the scale range is enforced here, before
        // any rendering or file access.
        if (png.Scale < 1 || png.Scale > 16)
            throw new ArgumentOutOfRangeException(nameof(options), png.Scale,
                "Scale must be between 1 and 16 (FR-EXP-02).");

        var pixels = Render(ctx, png, out var outWidth, out var outHeight);

        // FR-EXP-09a: overwrite atomically via a temp file to avoid corrupting the
        // destination if an exception occurs mid-write.
        var tempPath = outputPath + ".tmp";
        // The using block must close the temp file before File.Move runs. If EncodePng throws, the
        // destination is untouched and the .tmp file is left behind.
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            _encoder.EncodePng(stream, pixels, outWidth, outHeight);
        }
        File.Move(tempPath, outputPath, overwrite: true);
    }

    /// <summary>
    /// Builds the final top-down BGRA buffer: scale, aspect ratio,
    /// range crop, transparency, and (optionally) the CRT telecine filter (FR-EXP-10c).
    /// </summary>
    private static byte[] Render(ExportContext ctx, PngExportOptions options,
        out int outputWidth, out int outputHeight)
    {
        var metrics = AspectMetrics.For(ctx.DotAspect);
        var scale = options.Scale;
        // Aspect and scale multiply. With 2x1 pixels per dot and scale 3, each dot becomes 6x3
        // pixels, so a 32-dot-wide range exports 192 pixels wide.
        var scaleX = metrics.PixelPerDotX * scale;
        var scaleY = metrics.PixelPerDotY * scale;

        outputWidth = ctx.Range.Width * scaleX;
        outputHeight = ctx.Range.Height * scaleY;

        // FR-EXP-10c: the CRT filter replaces the nearest-neighbour scaling path.
        if (options.ApplyCrtFilter)
        {
            var crtSettings = options.CrtFilter;
            if (crtSettings is not null)
                return RenderWithCrtFilter(ctx, metrics, crtSettings, outputWidth, outputHeight);
        }

        // index -> BGRA lookup
        var lut = BuildLut(ctx.Palette, options);

        // Nearest-neighbour scaling, generated row by row from the top.
        var output = new byte[outputWidth * outputHeight * 4];
        // Each source row is expanded once into this buffer and then copied scaleY times, instead
        // of being recomputed for every output row.
        var rowBuffer = new byte[outputWidth * 4];
        for (var y = 0; y < ctx.Range.Height; y++)
        {
            var sourceRowOffset = (ctx.Range.Y + y) * ctx.Width + ctx.Range.X;
            for (var x = 0; x < ctx.Range.Width; x++)
            {
                // Index bytes span 0–255 and the LUT holds four bytes for each of the 256 entries,
                // so every index has a slot.
                var sourceIndex = ctx.IndexBuffer[sourceRowOffset + x] * 4;
                var dest = x * scaleX * 4;
                for (var r = 0; r < scaleX; r++)
                {
                    var p = dest + r * 4;
                    rowBuffer[p]     = lut[sourceIndex];     // B
                    rowBuffer[p + 1] = lut[sourceIndex + 1]; // G
                    rowBuffer[p + 2] = lut[sourceIndex + 2]; // R
                    rowBuffer[p + 3] = lut[sourceIndex + 3]; // A
                }
            }
            for (var r = 0; r < scaleY; r++)
            {
                var targetY = y * scaleY + r;
                // Destination offset is the output row times the row length in bytes (outputWidth
                // * 4).
                Array.Copy(rowBuffer, 0, output, targetY * outputWidth * 4, outputWidth * 4);
            }
        }
        return output;
    }

    /// <summary>
    /// FR-EXP-10c: builds the native-resolution source with <see cref="CrtSourceBuilder"/>
    /// and then applies the CRT telecine filter.
    /// </summary>
    private static byte[] RenderWithCrtFilter(ExportContext ctx, AspectMetrics metrics,
        CrtFilterSettings settings, int outputWidth, int outputHeight)
    {
        // The CRT path always builds an alpha LUT, ignoring TransparencyMode and FillColor.
        var paletteLut = BuildLut(ctx.Palette, opaqueFill: false, default(Rgb24));

        // Step 1: convert exported index-range rows into BGRA in drawable-dot order.
        var cropWidth = ctx.Range.Width;
        var cropHeight = ctx.Range.Height;
        var dotBgra = new byte[cropWidth * cropHeight * 4];

        for (var y = 0; y < cropHeight; y++)
        {
            var sourceRow = (ctx.Range.Y + y) * ctx.Width + ctx.Range.X;
            var destRow = y * cropWidth * 4;
            for (var x = 0; x < cropWidth; x++)
            {
                var srcIndex = ctx.IndexBuffer[sourceRow + x] * 4;
                var dst = destRow + x * 4;
                dotBgra[dst]     = paletteLut[srcIndex];
                dotBgra[dst + 1] = paletteLut[srcIndex + 1];
                dotBgra[dst + 2] = paletteLut[srcIndex + 2];
                dotBgra[dst + 3] = paletteLut[srcIndex + 3];
            }
        }

        // Step 2: upscale to pixel space (dots x pixel-per-dot).
        var nativeWidth = cropWidth * metrics.PixelPerDotX;
        var nativeHeight = cropHeight * metrics.PixelPerDotY;
        var nativeBgra = new byte[nativeWidth * nativeHeight * 4];
        CrtSourceBuilder.BuildNative(dotBgra, cropWidth, cropHeight,
            metrics.PixelPerDotX, metrics.PixelPerDotY,
            CrtBackground.Black, nativeBgra);

        // Step 3: apply CRT filter, resampling is handled inside the filter core.
        var filtered = new byte[outputWidth * outputHeight * 4];
        // Parameters are derived from the native pixel height, before the filter resamples to the
        // scaled output size.
        var filterParams = settings.ToParameters(nativeHeight);
        CrtFilter.Render(nativeBgra, nativeWidth, nativeHeight, filtered, outputWidth, outputHeight, filterParams);

        return filtered;
    }

    private static byte[] BuildLut(Palette palette, PngExportOptions options)
        => BuildLut(palette, options.TransparencyMode == PngTransparencyMode.OpaqueFill, options.FillColor);

    private static byte[] BuildLut(Palette palette, bool opaqueFill, Rgb24 fill)
    {
        // Reads entries 0–255 unconditionally, so Palette.Entries must hold at least 256 entries.
        var lut = new byte[256 * 4];
        for (var i = 0; i < 256; i++)
        {
            var entry = palette.Entries[i];
            var o = i * 4;
            if (opaqueFill)
            {
                // Transparent entries take the fill colour, and every entry is opaque, so the PNG
                // carries no transparency in this mode.
                var color = entry.IsTransparent ? fill : entry.Color;
                lut[o]     = color.B;
                lut[o + 1] = color.G;
                lut[o + 2] = color.R;
                lut[o + 3] = 255;
            }
            else
            {
                // Transparent entries keep their own RGB with alpha 0; the colour is not cleared.
                lut[o]     = entry.Color.B;
                lut[o + 1] = entry.Color.G;
                lut[o + 2] = entry.Color.R;
                lut[o + 3] = entry.IsTransparent ? (byte)0 : (byte)255;
            }
        }
        return lut;
    }

    /// <summary>Default OPAQUE fill color: the color of the first transparent palette entry.</summary>
    private static Rgb24 DefaultFillColor(Palette palette)
    {
        // Falls back to default(Rgb24) when no palette entry is transparent.
        foreach (var entry in palette.Entries)
            if (entry.IsTransparent) return entry.Color;
        return default;
    }
}
