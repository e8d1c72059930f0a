/*
 * Writes tightly packed Bgra32 pixels to a stream as PNG. The app supplies the implementation.
 */
namespace PSet.Core.Imaging;

/// <summary>Encodes BGRA pixels (rows packed, no padding) as PNG.</summary>
public interface IImageEncoder
{
    void EncodePng(Stream dest, byte[] bgra, int width, int height);
}
