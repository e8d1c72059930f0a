/*
 * Builds the opaque source image for CrtFilter. Each dot is blended over the backdrop by its alpha
 * and repeated as a prescaleX×prescaleY block of BGRA pixels with alpha 255. Only the first output
 * row of each dot row is written pixel by pixel, and the other rows of the block are copied from
 * it.
 */
using PSet.Core.Model;

namespace PSet.Core.Imaging;

// CRT に通す前の原画を作る。ドット画像を背景に合成し、prescaleX×prescaleY 倍に拡大する。
public static class CrtSourceBuilder
{
    public static void BuildNative(byte[] dotBgra, int dotWidth, int dotHeight, int prescaleX, int prescaleY, in CrtBackground background, byte[] destination)
    {
        ArgumentNullException.ThrowIfNull(dotBgra);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(dotHeight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(prescaleX, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(prescaleY, 1);

        int width = dotWidth * prescaleX;
        int height = dotHeight * prescaleY;
        if (dotBgra.Length < dotWidth * dotHeight * 4)
        {
            throw new ArgumentException("入力バッファの長さが不足している。", nameof(dotBgra));
        }

        if (destination.Length < width * height * 4)
        {
            throw new ArgumentException("出力バッファの長さが不足している。", nameof(destination));
        }

        int lineBytes = width * 4;
        for (int y = 0; y < dotHeight; y++)
        {
            int srcRow = y * dotWidth * 4;
            int dstRowBase = y * prescaleY * lineBytes;
            for (int x = 0; x < dotWidth; x++)
            {
                int srcIndex = srcRow + x * 4;
                byte alpha = dotBgra[srcIndex + 3];
                // The backdrop is looked up by dot index, not by output pixel, so one checker
                // square spans 4 dots, which is 4×prescaleX output pixels.
                Rgb24 bg = background.ColorAt(x, y);
                byte b = Blend(dotBgra[srcIndex], bg.B, alpha);
                byte g = Blend(dotBgra[srcIndex + 1], bg.G, alpha);
                byte r = Blend(dotBgra[srcIndex + 2], bg.R, alpha);
                int dstPixelRow = dstRowBase + x * prescaleX * 4;
                for (int px = 0; px < prescaleX; px++)
                {
                    int dst = dstPixelRow + px * 4;
                    destination[dst] = b;
                    destination[dst + 1] = g;
                    destination[dst + 2] = r;
                    destination[dst + 3] = 255;
                }
            }

            for (int py = 1; py < prescaleY; py++)
            {
                // Must come after the pixel loop, because it copies the row just filled; with
                // prescaleY 1 it does nothing.
                Array.Copy(destination, dstRowBase, destination, dstRowBase + py * lineBytes, lineBytes);
            }
        }
    }

    // alpha 0/255 は背景色かソース色そのものになるため計算を省く。中間値だけ整数合成する。
    private static byte Blend(byte source, byte background, byte alpha)
    {
        if (alpha == 0)
        {
            return background;
        }

        // Integer blend with +127 for rounding: source 200 over 0 at alpha 128 gives (25600 + 127)
        // / 255 = 100.
        return alpha == 255 ? source : (byte)((source * alpha + background * (255 - alpha) + 127) / 255);
    }
}
