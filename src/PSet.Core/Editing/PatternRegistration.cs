/*
 * Reduces a row-major block of palette indices to its smallest repeating tile. BuildFromSelection
 * finds the horizontal period first. It then finds the vertical period, checking only the columns
 * of that first tile, and copies the top-left normalizedWidth by normalizedHeight block.
 * PatternRegistrationResult carries the tile size together with its pixels.
 */
namespace PSet.Core.Editing;

/// <summary>The normalized pattern buffer ready for pattern registration.</summary>
public readonly struct PatternRegistrationResult
{
    public PatternRegistrationResult(int width, int height, byte[] pixels)
    {
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }

    public int Height { get; }

    public byte[] Pixels { get; }
}

/// <summary>
/// FR-END-02: shortens a registered pattern to its minimal periodicity on each axis independently, so a registered
/// rectangle that holds the pattern more than once is reduced to a single period.
/// </summary>
public static class PatternRegistration
{
    public static PatternRegistrationResult BuildFromSelection(byte[] pixels, int width, int height)
    {
        int normalizedWidth = FindMinimalPeriod(pixels, width, height, horizontal: true);
        // The vertical check needs only the first normalizedWidth columns, because every other
        // column already repeats them.
        int normalizedHeight = FindMinimalPeriod(pixels, width, height, horizontal: false, normalizedWidth);
        if (normalizedWidth == width && normalizedHeight == height)
        {
            // Nothing shrank, so the caller's array is returned as is, without a copy.
            return new PatternRegistrationResult(width, height, pixels);
        }

        var normalized = new byte[normalizedWidth * normalizedHeight];
        for (int y = 0; y < normalizedHeight; y++)
        {
            System.Array.Copy(pixels, y * width, normalized, y * normalizedWidth, normalizedWidth);
        }

        return new PatternRegistrationResult(normalizedWidth, normalizedHeight, normalized);
    }

    private static int FindMinimalPeriod(byte[] pixels, int width, int height, bool horizontal, int otherAxisLimit = int.MaxValue)
    {
        // A 1-dot axis skips the loop and returns 1.
        int axisLength = horizontal ? width : height;
        // Only periods that divide the axis length are tried, smallest first, so the tile repeats
        // a whole number of times. For example, ABABAB of width 6 fails period 1, passes period 2
        // and gives width 2. ABABA of width 5 finds no dividing period and stays 5.
        for (int period = 1; period < axisLength; period++)
        {
            if (axisLength % period == 0 && IsPeriodic(pixels, width, height, horizontal, period, otherAxisLimit))
            {
                return period;
            }
        }

        return axisLength;
    }

    private static bool IsPeriodic(byte[] pixels, int width, int height, bool horizontal, int period, int otherAxisLimit)
    {
        if (horizontal)
        {
            for (int y = 0; y < height; y++)
            {
                int rowBase = y * width;
                // Comparing each cell with the cell one period further along covers the whole row,
                // so a passing period means the row is made of equal blocks.
                for (int x = 0; x < width - period; x++)
                {
                    if (pixels[rowBase + x] != pixels[rowBase + x + period])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        for (int y = 0; y < height - period; y++)
        {
            int rowBase = y * width;
            int nextRowBase = (y + period) * width;
            for (int x = 0; x < otherAxisLimit; x++)
            {
                if (pixels[rowBase + x] != pixels[nextRowBase + x])
                {
                    return false;
                }
            }
        }

        return true;
    }
}
