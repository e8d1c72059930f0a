/*
 * A drawable layer whose pixels live in a per-frame cel collection, with two clipping flags.
 * Cloning deep-copies the cels and then the shared LayerNode state.
 */
namespace PSet.Core.Model;

/// <summary>ドット画像を保持する描画可能レイヤー。</summary>
public sealed class DotLayer : LayerNode
{
    /// <summary>指定したキャンバスサイズで新しいドットレイヤーを初期化する。</summary>
    /// <param name="width">初期セルの幅（ドット）。</param>
    /// <param name="height">初期セルの高さ（ドット）。</param>
    public DotLayer(int width, int height, byte fillValue = PixelBuffer.TransparentIndex)
    {
        // fillValue is handed to the collection, so every cel created later starts filled with it.
        Cels = new CelCollection(width, height, fillValue);
    }

    /// <summary>
    /// Used by Clone to adopt an already copied cel collection instead of allocating an empty one.
    /// </summary>
    private DotLayer(CelCollection cels, bool isClipped, bool isClipTransparent)
    {
        Cels = cels;
        IsClipped = isClipped;
        IsClipTransparent = isClipTransparent;
    }

    /// <summary>フレームごとのセルコレクションを取得する（不在=透明の規約はこの型で実装する）。</summary>
    public CelCollection Cels { get; }

    /// <summary>クリッピングを有効にするかを取得・設定する。</summary>
    public bool IsClipped { get; set; }

    /// <summary>一部コードで隠す挙動（クリッピングコードとして使う）を取得・設定する（DOC-02 4.5.4）。</summary>
    public bool IsClipTransparent { get; set; }

    /// <inheritdoc/>
    public override LayerNode Clone()
    {
        var copy = new DotLayer(Cels.Clone(), IsClipped, IsClipTransparent);
        // Base properties (name, visibility, lock, opacity, disabled frames) are copied
        // afterwards; the copy keeps the fresh Id it received at construction.
        CopyBaseTo(copy);
        return copy;
    }
}
