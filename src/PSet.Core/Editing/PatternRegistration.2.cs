using System;

namespace PSet.Core.Editing;

/// <summary>DOC-06 7.8 — the "Register Pattern (select rect -> crop)" result: the pixels of a
/// selection rect, normalized to their minimal period along X and Y (row-major palette indices).</summary>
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

public static class PatternRegistration
{
    /// <summary>Takes the pixels of the given rect as Width x Height (byte array, row-major,
    /// values are palette indices) — runs the period normalization (DOC-06 7.8) on top.</summary>
    public static PatternRegistrationResult BuildFromSelection(byte[] pixels, int width, int height)
    {
        int normWidth = FindMinimalPeriodX(pixels, width, height);
        // Y period is tested only over the first normWidth columns; X periodicity already makes
        // the other columns repeat them.
        int normHeight = FindMinimalPeriodY(pixels, width, height, normWidth);

        // Returns the caller's array itself, not a copy.
        if( normWidth == width && normHeight == height ) return new PatternRegistrationResult(width, height, pixels); // no period collapse happened (most common case) — return as-is.

        byte[] normalized = new byte[normWidth * normHeight];
        for( int y = 0; y < normHeight; y++ )
        {
            // The unit cell is the top-left normWidth x normHeight block, e.g. an 8x4 rect with
            // periods 2 and 2 keeps 4 bytes.
            Array.Copy(pixels, y * width, normalized, y * normWidth, normWidth); // from top-left, Width=normWidth.
        }
        return new PatternRegistrationResult(normWidth, normHeight, normalized);
    }

    /// <summary>The smallest period px>0 of the whole rect along X (divides width evenly AND every row
    /// matches pixels[x] == pixels[x+px] for all x) — the whole width when there is no match.</summary>
    private static int FindMinimalPeriodX(byte[] pixels, int width, int height)
    {
        for( int period = 1; period < width; period++ )
        {
            // Only divisors of width qualify, so tiling the cell reproduces the rect exactly; e.g.
            // width 6 tries 1, 2 and 3.
            if( width % period != 0 ) continue;
            if( IsPeriodicX(pixels, width, height, period) ) return period;
        }
        return width; // degenerate unit cell guard: width itself.
    }

    private static bool IsPeriodicX(byte[] pixels, int width, int height, int period)
    {
        for( int row = 0; row < height; row++ )
        {
            int rowBase = row * width;
            // Matching each pixel to the one period to its right makes every column equal to its
            // column mod period.
            for( int x = 0; x < width - period; x++ )
            {
                if( pixels[rowBase + x] != pixels[rowBase + x + period] ) return false;
            }
        }
        return true;
    }

    /// <summary>The smallest period py>0 of the normalized rect along Y (divides height evenly AND
    /// every pixel row matches pixels[row] == pixels[row+py]) — height itself when there is no match.</summary>
    private static int FindMinimalPeriodY(byte[] pixels, int width, int height, int normalizedWidth)
    {
        for( int period = 1; period < height; period++ )
        {
            if( height % period != 0 ) continue;
            if( IsPeriodicY(pixels, width, height, normalizedWidth, period) ) return period;
        }
        return height;
    }

    private static bool IsPeriodicY(byte[] pixels, int width, int height, int normalizedWidth, int period)
    {
        // Rows are compared a full period apart, the vertical analogue of IsPeriodicX.
        for( int row = 0; row < height - period; row++ )
        {
            int rowBase = row * width;
            int lowerBase = (row + period) * width;
            for( int x = 0; x < normalizedWidth; x++ )
            {
                if( pixels[rowBase + x] != pixels[lowerBase + x] ) return false;
            }
        }
        return true;
    }
}
