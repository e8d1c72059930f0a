/*
 * Converts an index composite into a one-color translucent mask for onion skinning. Each source
 * byte maps to four destination bytes at the same pixel position, and the caller picks which tint
 * to pass in.
 */
using PSet.Core.Model;

namespace PSet.App.ViewModels;

/// <summary>
/// Renders one composite frame as the tinted silhouette used by both onion‑skin bands
/// (previous = red, next = blue, alpha 110/255). Opaque cel pixels carry the tint; everything else is
/// left transparent so the main canvas passes through. Pure render helper — does no file I/O.
/// </summary>
internal static class OnionSkinRenderer
{
    /// <summary>Alpha used for every tinted (non‑passthrough) onion-skin pixel.</summary>
    public const byte Alpha = 110;

    public static readonly Rgb24 PreviousTint = new Rgb24(0xE0, 0x40, 0x40);
    public static readonly Rgb24 NextTint = new Rgb24(0x40, 0x80, 0xE0);

    /// <summary>
    /// Writes a tinted, straight‑alpha BGRA `composite` into `destination` (length = 4·pixels). Returns whether at
    /// least one pixel was tinted (false = a blank composite).
    /// </summary>
    public static bool Render(PixelBuffer composite, byte passThroughIndex, Rgb24 tint, byte[] destination)
    {
        // Every destination pixel in range is written, including zeros for pass-through, so a
        // reused buffer needs no clearing first; destination must hold four bytes per data byte.
        byte[] data = composite.Data;
        bool any = false;
        for (int i = 0; i < data.Length; i++)
        {
            int p = i * 4;
            if (data[i] == passThroughIndex)
            {
                destination[p] = 0; destination[p + 1] = 0; destination[p + 2] = 0; destination[p + 3] = 0;
            }
            else
            {
                destination[p] = tint.B; destination[p + 1] = tint.G; destination[p + 2] = tint.R; destination[p + 3] = Alpha;
                any = true;
            }
        }
        return any;
    }
}
