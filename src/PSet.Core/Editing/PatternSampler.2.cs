using PSet.Core.Model;

namespace PSet.Core.Editing;

/// <summary>Stencil sampler: absolute-coordinate tiling (mod) — not a stretch of the whole
/// canvas (DOC-06 7.1): maps the absolute pixel (dx,dy) to pattern.Pixels[(dy mod H)*W + (dx mod W)]
/// — constant per pixel (no per-pixel state/PRNG). Mod(value, modulus) handles negative coordinates
/// (positive wrap-around).</summary>
public static class PatternSampler
{
    /// <summary>Absolute coordinate (dx, dy) -> palette index (byte) of the pattern's mod-tile;
    /// any offset is already applied by the caller.</summary>
    public static byte SampleAt(Pattern pattern, int dx, int dy)
    {
        // Width and Height must be positive; a zero modulus throws DivideByZeroException.
        int x = Mod(dx, pattern.Width);
        int y = Mod(dy, pattern.Height);
        return pattern.Pixels[y * pattern.Width + x];
    }

    /// <summary>Result offset always falls in [0,modulus) — handles negative dividends correctly
    /// (plain C# % truncates toward zero, giving a negative remainder for negative dx).</summary>
    private static int Mod(int value, int modulus)
    {
        // Example: Mod(-1, 4) = (-1 % 4 + 4) % 4 = (-1 + 4) % 4 = 3.
        return (value % modulus + modulus) % modulus;
    }
}
