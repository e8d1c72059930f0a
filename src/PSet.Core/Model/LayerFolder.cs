/*
 * A folder node in the layer tree whose child list keeps parent links current. Adding a node sets
 * its Parent to this folder and throws if the addition would make a folder contain itself.
 * Removing a node clears Parent only if it still points here. FindById searches depth-first, and
 * Clone rebuilds the subtree, with each cloned child linked to its new parent by the same handler.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace PSet.Core.Model;

/// <summary>子レイヤーやレイヤーフォルダを保持するコンテナ。</summary>
public sealed class LayerFolder : LayerNode
{
    /// <summary>新しいレイヤーフォルダを初期化する。</summary>
    public LayerFolder()
    {
        Children = new ChildCollection(this);
        // Subscribing in the constructor sends every change to Children, including the ones Clone
        // makes, through the parent bookkeeping.
        Children.CollectionChanged += OnChildrenChanged;
    }

    /// <summary>子ノードの一覧。</summary>
    public ObservableCollection<LayerNode> Children { get; }

    private sealed class ChildCollection : ObservableCollection<LayerNode>
    {
        private readonly LayerFolder _owner;

        public ChildCollection(LayerFolder owner) => _owner = owner;

        protected override void InsertItem(int index, LayerNode item)
        {
            EnsureNoCycle(item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, LayerNode item)
        {
            EnsureNoCycle(item);
            base.SetItem(index, item);
        }

        protected override void ClearItems()
        {
            var old = new List<LayerNode>(this);
            base.ClearItems();
            foreach (LayerNode n in old) if (ReferenceEquals(n.Parent, _owner)) n.Parent = null;
        }

        private void EnsureNoCycle(LayerNode item)
        {
            // DOC-02 11.1 不変条件5（循環禁止: 自身・自身の祖先のサブツリー・循環の再配置を拒否）。
            // Checked before the item is inserted, so a refused node leaves the collection as it was.
            if (ReferenceEquals(item, _owner) || IsAncestorOf(item, _owner))
                throw new InvalidOperationException(
                    "Cannot add a node as its own descendant; this would create a cycle (DOC-02 11.1 不変条件5).");
        }
    }

    private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // ChildCollection has already refused a node that would make a cycle, so an added node
        // gets this folder as Parent.
        if (e.NewItems != null) foreach (LayerNode n in e.NewItems) n.Parent = this;
        // Parent is cleared only while it still points here, so a node that already has another
        // parent keeps it.
        if (e.OldItems != null) foreach (LayerNode n in e.OldItems) if (ReferenceEquals(n.Parent, this)) n.Parent = null;
    }

    /// <summary>candidate がフォルダで、node がその（間接を含む）子孫にあたるかを判定する。</summary>
    private static bool IsAncestorOf(LayerNode candidate, LayerNode node)
    {
        // Only a folder can be an ancestor. The check walks up node's Parent chain; adding Root
        // into its grandchild G fails because Root is on G's chain.
        if (candidate is not LayerFolder folder) return false;
        for (var cur = node.Parent; cur != null; cur = cur.Parent)
            if (ReferenceEquals(cur, folder)) return true;
        return false;
    }

    /// <summary>指定したIDのノードをこのフォルダを起点に検索する。</summary>
    /// <param name="id">検索するキー。</param>
    /// <returns>見つかったレイヤーノード。見つからない場合は null。</returns>
    public LayerNode? FindById(Guid id)
    {
        if (Id == id)
        {
            return this;
        }

        // Each child's own Id is checked before its subtree is searched, so the first match in
        // child order wins.
        foreach (LayerNode child in Children)
        {
            if (child.Id == id)
            {
                return child;
            }

            if (child is LayerFolder folder)
            {
                LayerNode? result = folder.FindById(id);
                if (result != null)
                {
                    return result;
                }
            }
        }

        return null;
    }

    /// <inheritdoc/>
    public override LayerNode Clone()
    {
        var copy = new LayerFolder();
        CopyBaseTo(copy);
        foreach (LayerNode child in Children)
        {
            copy.Children.Add(child.Clone());
        }

        return copy;
    }
}
