/*
 * Turns the palette-indexed pixels inside ctx.Range into a scaled RGBA image and writes it as PNG
 * through the injected IImageEncoder. Export checks the options. Render then takes either a plain
 * block-scaling path or the CRT path. Both paths resolve each pixel through a 288-entry lookup
 * table built by BuildLut, where a nonzero work pixel replaces the palette index. The output size
 * is the range times the dot-aspect pixel counts times Scale. The encoded bytes go to a side file,
 * which is then moved over outputPath.
 */
using System;
using System.IO;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.Core.Export;

public sealed class PngExporter : IExporter
{
    private readonly IImageEncoder _encoder;

    // Work pixels are looked up in the LUT right after the 256 normal palette entries.
    private const int WorkLutBase = 0x100;

    public PngExporter(IImageEncoder encoder) => _encoder = encoder;

    public string Id => "png";

    public string DisplayName => "PNG 画像";

    public string FileFilter => "PNG 画像 (*.png)|*.png";

    public ExportAvailability CheckAvailability(ExportContext ctx) => ExportAvailability.Available();

    /// <summary>
    /// FillColor comes from DefaultFillColor, which is the color of the first transparent palette
    /// entry.
    /// </summary>
    public IExportOptions CreateDefaultOptions(ExportContext ctx) =>
        new PngExportOptions
        {
            Scale = 1,
            TransparencyMode = PngTransparencyMode.Alpha,
            FillColor = DefaultFillColor(ctx.Palette),
        };

    /// <summary>
    /// Rejects options of any other type and scales outside 1 to 16 before any file is touched.
    /// </summary>
    public void Export(ExportContext ctx, IExportOptions options, string outputPath)
    {
        if (options is not PngExportOptions opts)
        {
            throw new ArgumentException("'options' must be a PngExportOptions.", nameof(options));
        }

        if (opts.Scale is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(options), opts.Scale, "Scale must be between 1 and 16 (FR-EXP-02).");
        }

        var pixels = Render(ctx, opts, out int outputWidth, out int outputHeight);

        // Encoding goes to outputPath plus ".tmp", and the stream is closed before the move.
        // File.Move with overwrite then replaces any existing file, so outputPath is only written
        // after encoding has finished.
        string tempPath = outputPath + ".tmp";
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            _encoder.EncodePng(stream, pixels, outputWidth, outputHeight);
        }

        File.Move(tempPath, outputPath, overwrite: true);
    }

    /// <summary>
    /// The sizes are out parameters so Export can pass them to the encoder. Example: PixelPerDotX
    /// 2, PixelPerDotY 1, Scale 3 and a 10x4 range give scaleX 6, scaleY 3 and a 60x12 image.
    /// </summary>
    private static byte[] Render(ExportContext ctx, PngExportOptions options, out int outputWidth, out int outputHeight)
    {
        var metrics = AspectMetrics.For(ctx.DotAspect);
        int scaleX = metrics.PixelPerDotX * options.Scale;
        int scaleY = metrics.PixelPerDotY * options.Scale;
        outputWidth = ctx.Range.Width * scaleX;
        outputHeight = ctx.Range.Height * scaleY;

        // The CRT path runs only when ApplyCrtFilter is set and CrtFilter is non-null. If
        // CrtFilter is null, the plain path below is used even with ApplyCrtFilter true.
        if (options.ApplyCrtFilter && options.CrtFilter is { } settings)
        {
            return RenderWithCrtFilter(ctx, metrics, settings, outputWidth, outputHeight);
        }

        var lut = BuildLut(ctx.Palette, ctx.WorkPalette, options);
        var work = ctx.WorkBuffer;
        var result = new byte[outputWidth * outputHeight * 4];
        // One widened row is built per source row and then copied scaleY times, so the horizontal
        // widening is done once per source row.
        var scaledRow = new byte[outputWidth * 4];

        for (int sy = 0; sy < ctx.Range.Height; sy++)
        {
            // ctx.Width is the row stride of IndexBuffer and WorkBuffer, so Range selects a
            // sub-rectangle of the full canvas and must lie inside it.
            int sourceRowBase = (ctx.Range.Y + sy) * ctx.Width + ctx.Range.X;
            for (int sx = 0; sx < ctx.Range.Width; sx++)
            {
                int linear = sourceRowBase + sx;
                int lutIndex = ctx.IndexBuffer[linear];
                if (work is not null)
                {
                    byte workIdx = work[linear];
                    // Work index 0 means no work pixel, and 1 to 32 map to LUT entries 256 to 287.
                    // For example, work index 3 reads entry 258 at byte offset 1032. Values must
                    // stay within 1 to 32 to land inside the table.
                    if (workIdx != 0)
                    {
                        lutIndex = WorkLutBase + workIdx - 1;
                    }
                }

                // Each LUT entry is four bytes in BGRA order, copied unchanged into every dx cell
                // of the widened run.
                int sourceOffset = lutIndex * 4;
                int scaledOffset = sx * scaleX * 4;
                for (int dx = 0; dx < scaleX; dx++)
                {
                    int pixelOffset = scaledOffset + dx * 4;
                    scaledRow[pixelOffset] = lut[sourceOffset];
                    scaledRow[pixelOffset + 1] = lut[sourceOffset + 1];
                    scaledRow[pixelOffset + 2] = lut[sourceOffset + 2];
                    scaledRow[pixelOffset + 3] = lut[sourceOffset + 3];
                }
            }

            // Source row sy fills output rows sy*scaleY through sy*scaleY+scaleY-1.
            for (int dy = 0; dy < scaleY; dy++)
            {
                int destRow = sy * scaleY + dy;
                System.Array.Copy(scaledRow, 0, result, destRow * outputWidth * 4, outputWidth * 4);
            }
        }

        return result;
    }

    /// <summary>
    /// Index-to-RGBA first, then native dot-aspect scale, then the CRT filter rendered at the output size.
    /// </summary>
    private static byte[] RenderWithCrtFilter(
        ExportContext ctx,
        AspectMetrics metrics,
        CrtFilterSettings settings,
        int outputWidth,
        int outputHeight)
    {
        int sourceWidth = ctx.Range.Width;
        int sourceHeight = ctx.Range.Height;
        // This LUT ignores TransparencyMode and FillColor: transparent palette entries and all
        // work entries get alpha 0, and the native builder is given the black CrtBackground.
        var lut = BuildLut(ctx.Palette, ctx.WorkPalette, false, default);
        var work = ctx.WorkBuffer;
        var sourceRgba = new byte[sourceWidth * sourceHeight * 4];
        for (int sy = 0; sy < sourceHeight; sy++)
        {
            int sourceRowBase = (ctx.Range.Y + sy) * ctx.Width + ctx.Range.X;
            int destRowBase = sy * sourceWidth * 4;
            for (int sx = 0; sx < sourceWidth; sx++)
            {
                int linear = sourceRowBase + sx;
                int lutIndex = ctx.IndexBuffer[linear];
                if (work is not null)
                {
                    byte workIdx = work[linear];
                    if (workIdx != 0)
                    {
                        lutIndex = WorkLutBase + workIdx - 1;
                    }
                }

                int sourceOffset = lutIndex * 4;
                int destOffset = destRowBase + sx * 4;
                sourceRgba[destOffset] = lut[sourceOffset];
                sourceRgba[destOffset + 1] = lut[sourceOffset + 1];
                sourceRgba[destOffset + 2] = lut[sourceOffset + 2];
                sourceRgba[destOffset + 3] = lut[sourceOffset + 3];
            }
        }

        // The native image is widened only by the dot aspect, not by Scale. CrtFilter.Render
        // resamples it to outputWidth by outputHeight, which do include Scale.
        int nativeWidth = sourceWidth * metrics.PixelPerDotX;
        int nativeHeight = sourceHeight * metrics.PixelPerDotY;
        var nativeRgba = new byte[nativeWidth * nativeHeight * 4];
        CrtSourceBuilder.BuildNative(sourceRgba, sourceWidth, sourceHeight, metrics.PixelPerDotX, metrics.PixelPerDotY, CrtBackground.Black, nativeRgba);
        var outRgba = new byte[outputWidth * outputHeight * 4];
        var parameters = settings.ToParameters(nativeHeight);
        CrtFilter.Render(nativeRgba, nativeWidth, nativeHeight, outRgba, outputWidth, outputHeight, parameters);
        return outRgba;
    }

    private static byte[] BuildLut(Palette palette, WorkPalette? workPalette, PngExportOptions options) =>
        BuildLut(
            palette,
            workPalette,
            options.TransparencyMode == PngTransparencyMode.OpaqueFill,
            options.FillColor);

    /// <summary>
    /// Returns 1152 bytes: 256 palette entries followed by 32 work entries, four bytes each.
    /// palette.Entries must hold at least 256 entries and, when present, workPalette.Entries at
    /// least 32.
    /// </summary>
    private static byte[] BuildLut(Palette palette, WorkPalette? workPalette, bool opaqueFill, Rgb24 fill)
    {
        // 256 normal indices + 32 work indices, BGRA channel order.
        var lut = new byte[(Palette.EntryCount + WorkPalette.EntryCount) * 4];
        for (int w = 0; w < WorkPalette.EntryCount; w++)
        {
            int offset = (WorkLutBase + w) * 4;
            // In OpaqueFill mode every work entry becomes the fill color, fully opaque. In alpha
            // mode it keeps its work-palette color, or default Rgb24 without a work palette, but
            // gets alpha 0, so work pixels export as transparent.
            var c = opaqueFill
                ? fill
                : workPalette is null ? default : workPalette.Entries[w].Color;
            lut[offset] = c.B;
            lut[offset + 1] = c.G;
            lut[offset + 2] = c.R;
            lut[offset + 3] = opaqueFill ? byte.MaxValue : (byte)0;
        }

        for (int i = 0; i < Palette.EntryCount; i++)
        {
            int offset = i * 4;
            bool entryTransparent = palette.Entries[i].IsTransparent;
            // OpaqueFill replaces each transparent entry's color with the fill color and makes
            // every entry opaque. Alpha mode keeps each entry's color and zeroes alpha only on
            // transparent entries.
            if (opaqueFill)
            {
                var color = entryTransparent ? fill : palette.Entries[i].Color;
                lut[offset] = color.B;
                lut[offset + 1] = color.G;
                lut[offset + 2] = color.R;
                lut[offset + 3] = byte.MaxValue;
            }
            else
            {
                var color = palette.Entries[i].Color;
                lut[offset] = color.B;
                lut[offset + 1] = color.G;
                lut[offset + 2] = color.R;
                lut[offset + 3] = entryTransparent ? (byte)0 : byte.MaxValue;
            }
        }

        return lut;
    }

    /// <summary>
    /// Takes the first transparent entry in palette order; with none, default Rgb24 is returned.
    /// </summary>
    private static Rgb24 DefaultFillColor(Palette palette)
    {
        foreach (var entry in palette.Entries)
        {
            if (entry.IsTransparent)
            {
                return entry.Color;
            }
        }

        return default;
    }
}
