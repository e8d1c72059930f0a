/*
 * A scratch BGRA bitmap with four bytes per dot in B, G, R, A order, row-major. It is allocated
 * zeroed, so every pixel starts with all four bytes, including alpha, at 0.
 */
namespace PSet.Core.Model;

/// <summary>
/// 合成・参照画像の一時ビットマップ形式（BGRA32、行主順、1ピクセル=4バイト）。
/// </summary>
public sealed class BgraBuffer
{
    /// <summary>指定したサイズでBGRAバッファを初期化する。</summary>
    /// <param name="width">バッファの幅（ドット）。1以上である必要がある。</param>
    /// <param name="height">バッファの高さ（ドット）。1以上である必要がある。</param>
    public BgraBuffer(int width, int height)
    {
        if (width < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be 1 or greater.");
        }

        if (height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be 1 or greater.");
        }

        Width = width;
        Height = height;
        // Dot (x,y) starts at byte (y*Width+x)*4; in a 10-wide buffer, dot (2,1) begins at byte
        // 48.
        Data = new byte[width * height * 4];
    }

    /// <summary>バッファ幅（ドット）。</summary>
    public int Width { get; }

    /// <summary>バッファ高さ（ドット）。</summary>
    public int Height { get; }

    /// <summary>行主順 Width*Height*4 バイト。各ピクセルは B, G, R, A の順で並ぶ。</summary>
    public byte[] Data { get; }
}
