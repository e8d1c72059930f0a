/*
 * Parses '#RRGGBB' color text, the form the converters write with Rgb24.ToString, into an Rgb24.
 */
using PSet.Core.Model;

namespace PSet.Formats.Conversion;

/// <summary>
/// DOC-03 §3.2・§4.5.1 のカラー文字列表現（#RRGGBB）。
/// 書き出しは <see cref="Rgb24.ToString"/> の形式で十分であり、逆向きの変換のみ提供する。
/// </summary>
public static class RgbColorText
{
    public static Rgb24 Parse(string text)
    {
        if (text.Length != 7 || text[0] != '#')
        {
            throw new FormatException($"Invalid RGB color text: '{text}'. Expected '#RRGGBB'.");
        }

        // Each pair is read as base 16 in either case, so '#FF8000' gives 255, 128, 0; a non-hex
        // character makes Convert.ToByte throw FormatException.
        byte r = Convert.ToByte(text.Substring(1, 2), 16);
        byte g = Convert.ToByte(text.Substring(3, 2), 16);
        byte b = Convert.ToByte(text.Substring(5, 2), 16);
        return new Rgb24(r, g, b);
    }
}
