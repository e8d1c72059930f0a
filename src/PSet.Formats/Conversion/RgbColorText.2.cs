/*
 * Parses "#RRGGBB" text into an Rgb24.
 */
using PSet.Core.Model;

namespace PSet.Formats.Conversion;

/// <summary>
/// 「#RRGGBB」形式の色文字列（DOC-03 3.3・3.7 の <c>viewState.gridColor</c> 等）を <see cref="Rgb24"/>
/// へ変換するヘルパ。
/// </summary>
public static class RgbColorText
{
    /// <summary>「#RRGGBB」形式の文字列を <see cref="Rgb24"/> へ変換する（英字大文字小文字は問わない）。</summary>
    public static Rgb24 Parse(string text)
    {
        // Only the length and the leading '#' are checked here.
        if (text.Length != 7 || text[0] != '#')
        {
            throw new FormatException($"Invalid RGB color text: '{text}'. Expected '#RRGGBB'.");
        }

        // Each pair is read as base 16, so "#1a2B3c" gives 26, 43, 60. A non-hex digit makes
        // Convert.ToByte throw a FormatException.
        byte r = Convert.ToByte(text.Substring(1, 2), 16);
        byte g = Convert.ToByte(text.Substring(3, 2), 16);
        byte b = Convert.ToByte(text.Substring(5, 2), 16);
        return new Rgb24(r, g, b);
    }
}
