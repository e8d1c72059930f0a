/*
 * Keeps a layer panel in step with the project's layer tree and turns panel actions into undoable
 * edits. The tree is flattened into Rows in display order, with the last child of each folder
 * shown first. Rows skip the contents of collapsed folders. A set of selected ids, a range anchor
 * and the active layer id sit beside the rows, and RebuildRows reconciles them with the tree
 * whenever the session reports a structure or frame change. Edits go through the UndoStack.
 * Multi-step edits (visibility scrubbing, grouping, moving) apply each step without recording it
 * and then push one command, so a single undo reverts the whole gesture.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.App.ViewModels;

public sealed partial class LayerPanelViewModel : ObservableObject
{
    private readonly DocumentSession _session;
    private readonly UndoStack _undo;
    /// <summary>
    /// Collapsed state is kept by folder id, so it survives RebuildRows, which recreates every row.
    /// </summary>
    private readonly HashSet<Guid> _collapsedFolders = new();
    /// <summary>
    /// Can hold ids that have no row (children of collapsed folders). GetSelectedNodes only returns
    /// ids that currently have a row.
    /// </summary>
    private readonly HashSet<Guid> _selectedIds = new();
    /// <summary>
    /// Ids of layers whose pixels changed since the last flush; many pixel events for one layer
    /// collapse into one thumbnail refresh.
    /// </summary>
    private readonly HashSet<Guid> _pendingThumbnailRefresh = new();
    private bool _thumbnailRefreshScheduled;
    /// <summary>
    /// Row that range selection extends from; set by single, toggle and insert selection but left
    /// unchanged by SelectRange.
    /// </summary>
    private Guid? _selectionAnchorId;
    /// <summary>
    /// Set only between BeginActiveOpacityDrag and CommitActiveOpacityDrag; while set, slider
    /// changes are written straight to the layer without undo.
    /// </summary>
    private bool _isDraggingOpacity;
    private Guid _opacityDragLayerId;
    private double _opacityDragBefore;

    [ObservableProperty] private Guid _activeLayerId;
    /// <summary>
    /// Percent scale, 0 to 100, mirroring the node's 0 to 1 Opacity.
    /// </summary>
    [ObservableProperty] private double _activeOpacityPercent;

    private const string FlipHorizontalLabel = "水平方向に反転";
    private const string FlipVerticalLabel = "垂直方向に反転";

    /// <summary>
    /// Guid.Empty stands for "no active layer" throughout this class.
    /// </summary>
    public bool HasActiveLayer => ActiveLayerId != Guid.Empty;
    public LayerNode? ActiveNode => GetActiveNode();

    public bool HasMultiSelection => _selectedIds.Count > 1;

    private Project Project => _session.Project;

    public ObservableCollection<LayerNodeViewModel> Rows { get; } = new();

    public LayerPanelViewModel(DocumentSession session, UndoStack undo)
    {
        _session = session;
        _undo = undo;
        _session.StructureChanged += RebuildRows;
        _session.PixelsChanged += OnPixelsChanged;
        _session.FrameChanged += RebuildRows;
        // Set before RebuildRows so the rebuild can check that the active id still exists in the
        // tree.
        ActiveLayerId = Project.ActiveLayerId;
        RebuildRows();
    }


    public void SelectSingle(LayerNode node)
    {
        _selectedIds.Clear();
        _selectedIds.Add(node.Id);
        _selectionAnchorId = node.Id;
        SetActive(node);
        RefreshRowSelectionFlags();
    }

    /// <summary>
    /// Clicking a selected node removes it. If it was active, activity passes to whichever
    /// remaining id the hash set yields first, or is cleared. The anchor moves to the clicked node
    /// in both cases.
    /// </summary>
    public void ToggleSelect(LayerNode node)
    {
        if (_selectedIds.Contains(node.Id))
        {
            _selectedIds.Remove(node.Id);
            if (ActiveLayerId == node.Id)
            {
                LayerNode? fallback = _selectedIds.Count > 0 ? Project.RootFolder.FindById(_selectedIds.First()) : null;
                if (fallback is not null) SetActive(fallback);
                else ClearActive();
            }
        }
        else
        {
            _selectedIds.Add(node.Id);
            SetActive(node);
        }
        _selectionAnchorId = node.Id;
        RefreshRowSelectionFlags();
    }

    /// <summary>
    /// Selects every row between the anchor and the clicked row inclusive, in either direction.
    /// With the anchor at row 5 and a click on row 2, rows 2 to 5 are selected. Rows inside
    /// collapsed folders are not included.
    /// </summary>
    public void SelectRange(LayerNode node)
    {
        if (_selectionAnchorId is not { } anchor)
        {
            SelectSingle(node);
            return;
        }

        int from = FindRowIndex(anchor);
        int to = FindRowIndex(node.Id);
        // An anchor whose row is gone, for example because its folder was collapsed, degrades to a
        // plain single selection.
        if (from < 0 || to < 0)
        {
            SelectSingle(node);
            return;
        }

        int start = Math.Min(from, to);
        int end = Math.Max(from, to);
        _selectedIds.Clear();
        for (int i = start; i <= end; i++)
        {
            _selectedIds.Add(Rows[i].Node.Id);
        }
        SetActive(node);
        RefreshRowSelectionFlags();
    }

    /// <summary>
    /// Result follows row order, top of the panel first, which later grouping and moving rely on.
    /// </summary>
    public IReadOnlyList<LayerNode> GetSelectedNodes()
        => Rows.Where(r => _selectedIds.Contains(r.Node.Id)).Select(r => r.Node).ToList();

    public void ToggleVisibility(LayerNode node)
    {
        _undo.Execute(new LayerPropertyCommand("表示切替", node.Id, LayerPropertyKind.IsVisible, node.IsVisible, !node.IsVisible));
    }

    // ---- Visibility scrubbing (drag over eye icons toggles each row once) ----

    public bool IsVisibilityScrubbing { get; private set; }
    /// <summary>
    /// Rows already flipped in the current scrub, so dragging back over a row does not flip it
    /// again.
    /// </summary>
    private readonly HashSet<Guid> _scrubbedIds = new();
    private readonly List<IEditCommand> _scrubCommands = new();

    public void BeginVisibilityScrub(LayerNode node)
    {
        // Finishes any unfinished scrub first so its already-applied changes still reach the undo
        // history.
        EndVisibilityScrub();
        _scrubbedIds.Clear();
        _scrubCommands.Clear();
        IsVisibilityScrubbing = true;
        ScrubFlip(node);
    }

    public void ContinueVisibilityScrub(LayerNode node)
    {
        if (!IsVisibilityScrubbing) return;
        ScrubFlip(node);
    }

    public void EndVisibilityScrub()
    {
        if (!IsVisibilityScrubbing) return;
        IsVisibilityScrubbing = false;
        // The commands were already applied by ScrubFlip without recording, so here they are only
        // pushed. A single flip is pushed alone, several as one composite, and none pushes
        // nothing.
        if (_scrubCommands.Count == 1)
        {
            _undo.Push(_scrubCommands[0]);
        }
        else if (_scrubCommands.Count > 1)
        {
            _undo.Push(new CompositeCommand("表示切替", _scrubCommands.ToList()));
        }
        _scrubCommands.Clear();
        _scrubbedIds.Clear();
    }

    private void ScrubFlip(LayerNode node)
    {
        // HashSet.Add returns false for an id already flipped in this scrub.
        if (!_scrubbedIds.Add(node.Id)) return;
        var cmd = new LayerPropertyCommand("表示切替", node.Id, LayerPropertyKind.IsVisible, node.IsVisible, !node.IsVisible);
        _undo.ExecuteWithoutRecording(cmd);
        _scrubCommands.Add(cmd);
    }

    public void ToggleSolo(LayerNode node)
    {
        var all = CollectAllNodes();
        // The soloed set is node, its ancestor folders and, for a folder, its descendants.
        var keep = new HashSet<LayerNode>(ReferenceEqualityComparer.Instance) { node };
        for (var p = node.Parent; p is not null; p = p.Parent) keep.Add(p);
        if (node is LayerFolder soloFolder)
        {
            var descendants = new List<LayerNode>();
            Collect(soloFolder, descendants);
            keep.UnionWith(descendants);
        }
        // This is true only when the soloed set is visible and every other node is hidden. In that
        // case all nodes become visible again; otherwise everything outside the soloed set is hidden.
        bool othersHidden = all.All(n => keep.Contains(n) == n.IsVisible);
        var cmds = new List<IEditCommand>();
        foreach (var n in all)
        {
            // Example: root holds A and folder B containing C, all visible. Soloing C keeps {C, B}
            // and hides A. Soloing C again finds A hidden and B, C visible, so othersHidden is
            // true and A is shown again.
            bool target = othersHidden || keep.Contains(n);
            if (n.IsVisible != target)
            {
                cmds.Add(new LayerPropertyCommand("単独表示切替", n.Id, LayerPropertyKind.IsVisible, n.IsVisible, target));
            }
        }
        if (cmds.Count > 0)
        {
            _undo.Execute(new CompositeCommand("単独表示切替", cmds));
        }
    }

    public void Rename(LayerNode node, string newName)
    {
        // An unchanged name produces no undo entry.
        if (newName != node.Name)
        {
            _undo.Execute(new LayerPropertyCommand("名称変更", node.Id, LayerPropertyKind.Name, node.Name, newName));
        }
    }

    public void ToggleClipping(LayerNode node)
    {
        // Only DotLayer has clipping flags; other node types are ignored.
        if (node is not DotLayer dot) return;
        _undo.Execute(new LayerPropertyCommand("クリッピング切替", dot.Id, LayerPropertyKind.IsClipped, dot.IsClipped, !dot.IsClipped));
    }

    public void ToggleClippingActive()
    {
        var node = GetActiveNode();
        if (node is not null) ToggleClipping(node);
    }

    public void ToggleClipTransparent(LayerNode node)
    {
        if (node is not DotLayer dot) return;
        _undo.Execute(new LayerPropertyCommand("クリップの透過切替", dot.Id, LayerPropertyKind.IsClipTransparent, dot.IsClipTransparent, !dot.IsClipTransparent));
    }

    public void ToggleClipTransparentActive()
    {
        var node = GetActiveNode();
        if (node is not null) ToggleClipTransparent(node);
    }

    /// <summary>
    /// Children are ordered bottom to top, so index idx - 1 is the layer directly below. Merging
    /// needs a DotLayer there. A layer at index 0 has nothing below it.
    /// </summary>
    public bool CanMergeDownActive()
    {
        if (GetActiveNode() is not DotLayer dot) return false;
        LayerFolder parent = dot.Parent ?? Project.RootFolder;
        int idx = parent.Children.IndexOf(dot);
        if (idx <= 0) return false;
        return parent.Children[idx - 1] is DotLayer;
    }

    public void MergeDownActive()
    {
        if (!CanMergeDownActive()) return;
        var source = (DotLayer)GetActiveNode()!;
        LayerFolder parent = source.Parent ?? Project.RootFolder;
        int sourceIdx = parent.Children.IndexOf(source);
        var target = (DotLayer)parent.Children[sourceIdx - 1];

        // Only the cels of the current frame are merged; GetOrCreate gives both layers a cel for
        // that frame if they lack one.
        int frame = Project.ViewState.CurrentFrameIndex;
        var src = source.Cels.GetOrCreate(frame);
        var dst = target.Cels.GetOrCreate(frame);

        // クリッピングされたレイヤーの結合では、クリップ元の描画済み部分だけを反映する。
        DotLayer? clipBase = null;
        PixelBuffer? clipInput = null;
        if (source.IsClipped)
        {
            // The search starts at the merge target itself, so a non-clipped target is its own
            // clip base.
            clipBase = FindClipBase(parent, sourceIdx - 1);
            if (clipBase is not null) clipInput = clipBase.Cels.GetOrCreate(frame);
        }

        // Source pixels equal to the palette's canvas default index count as unset and never
        // overwrite the target.
        var byte0 = Project.Palette.CanvasDefaultIndex;

        // Shadow-compose: apply source cel onto dst via a stroke, recording dirty tiles for undo
        var sss = new StrokeShadowBuffer(target, frame);
        for (int y = 0; y < dst.Height; y++)
        {
            for (int x = 0; x < dst.Width; x++)
            {
                byte s = src[x, y];
                if (s == byte0) continue;
                // With a clip base, a source pixel is copied only where the base's pixel is set.
                // An unclipped source, or one with no base found, copies all of its set pixels.
                if (clipInput is not null && clipInput[x, y] == byte0) continue;
                sss.Write(x, y, s);
            }
        }
        var modifyCmd = sss.EndStroke("下のレイヤーと結合", target.Id);

        var removeCmd = new LayerRemoveCommand("下のレイヤーと結合", parent.Id, sourceIdx, source);
        // When EndStroke yields no command, the merge records only the removal of the source
        // layer. Otherwise the pixel change comes before the removal in one composite.
        IEditCommand? combined = modifyCmd is not null
            ? new CompositeCommand("下のレイヤーと結合", [modifyCmd, removeCmd])
            : removeCmd;

        _undo.Execute(combined);
        // The source no longer exists after the merge, so selection and activity move to the
        // target.
        _selectedIds.Remove(source.Id);
        _selectedIds.Add(target.Id);
        SetActive(target);
    }

    /// <summary>
    /// Walks downward from fromIndex past clipped DotLayers. The first unclipped DotLayer is the
    /// base; a non-DotLayer or running out of layers gives null. Example: children [Base, Clip1,
    /// Clip2] with Clip2 merging: search starts at 1, Clip1 is clipped, and index 0 returns Base.
    /// </summary>
    private static DotLayer? FindClipBase(LayerFolder parent, int fromIndex)
    {
        for (int i = fromIndex; i >= 0; i--)
        {
            if (parent.Children[i] is not DotLayer d) return null;
            if (!d.IsClipped) return d;
        }
        return null;
    }

    public void AddDotLayer()
    {
        var canvas = Project.Canvas;
        // The new layer is canvas-sized and filled with the canvas default index.
        var node = new DotLayer(canvas.Width, canvas.Height, Project.Palette.CanvasDefaultIndex)
        {
            Name = NextLayerName()
        };
        InsertAboveActive(node);
    }

    public void AddFolder()
    {
        var node = new LayerFolder { Name = "新規フォルダ" };
        InsertAboveActive(node);
    }

    public void AddFlattenedLayer()
    {
        var layer = FlattenedLayerBuilder.Build(Project, Project.ViewState.CurrentFrameIndex, NextFlattenedLayerName());
        InsertAboveActive(layer);
    }

    public void AddImportedDotLayer(
        ReadOnlySpan<byte> indices,
        int sourceWidth,
        int sourceHeight,
        int destX,
        int destY,
        string name)
    {
        var layer = ImportedDotLayerBuilder.Build(
            Project,
            Project.ViewState.CurrentFrameIndex,
            indices,
            sourceWidth,
            sourceHeight,
            destX,
            destY,
            name);
        InsertAboveActive(layer);
    }

    public void AddReferenceLayer(DecodedImage source, string sourceName)
    {
        // The reference image starts scaled by the inverse of the dot aspect's display scale; a
        // DisplayScaleX of 2 gives ScaleX 0.5.
        var aspect = AspectMetrics.For(Project.DotAspect);
        var layer = new ReferenceLayer
        {
            Source = source,
            SourceName = sourceName,
            Name = sourceName,
            Transform = new Transform2D
            {
                ScaleX = 1.0 / aspect.DisplayScaleX,
                ScaleY = 1.0 / aspect.DisplayScaleY
            }
        };
        InsertAboveActive(layer);
    }

    public void Duplicate(LayerNode node)
    {
        var clone = node.Clone();
        clone.Name = node.Name + " のコピー";
        // Passing the original as reference places the copy directly above it rather than above
        // the active layer.
        InsertAboveActive(clone, node);
    }

    public void DuplicateActive()
    {
        var node = GetActiveNode();
        if (node is not null) Duplicate(node);
    }

    /// <summary>
    /// "Empty" is judged for the current frame only. A dot layer is empty when it has no cel for
    /// that frame or every pixel is the default index. A folder is empty only with no children,
    /// even if all of them are empty. A reference layer is never empty, and any other node type
    /// always is.
    /// </summary>
    public bool IsEmpty(LayerNode node)
    {
        return node switch
        {
            DotLayer dot => !dot.Cels.TryGet(Project.ViewState.CurrentFrameIndex, out var buffer)
                || IsAllUnset(buffer, Project.Palette.CanvasDefaultIndex),
            LayerFolder folder => folder.Children.Count == 0,
            ReferenceLayer => false,
            _ => true
        };
    }

    public bool FlipSelected(FlipDirection direction)
    {
        string label = direction switch
        {
            FlipDirection.Horizontal => FlipHorizontalLabel,
            FlipDirection.Vertical => FlipVerticalLabel,
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };

        var targets = new List<DotLayer>();
        // Only top-level selected, visible, unlocked dot layers are flipped; folders are not
        // searched for layers inside them.
        foreach (var node in GetTopLevelSelected())
        {
            if (node is DotLayer dot && node.IsVisible && !node.IsLocked)
            {
                targets.Add(dot);
            }
        }
        if (targets.Count == 0) return false;

        var selection = Project.Selection;
        // A non-empty selection limits the flip to the masked area; otherwise the whole layer is
        // flipped.
        var mask = selection is { IsEmpty: false } ? selection : null;

        int frame = Project.ViewState.CurrentFrameIndex;
        byte passThrough = Project.Palette.CanvasDefaultIndex;

        var cmds = new List<IEditCommand>();
        foreach (var target in targets)
        {
            var flipCommand = LayerFlipper.Flip(target, frame, direction, mask, passThrough, label);
            if (flipCommand is not null) cmds.Add(flipCommand);
        }
        // Returns false when nothing was flipped, so callers can tell no edit was made.
        if (cmds.Count == 0) return false;

        _undo.Execute(cmds.Count == 1 ? cmds[0] : new CompositeCommand(label, cmds));
        return true;
    }

    public bool IsAnySelectedNonEmpty() => GetTopLevelSelected().Any(n => !IsEmpty(n));

    public void DeleteSelected()
    {
        // Top-level nodes only, since removing a folder already takes its descendants with it.
        var selected = GetTopLevelSelected();
        if (selected.Count == 0) return;

        // 各ノードを親ごとに分けて、インデックスの大きい側から外すとき他ノードのインデックスがずれないように順序を保つ。
        var cmds = new List<IEditCommand>();
        foreach (var group in selected.GroupBy(n => n.Parent ?? Project.RootFolder))
        {
            var parent = group.Key;
            // Example: nodes at indices 1 and 3 in one folder give removals at 3 and then 1. The
            // other order would record index 3 for a node that had already moved to 2.
            foreach (var node in group.OrderByDescending(n => parent.Children.IndexOf(n)))
            {
                int idx = parent.Children.IndexOf(node);
                if (idx < 0) continue;
                cmds.Add(new LayerRemoveCommand("レイヤー削除", parent.Id, idx, node));
            }
        }
        if (cmds.Count == 0) return;
        _undo.Execute(cmds.Count == 1 ? cmds[0] : new CompositeCommand("レイヤー削除", cmds));

        // Descendants of removed folders stay in _selectedIds here; RebuildRows drops ids that are
        // no longer in the tree.
        var removedIds = selected.Select(n => n.Id).ToHashSet();
        _selectedIds.ExceptWith(removedIds);
        if (removedIds.Contains(ActiveLayerId))
        {
            ClearActive();
        }
    }

    public void GroupSelectedIntoFolder()
    {
        var topLevel = GetTopLevelSelected();
        if (topLevel.Count == 0) return;

        // アクティブノードが選択に含まれていればそれを、なければ先頭の選択ノードを配置の基準にする。
        LayerNode anchorSource;
        // The new folder is placed directly above this node in its parent.
        if (GetActiveNode() is { } active && topLevel.Contains(active)) anchorSource = active;
        else anchorSource = topLevel[0];

        var parent = anchorSource.Parent ?? Project.RootFolder;
        int referenceIndex = parent.Children.IndexOf(anchorSource);
        if (referenceIndex < 0) return;

        var newFolder = new LayerFolder { Name = "新規フォルダ" };
        var addFolderCmd = new LayerAddCommand("フォルダにまとめる", parent.Id, referenceIndex + 1, newFolder);
        // The folder is added right away, so the following moves can look it up and target it.
        _undo.ExecuteWithoutRecording(addFolderCmd);
        var commands = new List<IEditCommand> { addFolderCmd };

        // 選択ノードを順に新規フォルダへ移動する。
        LayerNode? itemInsertAfter = null;
        bool itemInsertAfterSet = false;
        // topLevel is in panel order, top first. The first node goes to the empty folder; each
        // later node is placed with insertAfter = true relative to the previous one, which lowers
        // it by one list index. With A above B in the panel, the folder becomes [B, A], so A still
        // shows above B.
        foreach (var node in topLevel)
        {
            var moveCmd = TryBuildMoveCommand(node, newFolder, itemInsertAfter, itemInsertAfterSet);
            if (moveCmd is not null)
            {
                _undo.ExecuteWithoutRecording(moveCmd);
                commands.Add(moveCmd);
            }
            itemInsertAfter = node;
            itemInsertAfterSet = true;
        }

        // The folder add and all moves undo as one step.
        _undo.Push(new CompositeCommand("フォルダにまとめる", commands));
        _selectedIds.Clear();
        _selectedIds.Add(newFolder.Id);
        SetActive(newFolder);
    }

    public void ToggleExpanded(LayerNode node)
    {
        if (node is not LayerFolder folder) return;
        // Remove returns true when the folder was collapsed, which expands it; otherwise it is
        // collapsed.
        if (!_collapsedFolders.Remove(folder.Id))
        {
            _collapsedFolders.Add(folder.Id);
        }
        RebuildRows();
    }

    /// <summary>
    /// Non-folders always report expanded.
    /// </summary>
    public bool IsExpanded(LayerNode node) => node is not LayerFolder folder || !_collapsedFolders.Contains(folder.Id);

    // ---- Opacity slider drag commit ----

    public void BeginActiveOpacityDrag()
    {
        var node = GetActiveNode();
        if (node is null) return;
        _isDraggingOpacity = true;
        _opacityDragLayerId = node.Id;
        // Captures the value before the drag; the intermediate values are never recorded.
        _opacityDragBefore = node.Opacity;
    }

    public void CommitActiveOpacityDrag()
    {
        // Cleared first so no later slider change is written to the layer without undo.
        _isDraggingOpacity = false;
        var node = GetActiveNode();
        // If the active layer changed during the drag, no undo entry is made. An unchanged final
        // value also makes none.
        if (node is null || node.Id != _opacityDragLayerId) return;
        var after = node.Opacity;
        if (after == _opacityDragBefore) return;
        _undo.Execute(new LayerPropertyCommand("不透明度変更", node.Id, LayerPropertyKind.Opacity, _opacityDragBefore, after));
    }

    // ---- Drag & Drop (rows) ----

    public bool CanMoveInto(LayerNode source, LayerFolder targetFolder)
    {
        if (ReferenceEquals(source, targetFolder)) return false;
        if (source is LayerFolder sourceFolder)
        {
            LayerFolder? walk = targetFolder;
            while (walk is not null)
            {
                if (ReferenceEquals(walk, sourceFolder)) return false;
                walk = walk.Parent;
            }
        }
        return true;
    }

    public void MoveNode(LayerNode source, LayerFolder targetParent, LayerNode? targetSibling, bool insertAfter)
    {
        // ドラッグ元が複数選択に含まれていれば選択ノード全体を、そうでなければドラッグ元のみを順に移動する。
        var topLevel = _selectedIds.Contains(source.Id) && _selectedIds.Count > 1
            ? GetTopLevelSelected()
            : [source];

        // One illegal target cancels the whole drop, so a drop never moves only some of the nodes.
        if (topLevel.Any(n => !CanMoveInto(n, targetParent))) return;

        var commands = new List<IEditCommand>();
        LayerNode? anchor = targetSibling;
        bool anchorInsertAfter = insertAfter;

        // Each move is applied before the next is built, so index lookups see the updated tree.
        // Later nodes are chained after the previous one to keep their panel order.
        foreach (var node in topLevel)
        {
            var cmd = TryBuildMoveCommand(node, targetParent, anchor, anchorInsertAfter);
            if (cmd is not null)
            {
                _undo.ExecuteWithoutRecording(cmd);
                commands.Add(cmd);
            }
            anchor = node;
            anchorInsertAfter = true;
        }

        if (commands.Count == 0) return;
        _undo.Push(commands.Count == 1 ? commands[0] : new CompositeCommand("並べ替え", commands));
    }

    /// <summary>
    /// Indices are into Children, bottom first, and toIndex is the position after the node is taken
    /// out of its old place. With no sibling the node goes to the end, the top of the folder.
    /// insertAfter places it just below the sibling in the panel; otherwise it goes just above.
    /// Returns null when the node is not found or would not move.
    /// </summary>
    private LayerMoveCommand? TryBuildMoveCommand(LayerNode node, LayerFolder targetParent, LayerNode? targetSibling, bool insertAfter)
    {
        var srcParent = node.Parent ?? Project.RootFolder;
        int fromIndex = srcParent.Children.IndexOf(node);
        if (fromIndex < 0) return null;

        int toIndex;
        if (targetSibling is null)
        {
            toIndex = targetParent.Children.Count;
            // Example: children [a, b, c], moving a to the end: Count is 3, and since a is taken
            // out first, toIndex becomes 2, giving [b, c, a].
            if (ReferenceEquals(srcParent, targetParent) && fromIndex < toIndex) toIndex--;
        }
        else
        {
            int siblingIndex = targetParent.Children.IndexOf(targetSibling);
            if (siblingIndex < 0)
            {
                toIndex = targetParent.Children.Count;
            }
            else
            {
                toIndex = insertAfter ? siblingIndex : siblingIndex + 1;
                // Example: [a, b, c], moving a above c: siblingIndex 2 gives 3, and a sitting
                // below c lowers it to 2.
                if (ReferenceEquals(srcParent, targetParent) && fromIndex < siblingIndex) toIndex--;
            }
        }

        if (ReferenceEquals(srcParent, targetParent))
        {
            // Within one folder the list does not grow, so the highest valid position is Count -
            // 1.
            toIndex = Math.Clamp(toIndex, 0, targetParent.Children.Count - 1);
        }

        if (ReferenceEquals(srcParent, targetParent) && toIndex == fromIndex) return null;

        return new LayerMoveCommand("並べ替え", srcParent.Id, fromIndex, targetParent.Id, toIndex);
    }

    // ---- Thumbnail refresh (coalesced) ----

    private void OnPixelsChanged(Guid layerId, RectI dirtyRect)
    {
        // Events arriving before the flush only add ids, so each layer is refreshed once per
        // flush.
        _pendingThumbnailRefresh.Add(layerId);
        ScheduleThumbnailRefresh();
    }

    private void ScheduleThumbnailRefresh()
    {
        // At most one callback is queued at a time; Render priority runs it with the next render
        // pass.
        if (_thumbnailRefreshScheduled) return;
        _thumbnailRefreshScheduled = true;
        Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(FlushThumbnailRefresh));
    }

    private void FlushThumbnailRefresh()
    {
        // Reset first so pixel changes during or after the flush queue a new one.
        _thumbnailRefreshScheduled = false;
        if (_pendingThumbnailRefresh.Count == 0) return;
        // Ids with no row, such as layers in collapsed folders, are cleared without a refresh.
        foreach (var row in Rows)
        {
            if (_pendingThumbnailRefresh.Contains(row.Node.Id))
            {
                row.RefreshThumbnail(Project.ViewState.CurrentFrameIndex, Project.Palette, Project.Palette.CanvasDefaultIndex);
            }
        }
        _pendingThumbnailRefresh.Clear();
    }

    // ---- Active layer / selection helpers ----

    private void SetActive(LayerNode node)
    {
        // The project's active id and the bound property are always written together.
        Project.ActiveLayerId = node.Id;
        ActiveLayerId = node.Id;
        ActiveOpacityPercent = node.Opacity * 100.0;
    }

    private void ClearActive()
    {
        Project.ActiveLayerId = Guid.Empty;
        ActiveLayerId = Guid.Empty;
    }

    /// <summary>
    /// Drops nodes that have a selected ancestor so folder-wide actions do not handle a child
    /// twice.
    /// </summary>
    private List<LayerNode> GetTopLevelSelected()
        => GetSelectedNodes().Where(n => !IsDescendantOfAnySelected(n)).ToList();

    private bool IsDescendantOfAnySelected(LayerNode node)
    {
        var parent = node.Parent;
        while (parent is not null)
        {
            if (_selectedIds.Contains(parent.Id)) return true;
            parent = parent.Parent;
        }
        return false;
    }

    private int FindRowIndex(Guid id)
    {
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Node.Id == id) return i;
        }
        return -1;
    }

    private void RefreshRowSelectionFlags()
    {
        foreach (var row in Rows)
        {
            row.IsSelected = _selectedIds.Contains(row.Node.Id);
        }
        // HasMultiSelection is computed, so its change has to be announced by hand.
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    /// <summary>
    /// Looks the node up by id each time; gives null once the node has left the tree.
    /// </summary>
    private LayerNode? GetActiveNode() => ActiveLayerId == Guid.Empty ? null : Project.RootFolder.FindById(ActiveLayerId);

    private void InsertAboveActive(LayerNode node, LayerNode? referenceNode = null)
    {
        referenceNode ??= GetActiveNode();
        LayerFolder parent;
        int index;
        if (referenceNode is not null)
        {
            parent = referenceNode.Parent ?? Project.RootFolder;
            // Children run bottom to top, so index + 1 places the node right above the reference
            // in the panel. With no reference it goes to the end of the root, the top of the
            // panel.
            index = parent.Children.IndexOf(referenceNode) + 1;
        }
        else
        {
            parent = Project.RootFolder;
            index = parent.Children.Count;
        }
        _undo.Execute(new LayerAddCommand("レイヤー追加", parent.Id, index, node));
        _selectedIds.Clear();
        _selectedIds.Add(node.Id);
        _selectionAnchorId = node.Id;
        SetActive(node);
        RefreshRowSelectionFlags();
    }

    private string NextLayerName()
    {
        // Numbers from the count of dot layers, so three existing dot layers give "レイヤー4", whether
        // or not that name is taken.
        int count = CollectAllNodes().Count(node => node is DotLayer) + 1;
        return $"レイヤー{count}";
    }

    private string NextFlattenedLayerName()
    {
        var existing = CollectAllNodes().Select(node => node.Name).ToHashSet();
        // Uses the smallest unused number: with only "統合イメージ2" present the result is "統合イメージ1".
        int index = 1;
        while (existing.Contains($"統合イメージ{index}")) index++;
        return $"統合イメージ{index}";
    }

    private static bool IsAllUnset(PixelBuffer buffer, byte passThroughIndex)
    {
        foreach (var v in buffer.Data)
        {
            if (v != passThroughIndex) return false;
        }
        return true;
    }

    private List<LayerNode> CollectAllNodes()
    {
        var result = new List<LayerNode>();
        Collect(Project.RootFolder, result);
        return result;
    }

    /// <summary>
    /// Depth-first, each folder's children in list order before moving on; the root folder itself
    /// is not added.
    /// </summary>
    private static void Collect(LayerFolder folder, List<LayerNode> result)
    {
        foreach (var child in folder.Children)
        {
            result.Add(child);
            if (child is LayerFolder sub) Collect(sub, result);
        }
    }

    private void RebuildRows()
    {
        // Rows are recreated from scratch, dropping per-row state such as IsSelected until the
        // refresh below.
        Rows.Clear();
        AppendFolder(Project.RootFolder, 0);
        // Ids of nodes removed from the tree are pruned from the selection, and a vanished active
        // id is cleared.
        _selectedIds.RemoveWhere(id => Project.RootFolder.FindById(id) is null);
        if (ActiveLayerId != Guid.Empty && Project.RootFolder.FindById(ActiveLayerId) is null)
        {
            ActiveLayerId = Guid.Empty;
        }
        var active = GetActiveNode();
        if (active is not null)
        {
            // Keeps the slider in step with opacity changes made elsewhere, such as undo.
            ActiveOpacityPercent = active.Opacity * 100.0;
        }
        RefreshRowSelectionFlags();
    }

    private void AppendFolder(LayerFolder folder, int indentLevel)
    {
        // レイヤーパネルは上にあるレイヤーから順に表示するため、内部リストの末尾から積む。
        for (int i = folder.Children.Count - 1; i >= 0; i--)
        {
            var node = folder.Children[i];
            Rows.Add(new LayerNodeViewModel(node, indentLevel, Project.ViewState.CurrentFrameIndex, Project.Palette, Project.Palette.CanvasDefaultIndex, isExpanded: !_collapsedFolders.Contains(node.Id)));
            if (node is LayerFolder childFolder && !_collapsedFolders.Contains(childFolder.Id))
            {
                AppendFolder(childFolder, indentLevel + 1);
            }
        }
    }

    /// <summary>
    /// Generated hook for ActiveOpacityPercent changes. It writes only during a drag and only to
    /// the layer the drag began on. The percent is clamped to 0 to 1, so 150 becomes 1.0.
    /// </summary>
    partial void OnActiveOpacityPercentChanged(double value)
    {
        if (!_isDraggingOpacity) return;
        var node = GetActiveNode();
        if (node is null || node.Id != _opacityDragLayerId) return;
        node.Opacity = Math.Clamp(value / 100.0, 0.0, 1.0);
        _session.RaiseStructureChanged();
    }
}
