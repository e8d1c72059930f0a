/*
 * An immutable 24-bit colour value with component-wise equality, a matching hash code and a
 * #RRGGBB text form.
 */
namespace PSet.Core.Model;

/// <summary>パレット色の安定形式（RGB各8bit）。</summary>
public readonly struct Rgb24 : IEquatable<Rgb24>
{
    /// <summary>RGB各成分を指定して色を初期化する。</summary>
    /// <param name="r">赤成分。</param>
    /// <param name="g">緑成分。</param>
    /// <param name="b">青成分。</param>
    public Rgb24(byte r, byte g, byte b)
    {
        R = r;
        G = g;
        B = b;
    }

    /// <summary>赤成分。</summary>
    public byte R { get; }

    /// <summary>緑成分。</summary>
    public byte G { get; }

    /// <summary>青成分。</summary>
    public byte B { get; }

    /// <inheritdoc/>
    public bool Equals(Rgb24 other)
    {
        // All three components are compared, and GetHashCode combines the same three, so equal
        // colours hash alike.
        return R == other.R && G == other.G && B == other.B;
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj)
    {
        return obj is Rgb24 other && Equals(other);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        return HashCode.Combine(R, G, B);
    }

    /// <summary>#RRGGBB 形式の文字列を返す。</summary>
    public override string ToString()
    {
        // Each channel is written as two uppercase hex digits: (74,132,255) becomes #4A84FF.
        return $"#{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>2つの色が等しいかを判定する。</summary>
    public static bool operator ==(Rgb24 left, Rgb24 right) => left.Equals(right);

    /// <summary>2つの色が異なるかを判定する。</summary>
    public static bool operator !=(Rgb24 left, Rgb24 right) => !left.Equals(right);
}
