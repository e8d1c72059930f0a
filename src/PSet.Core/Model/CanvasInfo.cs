/*
 * Holds immutable canvas dimensions in dots and checks on construction that width and height are
 * each at least 1.
 */
namespace PSet.Core.Model;

/// <summary>キャンバス寸法をドット単位で保持する。</summary>
public sealed class CanvasInfo
{
    /// <summary>幅と高さを指定してキャンバス情報を初期化する。</summary>
    /// <param name="width">キャンバスの幅（ドット）。1以上である必要がある。</param>
    /// <param name="height">キャンバスの高さ（ドット）。1以上である必要がある。</param>
    public CanvasInfo(int width, int height)
    {
        // Width is checked first, so when both are below 1 the exception names width.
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
    }

    /// <summary>キャンバスの幅（ドット）を取得する。</summary>
    public int Width { get; }

    /// <summary>キャンバスの高さ（ドット）を取得する。</summary>
    public int Height { get; }
}
