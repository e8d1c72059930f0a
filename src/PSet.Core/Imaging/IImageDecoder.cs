/*
 * Reads an image stream into a DecodedImage. The app supplies the implementation.
 */
namespace PSet.Core.Imaging;

/// <summary>Decodes an image stream into BGRA pixels, keeping indexed data when the source has it.</summary>
public interface IImageDecoder
{
    DecodedImage Decode(Stream src);
}
