/*
 * Reads the pattern index at an offset from the pattern origin, wrapping both axes so the pattern
 * tiles in every direction.
 */
using PSet.Core.Model;

namespace PSet.Core.Editing;

/// <summary>
/// FR-TL-05: samples a color pattern relative to its origin point.
/// </summary>
public static class PatternSampler
{
    /// <summary>
    /// Wraps <paramref name="dx"/>/<paramref name="dy"/> into the pattern's own dimensions, so a position off the
    /// pattern's own edge never becomes an out-of-range read.
    /// </summary>
    public static byte SampleAt(Pattern pattern, int dx, int dy)
    {
        int wrappedX = Mod(dx, pattern.Width);
        int wrappedY = Mod(dy, pattern.Height);
        return pattern.Pixels[wrappedY * pattern.Width + wrappedX];
    }

    /// <summary>
    /// C# % keeps the sign of value, so for example -1 on width 4 gives -1, which is corrected to
    /// 3. The modulus must be positive, because zero would divide by zero.
    /// </summary>
    private static int Mod(int value, int modulus)
    {
        int result = value % modulus;
        return result < 0 ? result + modulus : result;
    }
}
