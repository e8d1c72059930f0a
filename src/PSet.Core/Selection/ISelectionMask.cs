using PSet.Core.Geometry;

namespace PSet.Core.Selection;

/// <summary>ドット単位の選択マスク。</summary>
public interface ISelectionMask
{
    /// <summary>選択ドットを囲む矩形を取得する。</summary>
    RectI Bounds { get; }

    /// <summary>選択ドットが一つもないかを取得する。</summary>
    bool IsEmpty { get; }

    /// <summary>指定ドットが選択されているかを返す。</summary>
    bool Contains(int dx, int dy);
}
