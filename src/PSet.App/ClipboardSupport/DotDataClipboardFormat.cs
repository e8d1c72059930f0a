/*
 * Puts DOT-layer pixels on the clipboard in two forms inside one data object. The first is a JSON
 * payload under the private "pSet.DotData" format, holding Base64 pixel and work bytes, the origin
 * and the palette. The second is a rendered bitmap for other programs. TryRead reads back only the
 * private format, checks each step and returns false on bad data. ReadWork gathers a rect-sized
 * work plane, and both it and Write treat an all-zero work plane as absent.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.Json;

namespace PSet.App.ClipboardSupport;

/// <summary>
/// Internal pSet DOT-layer clipboard payload coexisting with a generic bitmap on one clipboard
/// write: it carries the pixel indices, work indices, origin and 256-entry palette.
/// </summary>
internal static class DotDataClipboardFormat
{
    private const string FormatName = "pSet.DotData";
    
    public static void Write(byte[] pixels, int width, int height, int originX, int originY, Palette palette, byte passThroughIndex = byte.MaxValue, byte[]? work = null)
    {
        // Flattens the palette into 768 ints, R, G and B for each entry. The loop needs
        // palette.Entries to have at least 256 entries.
        int[] paletteRgb = new int[Palette.EntryCount * 3];
        for (int i = 0; i < Palette.EntryCount; i++)
        {
            var c = palette.Entries[i].Color;
            paletteRgb[i * 3] = c.R;
            paletteRgb[i * 3 + 1] = c.G;
            paletteRgb[i * 3 + 2] = c.B;
        }

        // An all-zero work array is stored as null, in line with ReadWork returning null when no
        // work is set.
        var payload = new Payload
        {
            Width = width,
            Height = height,
            Pixels = Convert.ToBase64String(pixels),
            Work = work is not null && ContainsWork(work) ? Convert.ToBase64String(work) : null,
            OriginX = originX,
            OriginY = originY,
            PaletteRgb = paletteRgb
        };

        var dataObject = new DataObject();
        dataObject.SetData(FormatName, JsonSerializer.Serialize(payload));
        // Other programs see this bitmap. Pixels equal to passThroughIndex, which defaults to 255,
        // are transparent in it.
        dataObject.SetData(DataFormats.Bitmap, RenderBgra(pixels, width, height, palette, passThroughIndex));
        // copy: true keeps the data on the clipboard after the application exits.
        Clipboard.SetDataObject(dataObject, copy: true);
    }

    public static byte[]? ReadWork(DotLayer layer, int frameIndex, RectI rect, ISelectionMask? mask)
    {
        // Reads use the cel's own coordinates. The result is row-major at the rect width.
        PixelBuffer buffer = layer.Cels.GetOrCreate(frameIndex);
        if (!buffer.HasWork)
            return null;

        var result = new byte[rect.Width * rect.Height];
        bool any = false;
        for (int y = 0; y < rect.Height; y++)
        {
            for (int x = 0; x < rect.Width; x++)
            {
                int lx = rect.Left + x;
                int ly = rect.Top + y;
                // Pixels outside the mask stay 0, the same value that means no work.
                if (mask is not null && !mask.Contains(lx, ly))
                    continue;

                byte v = buffer.GetWork(lx, ly);
                if (v != 0)
                {
                    result[y * rect.Width + x] = v;
                    any = true;
                }
            }
        }

        // Returns null rather than an all-zero array, so callers can leave the work plane out.
        return any ? result : null;
    }

    private static bool ContainsWork(byte[] work)
    {
        foreach (byte value in work)
        {
            if (value != 0)
                return true;
        }

        return false;
    }

    public static bool TryRead(
        out byte[] pixels,
        out byte[]? work,
        out int width,
        out int height,
        out int originX,
        out int originY)
    {
        // All outputs are set first, so they hold defined empty values whenever the method returns
        // false.
        work = null;
        pixels = [];
        width = height = 0;
        originX = originY = 0;

        IDataObject? dataObject = Clipboard.GetDataObject();
        if (dataObject is null || !dataObject.GetDataPresent(FormatName))
            return false;

        // Anything other than a string under the private format is rejected.
        if (dataObject.GetData(FormatName) is not string json)
            return false;

        Payload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<Payload>(json);
        }
        catch (JsonException)
        {
            return false;
        }

        if (payload is null || payload.Width <= 0 || payload.Height <= 0)
            return false;

        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(payload.Pixels);
        }
        catch (FormatException)
        {
            return false;
        }

        // Pixels must be exactly one byte per cell. For example, a 4x3 payload needs 12 decoded
        // bytes.
        if (decoded.Length != payload.Width * payload.Height)
            return false;

        // A missing, malformed or wrongly sized work string only drops the work plane. The pixels
        // are still returned.
        work = TryDecodeWork(payload.Work, decoded.Length);
        pixels = decoded;
        width = payload.Width;
        height = payload.Height;
        originX = payload.OriginX;
        originY = payload.OriginY;
        return true;
    }

    private static byte[]? TryDecodeWork(string? encoded, int expectedLength)
    {
        if (string.IsNullOrEmpty(encoded))
            return null;

        try
        {
            byte[] decoded = Convert.FromBase64String(encoded);
            return decoded.Length == expectedLength ? decoded : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static BitmapSource RenderBgra(byte[] pixels, int width, int height, Palette palette, byte passThroughIndex)
    {
        PaletteEntry[] entries = palette.Entries;
        var bgra = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i++)
        {
            byte index = pixels[i];
            // Skipped pixels keep their zeroed bytes and stay fully transparent. All other pixels
            // are written fully opaque.
            if (index == passThroughIndex)
                continue;

            Rgb24 c = entries[index].Color;
            int o = i * 4;
            bgra[o] = c.B;
            bgra[o + 1] = c.G;
            bgra[o + 2] = c.R;
            bgra[o + 3] = 255;
        }

        var source = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        source.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);
        // Freezing makes the bitmap immutable, so it can be handed to the clipboard and read from
        // other threads.
        source.Freeze();
        return source;
    }

    private sealed class Payload
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public string Pixels { get; set; } = string.Empty;
        public string? Work { get; set; }
        public int[] PaletteRgb { get; set; } = [];
        public int OriginX { get; set; }
        public int OriginY { get; set; }
    }
}
