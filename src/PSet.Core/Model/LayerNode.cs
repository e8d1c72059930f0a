/*
 * The base of the layer tree: it holds the shared properties, the parent link and a per-node set
 * of frame numbers on which the node is switched off. The effective lock and effective application
 * are found by walking up the parent chain. A clipped dot layer also depends on its clipping base
 * among its earlier siblings. The internal frame operations renumber the disabled set exactly as
 * CelCollection renumbers cels, so a layer's disabled frames refer to the same frames as its cels.
 */
namespace PSet.Core.Model;

/// <summary>レイヤーツリーの基底型。</summary>
public abstract class LayerNode
{
    private double _opacity = 1.0;
    /// <summary>
    /// A frame is applied unless its number is in this set; an empty set means the node is applied
    /// on every frame.
    /// </summary>
    private readonly HashSet<int> _disabledFrames = new();

    /// <summary>一意な識別子。</summary>
    public Guid Id { get; internal set; } = Guid.NewGuid();

    /// <summary>表示名。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>表示されているかどうか。</summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>編集不可としてマークされているかどうか。</summary>
    public bool IsLocked { get; set; }

    /// <summary>編集ロック状態を継承込みで取得する。</summary>
    public bool IsEffectivelyLocked
    {
        get
        {
            // Any locked node from this one up to the root locks it; a layer inside a locked
            // folder is effectively locked even with its own flag off.
            for (LayerNode? node = this; node != null; node = node.Parent)
            {
                if (node.IsLocked)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>不透明度（0〜1）。</summary>
    public double Opacity
    {
        get => _opacity;
        set
        {
            // Both ends are inclusive, so 0.0 and 1.0 are both accepted.
            if (value < 0.0 || value > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Opacity must be between 0.0 and 1.0.");
            }

            _opacity = value;
        }
    }

    /// <summary>親フォルダ。ルートの場合はnull。</summary>
    public LayerFolder? Parent { get; internal set; }

    /// <summary>対象フレーム番号でレイヤーが有効かどうかを返す。参照レイヤーは常に有効（DOC-02 3.3.4）。</summary>
    /// <param name="frameIndex">フレーム番号。</param>
    /// <returns>有効なら <c>true</c>。</returns>
    public virtual bool IsAppliedAt(int frameIndex)
    {
        // Virtual so a subclass can override it; ReferenceLayer returns true for every frame.
        return !_disabledFrames.Contains(frameIndex);
    }

    /// <summary>このノードが指定フレームに適用されるかを継承込みで返す（DOC-02 3.3.4）。
    /// 自分自身の無効化に加え、親フォルダの無効化も適用する。クリッピングされたレイヤーは、下端クリッピングベース（DOC-02 3.3.5 ⑫⑬）も含む。</summary>
    /// <param name="frameIndex">フレーム番号。</param>
    /// <returns>パイプライン上で適用されるなら <c>true</c>。</returns>
    public bool IsEffectivelyAppliedAt(int frameIndex)
    {
        // A frame disabled on this node or on any ancestor makes the result false right away.
        for (LayerNode? cur = this; cur != null; cur = cur.Parent)
        {
            if (!cur.IsAppliedAt(frameIndex)) return false;
        }
        // A clipped dot layer then takes its base's effective state, which in turn checks the
        // base's own ancestors and, if the base is clipped too, its base.
        if (this is DotLayer dot && dot.IsClipped)
        {
            var clipBase = FindClippingBase();
            if (clipBase != null) return clipBase.IsEffectivelyAppliedAt(frameIndex);
        }
        return true;
    }

    /// <summary>このレイヤーの下端クリッピングベースを返す。連結レイヤー群の最下端で、クリッピングされていないレイヤー。存在しなければnull（DOC-02 3.3.5 ⑫⑬）。</summary>
    private LayerNode? FindClippingBase()
    {
        var parent = Parent;
        if (parent == null) return null;
        // Scans earlier siblings toward index 0, skips clipped dot layers and returns the first
        // other node. For children [A, B(clipped), C(clipped)], C skips B and gets A. If no base
        // is found the result is null and the layer counts as applied.
        for (var i = parent.Children.IndexOf(this) - 1; i >= 0; i--)
        {
            if (parent.Children[i] is not DotLayer { IsClipped: true }) return parent.Children[i];
        }
        return null;
    }

    /// <summary>有効化を解除しているフレーム番号の列挙（昇順）。</summary>
    public IEnumerable<int> DisabledFrames
    {
        // Sorted ascending each time the sequence is enumerated, reading the live set.
        get { return _disabledFrames.Order(); }
    }

    /// <summary>指定フレームの有効化状態を設定する。</summary>
    /// <param name="frameIndex">フレーム番号。</param>
    /// <param name="applied"><c>true</c> で有効（無効化リストから除く）。</param>
    internal void SetAppliedAt(int frameIndex, bool applied)
    {
        if (applied)
        {
            _disabledFrames.Remove(frameIndex);
        }
        else
        {
            _disabledFrames.Add(frameIndex);
        }
    }

    /// <summary>フレーム挿入に伴う無効化リストを更新する。</summary>
    internal void InsertFrame(int at)
    {
        // Same rule as the cel shift: numbers at or after `at` move up by one.
        var toMove = new List<int>();
        foreach (var key in _disabledFrames)
        {
            if (key >= at)
            {
                toMove.Add(key);
            }
        }

        // Descending order keeps key+1 from colliding with a key still waiting to move. For {2,3}
        // with at=2: 3 becomes 4, then 2 becomes 3.
        toMove.Sort((a, b) => b.CompareTo(a));

        foreach (var key in toMove)
        {
            _disabledFrames.Remove(key);
            _disabledFrames.Add(key + 1);
        }
    }

    /// <summary>フレーム削除に伴う無効化リストを更新する。</summary>
    internal void RemoveFrame(int at)
    {
        // The deleted frame's flag is dropped first; later numbers then shift down in ascending
        // order.
        _disabledFrames.Remove(at);

        var toMove = new List<int>();
        foreach (var key in _disabledFrames)
        {
            if (key > at)
            {
                toMove.Add(key);
            }
        }

        toMove.Sort();

        foreach (var key in toMove)
        {
            _disabledFrames.Remove(key);
            _disabledFrames.Add(key - 1);
        }
    }

    /// <summary>フレーム並び替えに伴う無効化リストを更新する。</summary>
    internal void MoveFrame(int from, int to)
    {
        if (from == to)
        {
            return;
        }

        // Note whether `from` was disabled, and free its number before the neighbours shift.
        var movingDisabled = _disabledFrames.Remove(from);

        if (from < to)
        {
            // With from=1, to=3, flags on 2 and 3 move to 1 and 2, and frame 1's flag, if any,
            // lands on 3.
            for (var i = from + 1; i <= to; i++)
            {
                if (_disabledFrames.Remove(i))
                {
                    _disabledFrames.Add(i - 1);
                }
            }
        }
        else
        {
            for (var i = from - 1; i >= to; i--)
            {
                if (_disabledFrames.Remove(i))
                {
                    _disabledFrames.Add(i + 1);
                }
            }
        }

        // The moved frame's disabled flag lands on its new number.
        if (movingDisabled)
        {
            _disabledFrames.Add(to);
        }
    }

    /// <summary>共通プロパティをコピー先へコピーする（Clone実装用）。</summary>
    /// <param name="target">コピー先ノード。</param>
    protected void CopyBaseTo(LayerNode target)
    {
        // Id and Parent are not copied: the clone keeps its own fresh Id and gets a parent only
        // when it is added to a folder.
        target.Name = Name;
        target.IsVisible = IsVisible;
        target.IsLocked = IsLocked;
        target.Opacity = Opacity;
        // Numbers go into the target's own set, so later changes to either node do not affect the
        // other.
        foreach (int frameIndex in _disabledFrames)
        {
            target._disabledFrames.Add(frameIndex);
        }
    }

    /// <summary>深いコピーを作成する。</summary>
    /// <returns>このノードの深いコピー。</returns>
    public abstract LayerNode Clone();
}
