/*
 * A layer that shows a decoded image instead of editable dots. It is applied on every frame
 * whatever its own disabled frames say. Cloning shares the decoded image but gives the copy its
 * own transform.
 */
using PSet.Core.Geometry;
using PSet.Core.Imaging;

namespace PSet.Core.Model;

/// <summary>任意のPNGを参照する読み取り専用レイヤー（DOC-02 3.4）。</summary>
public sealed class ReferenceLayer : LayerNode
{
    /// <summary>元PNGのデコード済みピクセルデータ。</summary>
    public required DecodedImage Source { get; init; }

    /// <summary>元PNGの参照時ファイル名（DOC-02 3.4.2）。</summary>
    public string SourceName { get; set; } = string.Empty;

    /// <summary>反転・拡大縮小の設定値。</summary>
    public Transform2D Transform { get; init; } = new();

    /// <summary>参照元が見つからないかどうか（DOC-02 3.4.1）。</summary>
    public bool IsSourceMissing { get; internal set; }

    /// <inheritdoc/>
    public override bool IsAppliedAt(int frameIndex)
    {
        // The node's own disabled-frame set is ignored; a disabled ancestor still switches it off
        // through IsEffectivelyAppliedAt.
        return true;
    }

    /// <inheritdoc/>
    public override LayerNode Clone()
    {
        // Source is shared between the original and the clone, while Transform is copied.
        var copy = new ReferenceLayer
        {
            Source = Source,
            SourceName = SourceName,
            Transform = Transform.Clone(),
            IsSourceMissing = IsSourceMissing,
        };
        CopyBaseTo(copy);
        return copy;
    }
}
