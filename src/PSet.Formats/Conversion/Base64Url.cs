/*
 * Writes bytes as URL-safe Base64 text without padding and reads such text back, for the pattern
 * pixels of the converters.
 */
namespace PSet.Formats.Conversion;

/// <summary>
/// Base64Url（RFC 4648 §5、パディング無し）の文字列表現。
/// </summary>
public static class Base64Url
{
    public static string Encode(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    /// <summary>
    /// Text that is not valid Base64Url throws FormatException.
    /// </summary>
    public static byte[] Decode(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);
}
