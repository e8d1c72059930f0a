/*
 * Mirrors the project's layer tree as a flat, top-first list of row view models and turns panel
 * gestures into undoable edit commands on the shared UndoStack. Selection is a set of node Ids
 * plus an active Id, kept in step with the project and pruned whenever the rows are rebuilt.
 * Session events drive the panel: structure and frame changes rebuild every row, while pixel
 * changes only queue the affected layers for one batched thumbnail refresh on the dispatcher.
 * Opacity and visibility drags write the model directly while they run and record a single undo
 * entry on release, so their Begin and Commit/End calls must be paired.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.App.Resources;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App.ViewModels;

public sealed partial class LayerPanelViewModel : ObservableObject
{
    /// <summary>
    /// Undo labels for FlipSelected, chosen by flip direction.
    /// </summary>
    private const string FlipHorizontalLabel = "水平方向に反転";
    private const string FlipVerticalLabel = "垂直方向に反転";

    private readonly DocumentSession _session;
    private readonly UndoStack _undo;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Collapsed state is kept only in the panel, not in the model, and is not undoable;
    /// AppendFolder skips the children of these folders.
    /// </summary>
    private readonly HashSet<Guid> _collapsedFolders = [];
    /// <summary>
    /// Selected node Ids; Ids whose nodes are no longer in the tree are removed by RebuildRows.
    /// </summary>
    private readonly HashSet<Guid> _selectedIds = [];
    /// <summary>
    /// Layer Ids whose thumbnails must be redrawn on the next flush; FlushThumbnailRefresh empties
    /// the set.
    /// </summary>
    private readonly HashSet<Guid> _pendingThumbnailRefresh = [];
    /// <summary>
    /// True while a flush is queued on the dispatcher, so a burst of pixel events queues only one
    /// callback.
    /// </summary>
    private bool _thumbnailRefreshScheduled;
    /// <summary>
    /// Fixed end of a Shift range; SelectRange does not move it, so repeated range clicks all
    /// extend from the same row.
    /// </summary>
    private Guid? _selectionAnchorId;

    // 不透明度スライダーのドラッグ中はモデルへの書き戻しのみ行い、
    // Undo 登録は離された時に 1 回だけ行う
    private bool _isDraggingOpacity;
    /// <summary>
    /// Layer and opacity captured by BeginActiveOpacityDrag; the commit compares against them to
    /// decide whether anything is recorded.
    /// </summary>
    private Guid _opacityDragLayerId;
    private double _opacityDragBefore;

    // 表示トグルをドラッグしてまとめてオン/オフする間の Undo 記録。
    // 「ドラッグ中はモデルのみ直接書き換え、確定時に1件記録」という不透明度ドラッグと同じ方針
    private readonly HashSet<Guid> _scrubbedIds = [];
    /// <summary>
    /// Commands already applied with ExecuteWithoutRecording during the scrub, waiting to be pushed
    /// together when it ends.
    /// </summary>
    private readonly List<IEditCommand> _scrubCommands = [];

    /// <summary>現在フレームで適用中の行のみを一覧に表示する</summary>
    [ObservableProperty]
    private bool _showOnlyAppliedLayers;

    /// <summary>
    /// Rows run top-first in the panel, which is the reverse of each folder's Children index order.
    /// </summary>
    public ObservableCollection<LayerNodeViewModel> Rows { get; } = [];

    /// <summary>
    /// Guid.Empty means no active layer.
    /// </summary>
    [ObservableProperty]
    private Guid _activeLayerId;

    /// <summary>
    /// Percent form (0–100) of the active node's opacity; it is written back to the model only
    /// while an opacity drag is running.
    /// </summary>
    [ObservableProperty]
    private double _activeOpacityPercent;

    public bool HasActiveLayer => ActiveLayerId != Guid.Empty;

    /// <summary>
    /// Looked up in the tree on every read, so it is null once the Id no longer resolves.
    /// </summary>
    public LayerNode? ActiveNode => GetActiveNode();

    /// <summary>
    /// Derived from a HashSet, so RefreshRowSelectionFlags raises its change notification by hand.
    /// </summary>
    public bool HasMultiSelection => _selectedIds.Count > 1;

    private Project Project => _session.Project;

    public LayerPanelViewModel(DocumentSession session, UndoStack undo, AppSettings appSettings)
    {
        _session = session;
        _undo = undo;
        _appSettings = appSettings;
        _session.StructureChanged += RebuildRows;
        _session.PixelsChanged += OnPixelsChanged;
        _session.FrameChanged += RebuildRows;
        _appSettings.PreviewBackground.Changed += OnPreviewBackgroundChanged;
        // The active Id is copied before the first rebuild so that RebuildRows can validate it and
        // load its opacity.
        ActiveLayerId = Project.ActiveLayerId;
        RebuildRows();
    }

    /// <summary>サムネイル背景がチェッカーか単色か</summary>
    private bool UseCheckerThumbnailBackground => _appSettings.PreviewBackground.Kind == PreviewBackgroundKind.Checkerboard;

    /// <summary>サムネイルの単色背景色</summary>
    private Rgb24 ThumbnailBackgroundColor => _appSettings.PreviewBackground.Color;

    /// <summary>
    /// A background change redraws every row, whereas pixel changes redraw only the rows queued in
    /// _pendingThumbnailRefresh.
    /// </summary>
    private void OnPreviewBackgroundChanged(object? sender, EventArgs e)
    {
        // 設定を変えた瞬間に全行のサムネイルを取り直す
        foreach (var row in Rows)
        {
            row.RefreshThumbnail(Project.ViewState.CurrentFrameIndex, Project.Palette, Project.Palette.CanvasDefaultIndex, Project.DotAspect, UseCheckerThumbnailBackground, ThumbnailBackgroundColor, Project.WorkPalette);
        }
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
    /// Ctrl-style toggle: removing the active node hands the active role to a remaining selected
    /// node, and clears it when none is left.
    /// </summary>
    public void ToggleSelect(LayerNode node)
    {
        if (_selectedIds.Remove(node.Id))
        {
            if (ActiveLayerId == node.Id)
            {
                // HashSet enumeration order is not defined, so the new active node is whichever Id
                // comes first, not necessarily the topmost row.
                var first = _selectedIds.Count > 0 ? Project.RootFolder.FindById(_selectedIds.First()) : null;
                if (first is not null)
                {
                    SetActive(first);
                }
                else
                {
                    ClearActive();
                }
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
    /// Shift-style range over row positions, so the range includes rows hidden by the applied-frame
    /// filter but not children of collapsed folders, which have no rows.
    /// </summary>
    public void SelectRange(LayerNode node)
    {
        if (_selectionAnchorId is not Guid anchor)
        {
            SelectSingle(node);
            return;
        }

        var anchorIndex = FindRowIndex(anchor);
        var targetIndex = FindRowIndex(node.Id);
        // Either end may have no row (for example inside a collapsed folder or after deletion);
        // the click then acts as a single selection.
        if (anchorIndex < 0 || targetIndex < 0)
        {
            SelectSingle(node);
            return;
        }

        // Example: anchor at row 5 and click on row 2 selects rows 2, 3, 4 and 5, and the clicked
        // row becomes active.
        var from = Math.Min(anchorIndex, targetIndex);
        var to = Math.Max(anchorIndex, targetIndex);
        _selectedIds.Clear();
        for (var i = from; i <= to; i++)
        {
            _selectedIds.Add(Rows[i].Node.Id);
        }

        SetActive(node);
        RefreshRowSelectionFlags();
    }

    /// <summary>
    /// 選択中の行に対応する <see cref="LayerNode"/> を <see cref="Rows"/> の並び順で返す。
    /// 子孫が親とともに選択に含まれていても、そのまま1行ずつ返す（祖先の除外などの絞り込みは行わない）
    /// </summary>
    public IReadOnlyList<LayerNode> GetSelectedNodes()
    {
        return Rows.Where(r => _selectedIds.Contains(r.Node.Id)).Select(r => r.Node).ToList();
    }

    public void ToggleVisibility(LayerNode node)
    {
        // A plain click records its own undo entry, unlike the drag path through ScrubFlip.
        _undo.Execute(new LayerPropertyCommand(
            "表示切替",
            node.Id,
            LayerPropertyKind.IsVisible,
            node.IsVisible,
            !node.IsVisible));
    }

    /// <summary>表示トグルのドラッグによる一括切替の最中かどうか</summary>
    public bool IsVisibilityScrubbing { get; private set; }

    /// <summary>表示トグルのドラッグを開始し、起点の行の表示を反転する</summary>
    public void BeginVisibilityScrub(LayerNode node)
    {
        // Commits any scrub still open, so an unpaired Begin does not lose the earlier flips.
        EndVisibilityScrub();
        _scrubbedIds.Clear();
        _scrubCommands.Clear();
        IsVisibilityScrubbing = true;
        ScrubFlip(node);
    }

    /// <summary>表示トグルのドラッグ中、別の行の上へ移った時に都度呼ばれる。未処理の行のみ反転する</summary>
    public void ContinueVisibilityScrub(LayerNode node)
    {
        if (!IsVisibilityScrubbing)
        {
            return;
        }
        ScrubFlip(node);
    }

    /// <summary>
    /// ドラッグを離した時の記録。0件は何もしない／1件は LayerPropertyCommand を
    /// そのまま積む／2件以上はまとめて CompositeCommand に畳んでから積む
    /// </summary>
    public void EndVisibilityScrub()
    {
        if (!IsVisibilityScrubbing)
        {
            return;
        }
        IsVisibilityScrubbing = false;
        if (_scrubCommands.Count == 1)
        {
            _undo.Push(_scrubCommands[0]);
        }
        else if (_scrubCommands.Count > 1)
        {
            // ToList copies the list, so the Clear below does not empty the commands held by the
            // composite.
            _undo.Push(new CompositeCommand("表示切替", _scrubCommands.ToList()));
        }
        _scrubCommands.Clear();
        _scrubbedIds.Clear();
    }

    /// <summary>ドラッグ中に新しく触れた行だけ反転し、Undo の記録対象に加える（処理済みの行は反転しない）</summary>
    private void ScrubFlip(LayerNode node)
    {
        // HashSet.Add fails for a row already touched, so dragging back over a row does not flip
        // it again.
        if (!_scrubbedIds.Add(node.Id))
        {
            return;
        }
        var command = new LayerPropertyCommand(
            "表示切替",
            node.Id,
            LayerPropertyKind.IsVisible,
            node.IsVisible,
            !node.IsVisible);
        // ドラッグ中はモデルを反転させるだけに留める（記録は離した時にまとめて行う）
        _undo.ExecuteWithoutRecording(command);
        _scrubCommands.Add(command);
    }

    public void ToggleSolo(LayerNode node)
    {
        // CollectAllNodes includes folders and every nested node, so solo affects the whole tree.
        var all = CollectAllNodes();
        // The soloed set is the clicked node, its ancestor folders and, for a folder, its contents.
        bool IsSoloed(LayerNode n) => IsSelfOrAncestor(n, node) || IsSelfOrAncestor(node, n);
        // Solo is treated as already on when the soloed set holds the only visible nodes. Example:
        // A visible, B and C hidden, solo A shows all three again; otherwise only A stays visible.
        var soloAlreadyActive = all.All(n => IsSoloed(n) == n.IsVisible);
        var commands = new List<IEditCommand>();
        foreach (var n in all)
        {
            var targetVisible = soloAlreadyActive || IsSoloed(n);
            if (n.IsVisible == targetVisible)
            {
                continue;
            }
            commands.Add(new LayerPropertyCommand(
                "単独表示切替",
                n.Id,
                LayerPropertyKind.IsVisible,
                n.IsVisible,
                targetVisible));
        }
        // When nothing would change, no empty entry is added to the undo history.
        if (commands.Count > 0)
        {
            _undo.Execute(new CompositeCommand("単独表示切替", commands));
        }
    }

    private static bool IsSelfOrAncestor(LayerNode candidate, LayerNode node)
    {
        for (LayerNode? current = node; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, candidate))
            {
                return true;
            }
        }
        return false;
    }

    public void Rename(LayerNode node, string newName)
    {
        // An unchanged name records nothing.
        if (newName == node.Name)
        {
            return;
        }
        _undo.Execute(new LayerPropertyCommand(
            "名称変更",
            node.Id,
            LayerPropertyKind.Name,
            node.Name,
            newName));
    }

    public void ToggleClipping(LayerNode node)
    {
        // Only DotLayer has the clipped flag; any other node is ignored without a command.
        if (node is not DotLayer)
        {
            return;
        }
        _undo.Execute(new LayerPropertyCommand(
            "クリッピング切替",
            node.Id,
            LayerPropertyKind.IsClipped,
            ((DotLayer)node).IsClipped,
            !((DotLayer)node).IsClipped));
    }

    /// <summary>
    /// The Active variants here and below do nothing when no active node resolves.
    /// </summary>
    public void ToggleClippingActive()
    {
        if (GetActiveNode() is { } active)
        {
            ToggleClipping(active);
        }
    }

    public void ToggleLock(LayerNode node)
    {
        _undo.Execute(new LayerPropertyCommand(
            "ロック切替",
            node.Id,
            LayerPropertyKind.IsLocked,
            node.IsLocked,
            !node.IsLocked));
    }

    public void ToggleLockActive()
    {
        if (GetActiveNode() is { } active)
        {
            ToggleLock(active);
        }
    }

    public void ToggleClipTransparent(LayerNode node)
    {
        if (node is not DotLayer)
        {
            return;
        }
        _undo.Execute(new LayerPropertyCommand(
            "クリップの透過切替",
            node.Id,
            LayerPropertyKind.IsClipTransparent,
            ((DotLayer)node).IsClipTransparent,
            !((DotLayer)node).IsClipTransparent));
    }

    public void ToggleClipTransparentActive()
    {
        if (GetActiveNode() is { } active)
        {
            ToggleClipTransparent(active);
        }
    }

    /// <summary>アクティブが実体レイヤーで、同じフォルダ内のすぐ下の行も実体レイヤーなら結合可能</summary>
    public bool CanMergeDownActive()
    {
        if (GetActiveNode() is not DotLayer node)
        {
            return false;
        }
        // A node without a parent sits in the root folder. Children index 0 is the bottom row, so
        // the layer below is at index − 1.
        var parent = node.Parent ?? Project.RootFolder;
        var index = parent.Children.IndexOf(node);
        // Covers both the bottommost child (0) and a node that is not found (−1).
        if (index <= 0)
        {
            return false;
        }
        return parent.Children[index - 1] is DotLayer;
    }

    /// <summary>
    /// 現在フレームのアクティブレイヤーの画素を、すぐ下の実体レイヤーへ書き込んでからアクティブレイヤーを削除する。
    /// アクティブがクリッピングレイヤーの場合は、クリッピング基準が塗られていない画素を書き込まない
    /// </summary>
    public void MergeDownActive()
    {
        // Checked again because the action can be called without checking first, and the casts
        // below rely on it.
        if (CanMergeDownActive() is not true)
        {
            return;
        }
        var activeDot = (DotLayer)GetActiveNode()!;
        var parent = activeDot.Parent ?? Project.RootFolder;
        var activeIndex = parent.Children.IndexOf(activeDot);
        var below = (DotLayer)parent.Children[activeIndex - 1];
        var workFrame = Project.ViewState.CurrentFrameIndex;
        // GetOrCreate gives both layers a cel at the current frame, so merging onto an empty frame
        // still has a buffer to write.
        var activeBuffer = activeDot.Cels.GetOrCreate(workFrame);
        var belowBuffer = below.Cels.GetOrCreate(workFrame);
        // Writes go through the shadow buffer so that the changed pixels of the lower layer can be
        // undone.
        var stroke = new StrokeShadowBuffer(below, workFrame);
        PixelBuffer? clipBase = null;
        if (activeDot.IsClipped)
        {
            // クリッピングの基準は、すぐ下の行から遡って最初に見つかるクリッピングでない実体レイヤー
            var clipBaseDot = FindClipBase(parent, activeIndex - 1);
            if (clipBaseDot is not null)
            {
                clipBase = clipBaseDot.Cels.GetOrCreate(workFrame);
            }
        }
        var passThrough = Project.Palette.CanvasDefaultIndex;
        var workBits = activeBuffer.Work;
        var clipBaseWork = clipBase?.Work;
        for (var y = 0; y < belowBuffer.Height; y++)
        {
            for (var x = 0; x < belowBuffer.Width; x++)
            {
                // A missing work-bit array counts as all bits 0.
                var bit = workBits is null ? (byte)0 : workBits[y * activeBuffer.Width + x];
                var index = activeBuffer[x, y];
                // Only pixels the active layer actually sets are written: a pass-through index
                // with no work bit is skipped.
                if (bit == 0 && index == passThrough)
                {
                    continue; // アクティブが何も描かない画素は下を変えない
                }
                // For a clipped layer, pixels outside the base's painted area or work bits are
                // dropped. When no base is found, clipBase stays null and every set pixel is
                // written.
                if (clipBase is not null && clipBase[x, y] == passThrough)
                {
                    // クリッピング基準が未塗りで、そのワークにもビットが無い画素は書き込まない
                    if (clipBaseWork is null || clipBaseWork[y * clipBase.Width + x] == 0)
                    {
                        continue;
                    }
                }
                stroke.Write(x, y, index, bit);
            }
        }
        // When the stroke yields no command, only the removal of the active layer is recorded.
        var undoCommand = stroke.EndStroke("下のレイヤーと結合", below.Id);
        // Carries the parent Id, index and node so that undo can reinsert the active layer where
        // it was.
        var removeCommand = new LayerRemoveCommand("下のレイヤーと結合", parent.Id, activeIndex, activeDot);
        IEditCommand command = undoCommand is not null
            ? new CompositeCommand("下のレイヤーと結合", [undoCommand, removeCommand])
            : removeCommand;
        _undo.Execute(command);
        // Selection and active move to the merged-into layer; the range anchor is left as it was.
        _selectedIds.Remove(activeDot.Id);
        _selectedIds.Add(below.Id);
        SetActive(below);
        RefreshRowSelectionFlags();
    }

    /// <summary>fromIndex から下へ辿り、最初のクリッピングでない実体レイヤーを返す。途中に実体レイヤー以外があれば null</summary>
    private static DotLayer? FindClipBase(LayerFolder parent, int fromIndex)
    {
        // Walks downward in Children index order; clipped layers are skipped, and any non-DotLayer
        // stops the search with null.
        for (var i = fromIndex; i >= 0; i--)
        {
            if (parent.Children[i] is not DotLayer dot)
            {
                return null;
            }
            if (!dot.IsClipped)
            {
                return dot;
            }
        }
        return null;
    }

    public void AddDotLayer()
    {
        var canvas = Project.Canvas;
        // New cels are filled with the palette's canvas default index, which is the pass-through
        // value used elsewhere.
        var node = new DotLayer(canvas.Width, canvas.Height, Project.Palette.CanvasDefaultIndex)
        {
            Name = NextLayerName()
        };
        InsertAboveActive(node);
    }

    public void AddFolder()
    {
        var node = new LayerFolder { Name = Strings.Name_NewFolder };
        InsertAboveActive(node);
    }

    public void AddFlattenedLayer()
    {
        // Builds a layer from the composed image at the current frame and inserts it above the
        // active node.
        var node = FlattenedLayerBuilder.Build(Project, Project.ViewState.CurrentFrameIndex, NextFlattenedLayerName());
        InsertAboveActive(node);
    }

    /// <summary>取り込んだインデックス画像を新しい実体レイヤーとしてアクティブの上に追加する</summary>
    public void AddImportedDotLayer(ReadOnlySpan<byte> indices, int sourceWidth, int sourceHeight, int destX, int destY, string name)
    {
        var layer = ImportedDotLayerBuilder.Build(Project, Project.ViewState.CurrentFrameIndex, indices, sourceWidth, sourceHeight, destX, destY, name);
        InsertAboveActive(layer);
    }

    /// <summary>
    /// 取り込んだインデックス画像を新しい実体レイヤーとして追加し、同時にパレットを変更する。
    /// パレット変更は Undo でレイヤー追加の取り消しと同時に戻るよう、同じ複合コマンドへ含める
    /// </summary>
    public void AddImportedDotLayerWithPalette(ReadOnlySpan<byte> indices, int sourceWidth, int sourceHeight, int destX, int destY, string name, PaletteSnapshot afterPalette, string label)
    {
        // The palette is captured before the change so that undo can restore it.
        var before = PaletteSnapshot.From(Project.Palette);
        var paletteCommand = new PaletteChangeCommand(label, before, afterPalette);
        // The layer is built with the new palette's pass-through index, because it is inserted
        // under that palette.
        var layer = ImportedDotLayerBuilder.Build(Project, Project.ViewState.CurrentFrameIndex, indices, sourceWidth, sourceHeight, destX, destY, name, afterPalette.CanvasDefaultIndex);
        var reference = GetActiveNode();
        // Placement mirrors InsertAboveActive, which cannot be used here because it records its
        // own command rather than joining the composite.
        LayerFolder parent;
        int index;
        if (reference is not null)
        {
            parent = reference.Parent ?? Project.RootFolder;
            index = parent.Children.IndexOf(reference) + 1;
        }
        else
        {
            parent = Project.RootFolder;
            index = parent.Children.Count;
        }
        var appliedFromFrame = Project.ViewState.CurrentFrameIndex;
        var addCommand = new LayerAddCommand("レイヤー追加", parent.Id, index, layer, appliedFromFrame);
        // The palette change and the layer addition form one undo entry, so undo reverts both
        // together.
        _undo.Execute(new CompositeCommand(label, [paletteCommand, addCommand]));
        _selectedIds.Clear();
        _selectedIds.Add(layer.Id);
        _selectionAnchorId = layer.Id;
        SetActive(layer);
        RefreshRowSelectionFlags();
    }

    public void AddReferenceLayer(DecodedImage source, string sourceName)
    {
        // Example: a display scale of 2 on X gives ScaleX 0.5, so one image pixel covers one
        // screen pixel.
        var aspect = AspectMetrics.For(Project.DotAspect);
        // 1画像ドットが画面上の1ドットになるスケール（アスペクト補正の考え方）
        var node = new ReferenceLayer
        {
            Name = sourceName,
            Source = source,
            SourceName = sourceName,
            Transform = new Transform2D
            {
                ScaleX = 1.0 / aspect.DisplayScaleX,
                ScaleY = 1.0 / aspect.DisplayScaleY
            }
        };
        InsertAboveActive(node);
    }

    public void Duplicate(LayerNode node)
    {
        var clone = node.Clone();
        clone.Name = string.Format(Strings.Name_CopySuffixFormat, node.Name);
        // The clone goes directly above the original, not above the active node, and is applied
        // from frame 0 instead of the current frame.
        InsertAboveActive(clone, node, inheritsAppliedFrames: true);
    }

    public void DuplicateActive()
    {
        if (GetActiveNode() is { } active)
        {
            Duplicate(active);
        }
    }

    public bool IsEmpty(LayerNode node)
    {
        // A DotLayer is empty when it has no cel at the current frame or its cel is all
        // pass-through with no work bits. A folder is empty when it has no children, a reference
        // layer is never empty, and any other node counts as empty.
        return node switch
        {
            DotLayer dot => !dot.Cels.TryGet(Project.ViewState.CurrentFrameIndex, out var buffer) || IsAllUnset(buffer, Project.Palette.CanvasDefaultIndex),
            LayerFolder folder => folder.Children.Count == 0,
            ReferenceLayer => false,
            _ => true
        };
    }

    /// <summary>
    /// 選択行のうち表示中かつロックされていない実体レイヤーを、Undo 付きで反転する。
    /// 反転対象が無い、または何も変わらなかった場合は false を返す
    /// </summary>
    public bool FlipSelected(FlipDirection direction)
    {
        // An unknown direction throws before any layer is touched.
        var label = direction switch
        {
            FlipDirection.Horizontal => FlipHorizontalLabel,
            FlipDirection.Vertical => FlipVerticalLabel,
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
        var targets = new List<DotLayer>();
        // Only top-level selected nodes are considered, and folders are not DotLayers, so layers
        // inside a selected folder are not flipped.
        foreach (var node in GetTopLevelSelected())
        {
            if (node is DotLayer dot && node.IsVisible && !node.IsEffectivelyLocked)
            {
                targets.Add(dot);
            }
        }
        if (targets.Count == 0)
        {
            return false;
        }
        // A non-empty selection limits the flip to its area; an empty selection is passed as null.
        var selection = Project.Selection is { IsEmpty: false } sel ? sel : null;
        var workFrame = Project.ViewState.CurrentFrameIndex;
        var passThroughIndex = Project.Palette.CanvasDefaultIndex;
        var commands = new List<IEditCommand>();
        foreach (var dot in targets)
        {
            var command = LayerFlipper.Flip(dot, workFrame, direction, selection, passThroughIndex, label);
            // A null command means nothing changed for that layer, so it adds no undo entry.
            if (command is not null)
            {
                commands.Add(command);
            }
        }
        if (commands.Count == 0)
        {
            return false;
        }
        // A single change is recorded directly; several changes are wrapped so one undo reverts
        // all flipped layers.
        _undo.Execute(commands.Count == 1
            ? commands[0]
            : new CompositeCommand(label, commands));
        return true;
    }

    /// <summary>選択行（祖先が選択されている行を除く）に中身のあるものがあるか</summary>
    public bool IsAnySelectedNonEmpty()
    {
        return GetTopLevelSelected().Any(n => !IsEmpty(n));
    }

    public void DeleteSelected()
    {
        // Descendants of selected folders are left out because they are removed together with
        // their folder.
        var nodes = GetTopLevelSelected();
        if (nodes.Count == 0)
        {
            return;
        }
        var commands = new List<IEditCommand>();
        // Indices are only comparable within one parent, so removals are ordered per folder.
        foreach (var group in nodes.GroupBy(n => n.Parent ?? Project.RootFolder))
        {
            var parent = group.Key;
            // 後ろの行（インデックスが大きい方）から削除し、先に削除した行による
            // インデックスのずれで別の行を消さないようにする
            foreach (var node in group.OrderByDescending(n => parent.Children.IndexOf(n)))
            {
                // Example: rows at indices 1 and 3 of one folder. All commands are built against
                // the unchanged tree, so executing 3 before 1 keeps both indices valid; executing
                // 1 first would move the other row to index 2.
                var index = parent.Children.IndexOf(node);
                if (index < 0)
                {
                    continue;
                }
                commands.Add(new LayerRemoveCommand("レイヤー削除", parent.Id, index, node));
            }
        }
        if (commands.Count == 0)
        {
            return;
        }
        _undo.Execute(commands.Count == 1
            ? commands[0]
            : new CompositeCommand("レイヤー削除", commands));

        // A deleted node's descendants are not in removedIds; they leave _selectedIds when
        // RebuildRows prunes Ids that no longer resolve.
        var removedIds = nodes.Select(n => n.Id).ToHashSet();
        _selectedIds.ExceptWith(removedIds);
        if (removedIds.Contains(ActiveLayerId))
        {
            ClearActive();
        }
    }

    public void GroupSelectedIntoFolder()
    {
        var selected = GetTopLevelSelected();
        if (selected.Count == 0)
        {
            return;
        }
        // 新しいフォルダはアクティブ行（選択外なら先頭の選択行）の上に作る
        LayerNode? representative = GetActiveNode() is { } active && selected.Contains(active) ? active : selected[0];
        var parent = representative.Parent ?? Project.RootFolder;
        // An index of −1 means the node is not in its parent's Children, so nothing is created.
        var insertIndex = parent.Children.IndexOf(representative);
        if (insertIndex < 0)
        {
            return;
        }
        var folder = new LayerFolder { Name = Strings.Name_NewFolder };
        // insertIndex + 1 puts the folder directly above the representative, and it applies from
        // frame 0.
        var addFolderCommand = new LayerAddCommand("フォルダにまとめる", parent.Id, insertIndex + 1, folder, 0);
        // The folder must already be in the tree before the moves below can look it up and compute
        // indices, so it is applied now and recorded later as part of the composite.
        _undo.ExecuteWithoutRecording(addFolderCommand);
        var commands = new List<IEditCommand> { addFolderCommand };
        LayerNode? previous = null;
        var previousFollows = false;
        // The first node goes to the top of the folder; each later node is inserted just below the
        // previous one, so the panel order of the selection is kept.
        foreach (var node in selected)
        {
            var cmd = TryBuildMoveCommand(node, folder, previous, previousFollows);
            if (cmd is not null)
            {
                _undo.ExecuteWithoutRecording(cmd);
                commands.Add(cmd);
            }
            previous = node;
            previousFollows = true;
        }
        // The folder addition and all moves form one undo entry.
        _undo.Push(new CompositeCommand("フォルダにまとめる", commands));

        _selectedIds.Clear();
        _selectedIds.Add(folder.Id);
        SetActive(folder);
        RefreshRowSelectionFlags();
    }

    public void ToggleExpanded(LayerNode node)
    {
        if (node is not LayerFolder folder)
        {
            return;
        }
        // Remove returns false when the folder was expanded, so the folder is collapsed; otherwise
        // the removal has just expanded it.
        if (!_collapsedFolders.Remove(folder.Id))
        {
            _collapsedFolders.Add(folder.Id);
        }
        RebuildRows();
    }

    public bool IsExpanded(LayerNode node)
    {
        // Non-folders always report expanded.
        return node is not LayerFolder folder || !_collapsedFolders.Contains(folder.Id);
    }

    public void BeginActiveOpacityDrag()
    {
        if (GetActiveNode() is not { } active)
        {
            return;
        }
        _isDraggingOpacity = true;
        _opacityDragLayerId = active.Id;
        // Only the starting value is stored; intermediate values reach the model through
        // OnActiveOpacityPercentChanged.
        _opacityDragBefore = active.Opacity;
    }

    public void CommitActiveOpacityDrag()
    {
        _isDraggingOpacity = false;
        // If the active layer changed during the drag, or there is none, nothing is recorded.
        if (GetActiveNode() is not { } active || active.Id != _opacityDragLayerId)
        {
            return;
        }
        var after = active.Opacity;
        if (after == _opacityDragBefore)
        {
            return;
        }
        // Executing sets the opacity to the value it already has, and records the before and after
        // values for undo.
        _undo.Execute(new LayerPropertyCommand(
            "不透明度変更",
            active.Id,
            LayerPropertyKind.Opacity,
            _opacityDragBefore,
            after));
    }

    /// <summary>source を targetFolder に移動しても循環にならないか（フォルダを自分やその子孫に入れない）</summary>
    public bool CanMoveInto(LayerNode source, LayerFolder targetFolder)
    {
        if (ReferenceEquals(source, targetFolder))
        {
            return false;
        }
        if (source is not LayerFolder sourceFolder)
        {
            return true;
        }
        // Walks up from the target; reaching the source folder means the target lies inside it.
        // Example: moving folder F into its child G finds F as G's parent and refuses.
        for (var current = targetFolder; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current, sourceFolder))
            {
                return false;
            }
        }
        return true;
    }

    /// <param name="targetSibling">この行の直前/直後に挿入する。null なら targetParent の末尾に挿入し、insertAfter は無視する</param>
    public void MoveNode(LayerNode source, LayerFolder targetParent, LayerNode? targetSibling, bool insertAfter)
    {
        // Dragging a row that is part of a multi-selection moves every top-level selected node;
        // otherwise only the dragged row moves.
        var toMove = _selectedIds.Contains(source.Id) && _selectedIds.Count > 1
            ? GetTopLevelSelected()
            : [source];
        // One invalid node cancels the whole move.
        if (toMove.Any(n => !CanMoveInto(n, targetParent)))
        {
            return;
        }
        var commands = new List<IEditCommand>();
        LayerNode? previous = targetSibling;
        var previousFollows = insertAfter;
        // Each move is applied at once because the next node's target index is computed from the
        // tree after the previous move. Later nodes go just below the previous one in the panel.
        foreach (var node in toMove)
        {
            var cmd = TryBuildMoveCommand(node, targetParent, previous, previousFollows);
            if (cmd is not null)
            {
                _undo.ExecuteWithoutRecording(cmd);
                commands.Add(cmd);
            }
            previous = node;
            previousFollows = true;
        }
        if (commands.Count == 0)
        {
            return;
        }
        // A move where every node is already in place records nothing.
        _undo.Push(commands.Count == 1
            ? commands[0]
            : new CompositeCommand("並べ替え", commands));
    }

    private LayerMoveCommand? TryBuildMoveCommand(LayerNode node, LayerFolder targetParent, LayerNode? targetSibling, bool insertAfter)
    {
        var sourceParent = node.Parent ?? Project.RootFolder;
        // −1 means the node is not in its parent's Children, so no move is built.
        var fromIndex = sourceParent.Children.IndexOf(node);
        if (fromIndex < 0)
        {
            return null;
        }
        int targetIndex;
        if (targetSibling is null)
        {
            targetIndex = targetParent.Children.Count;
            // Within the same folder, removing the node first shifts the end left. Example:
            // Children [A,B,C], moving A to the end gives Count 3 − 1 = 2, resulting in [B,C,A].
            if (ReferenceEquals(sourceParent, targetParent) && fromIndex < targetIndex)
            {
                targetIndex--;
            }
        }
        else
        {
            var siblingIndex = targetParent.Children.IndexOf(targetSibling);
            if (siblingIndex < 0)
            {
                // A sibling not found in the target folder is treated like no sibling, and the
                // node goes to the end.
                targetIndex = targetParent.Children.Count;
            }
            else
            {
                // insertAfter takes the sibling's own index, which is lower in Children and so
                // below it in the panel; otherwise the index is siblingIndex + 1, above it.
                // Example: [A,B,C,D], moving A above C gives 2 + 1 − 1 = 2, resulting in
                // [B,C,A,D].
                targetIndex = insertAfter ? siblingIndex : siblingIndex + 1;
                if (ReferenceEquals(sourceParent, targetParent) && fromIndex < siblingIndex)
                {
                    targetIndex--;
                }
            }
        }
        if (ReferenceEquals(sourceParent, targetParent))
        {
            // After removal from the same folder, Count − 1 is the highest valid insertion index.
            targetIndex = Math.Clamp(targetIndex, 0, targetParent.Children.Count - 1);
        }
        // A move back to its own slot produces no command.
        if (ReferenceEquals(sourceParent, targetParent) && targetIndex == fromIndex)
        {
            return null;
        }
        return new LayerMoveCommand("並べ替え", sourceParent.Id, fromIndex, targetParent.Id, targetIndex);
    }

    private void OnPixelsChanged(Guid layerId, RectI dirtyRect)
    {
        // The dirty rectangle is not used; the whole thumbnail of the layer is redrawn.
        _pendingThumbnailRefresh.Add(layerId);
        ScheduleThumbnailRefresh();
    }

    // ストローク中のピクセル変更は連続して飛んでくる。
    // サムネイル再生成まで同期で走らせると重くなるため、次のDispatcherターンに1回だけまとめて処理する
    private void ScheduleThumbnailRefresh()
    {
        if (_thumbnailRefreshScheduled)
        {
            return;
        }
        _thumbnailRefreshScheduled = true;
        // Render priority runs the flush after the current burst of events, before the next frame
        // is drawn.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            FlushThumbnailRefresh);
    }

    private void FlushThumbnailRefresh()
    {
        // The flag is reset first, so pixel events raised from here on can schedule the next pass.
        _thumbnailRefreshScheduled = false;
        if (_pendingThumbnailRefresh.Count == 0)
        {
            return;
        }
        // Only rows that currently exist are redrawn; queued Ids with no row are dropped by the
        // Clear.
        foreach (var row in Rows)
        {
            if (_pendingThumbnailRefresh.Contains(row.Node.Id))
            {
                row.RefreshThumbnail(Project.ViewState.CurrentFrameIndex, Project.Palette, Project.Palette.CanvasDefaultIndex, Project.DotAspect, UseCheckerThumbnailBackground, ThumbnailBackgroundColor, Project.WorkPalette);
            }
        }
        _pendingThumbnailRefresh.Clear();
    }

    private void SetActive(LayerNode node)
    {
        // The project and the panel both hold the active Id, and both are set here.
        Project.ActiveLayerId = node.Id;
        ActiveLayerId = node.Id;
        // Assigning the percent outside a drag does not write it back to the model; see
        // OnActiveOpacityPercentChanged.
        ActiveOpacityPercent = node.Opacity * 100.0;
    }

    private void ClearActive()
    {
        // ActiveOpacityPercent keeps its last value.
        Project.ActiveLayerId = Guid.Empty;
        ActiveLayerId = Guid.Empty;
    }

    private List<LayerNode> GetTopLevelSelected()
    {
        // Example: when folder F and its child L are both selected, only F is returned, so an
        // operation on F is not repeated for L.
        return GetSelectedNodes()
            .Where(n => IsDescendantOfAnySelected(n) is not true)
            .ToList();
    }

    private bool IsDescendantOfAnySelected(LayerNode node)
    {
        for (var current = node.Parent; current is not null; current = current.Parent)
        {
            if (_selectedIds.Contains(current.Id))
            {
                return true;
            }
        }
        return false;
    }

    private int FindRowIndex(Guid id)
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Node.Id == id)
            {
                return i;
            }
        }
        // −1 when the node has no row, for example inside a collapsed folder.
        return -1;
    }

    private void RefreshRowSelectionFlags()
    {
        foreach (var row in Rows)
        {
            row.IsSelected = _selectedIds.Contains(row.Node.Id);
        }
        OnPropertyChanged(nameof(HasMultiSelection));
    }

    private LayerNode? GetActiveNode()
    {
        // FindById searches the whole tree from the root, so nested nodes resolve too.
        return ActiveLayerId == Guid.Empty ? null : Project.RootFolder.FindById(ActiveLayerId);
    }

    private void InsertAboveActive(LayerNode node, LayerNode? referenceNode = null, bool inheritsAppliedFrames = false)
    {
        referenceNode ??= GetActiveNode();
        LayerFolder parent;
        int index;
        if (referenceNode is not null)
        {
            parent = referenceNode.Parent ?? Project.RootFolder;
            // Index + 1 is one above the reference node in the panel; with no reference, the new
            // node goes to the top of the root folder.
            index = parent.Children.IndexOf(referenceNode) + 1;
        }
        else
        {
            parent = Project.RootFolder;
            index = parent.Children.Count;
        }
        // 複製だけ inheritsAppliedFrames=true。新規追加は現在フレームから適用する
        var appliedFromFrame = inheritsAppliedFrames ? 0 : Project.ViewState.CurrentFrameIndex;
        _undo.Execute(new LayerAddCommand("レイヤー追加", parent.Id, index, node, appliedFromFrame));

        _selectedIds.Clear();
        _selectedIds.Add(node.Id);
        _selectionAnchorId = node.Id;
        SetActive(node);
        RefreshRowSelectionFlags();
    }

    private string NextLayerName()
    {
        // Built from the count of DotLayers plus one, without checking existing names, so after
        // deletions it can repeat a name.
        var count = CollectAllNodes().Count(node => node is DotLayer) + 1;
        return string.Format(Strings.Name_LayerFormat, count);
    }

    /// <summary>既存の名前と重ならない最小の連番を付けた名前を返す</summary>
    private string NextFlattenedLayerName()
    {
        var baseName = Strings.Name_MergedImage;
        var existingNames = new HashSet<string>(CollectAllNodes().Select(n => n.Name));
        var number = 1;
        // Example: when base1 and base2 both exist, the loop stops at 3 and returns base3, with no
        // separator before the number.
        while (existingNames.Contains(baseName + number))
        {
            number++;
        }
        return baseName + number;
    }

    private static bool IsAllUnset(PixelBuffer buffer, byte passThroughIndex)
    {
        // The work bits are checked first; any set bit makes the layer non-empty even when every
        // index is pass-through.
        if (!buffer.IsWorkEmpty())
        {
            return false;
        }
        foreach (var b in buffer.Data)
        {
            if (b != passThroughIndex)
            {
                return false;
            }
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
    /// Pre-order traversal: each folder comes before its children, and siblings come in Children
    /// index order, bottom first.
    /// </summary>
    private static void Collect(LayerFolder folder, List<LayerNode> result)
    {
        foreach (var child in folder.Children)
        {
            result.Add(child);
            if (child is LayerFolder subFolder)
            {
                Collect(subFolder, result);
            }
        }
    }

    private void RebuildRows()
    {
        // Every row view model is created anew, so selection flags and the filter are applied
        // again below.
        Rows.Clear();
        AppendFolder(Project.RootFolder, 0);

        // Removes Ids of deleted nodes, including the contents of deleted folders.
        _selectedIds.RemoveWhere(id => Project.RootFolder.FindById(id) is null);
        if (ActiveLayerId != Guid.Empty && Project.RootFolder.FindById(ActiveLayerId) is null)
        {
            // Only the panel's Id is reset here; Project.ActiveLayerId is not touched.
            ActiveLayerId = Guid.Empty;
        }
        if (GetActiveNode() is { } active)
        {
            ActiveOpacityPercent = active.Opacity * 100.0;
        }
        RefreshRowSelectionFlags();
        ApplyRowFilter();
    }

    /// <summary>フィルターの設定に従って各行の表示・非表示を決める</summary>
    private void ApplyRowFilter()
    {
        foreach (var row in Rows)
        {
            // Filtered rows are hidden rather than removed, so the row positions used by
            // SelectRange do not change.
            row.IsShownInPanel = !ShowOnlyAppliedLayers || row.IsEffectivelyAppliedAtCurrentFrame;
        }
    }

    private void AppendFolder(LayerFolder folder, int indentLevel)
    {
        // Iterating from the highest index lists the topmost layer first; a collapsed folder gets
        // its own row, but its children are skipped.
        for (var i = folder.Children.Count - 1; i >= 0; i--)
        {
            var child = folder.Children[i];
            Rows.Add(new LayerNodeViewModel(child, indentLevel, Project.ViewState.CurrentFrameIndex, Project.Palette, Project.Palette.CanvasDefaultIndex, !_collapsedFolders.Contains(child.Id), Project.DotAspect, UseCheckerThumbnailBackground, ThumbnailBackgroundColor, Project.WorkPalette));
            if (child is LayerFolder subFolder && !_collapsedFolders.Contains(subFolder.Id))
            {
                AppendFolder(subFolder, indentLevel + 1);
            }
        }
    }

    partial void OnShowOnlyAppliedLayersChanged(bool value)
    {
        ApplyRowFilter();
    }

    partial void OnActiveOpacityPercentChanged(double value)
    {
        // Outside a drag the percent only follows the model, as set by SetActive and RebuildRows.
        if (!_isDraggingOpacity)
        {
            return;
        }
        // Guards against writing to a different layer after the active node has changed mid-drag.
        if (GetActiveNode() is not { } active || active.Id != _opacityDragLayerId)
        {
            return;
        }
        // Example: 135 percent becomes 1.35 and is clamped to 1.0; the composition is redrawn
        // without any undo entry.
        active.Opacity = Math.Clamp(value / 100.0, 0.0, 1.0);
        _session.RaiseCompositionChanged();
    }
}
