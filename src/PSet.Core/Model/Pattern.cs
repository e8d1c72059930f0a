/*
 * A named block of bytes with fixed dimensions. The constructor only checks that the array length
 * equals width times height, then keeps the array itself.
 */
namespace PSet.Core.Model;

/// <summary>登録されたパターン1件（DOC-02 3.8.2）。</summary>
public sealed class Pattern
{
    /// <summary>幅・高さ・ピクセル列を指定してパターンを初期化する。</summary>
    /// <param name="width">パターンの幅（ドット）。</param>
    /// <param name="height">パターンの高さ（ドット）。</param>
    /// <param name="pixels">左上起点行主順 width*height バイトの参照テーブル。</param>
    public Pattern(int width, int height, byte[] pixels)
    {
        // A 4×2 pattern needs exactly 8 bytes. The dimensions are not range-checked on their own,
        // so 0×0 with an empty array is accepted.
        if (pixels.Length != width * height)
        {
            throw new ArgumentException($"pixels.Length ({pixels.Length}) must equal width * height ({width * height}).", nameof(pixels));
        }

        Width = width;
        Height = height;
        Pixels = pixels;
    }

    /// <summary>一意な識別子。</summary>
    public Guid Id { get; internal set; } = Guid.NewGuid();

    /// <summary>表示名。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>幅（ドット）。</summary>
    public int Width { get; }

    /// <summary>高さ（ドット）。</summary>
    public int Height { get; }

    /// <summary>左上起点行主順で width*height バイトの参照テーブル。</summary>
    public byte[] Pixels { get; }
}
