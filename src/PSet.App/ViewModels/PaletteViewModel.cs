/*
 * Keeps the palette panel's swatch lists and selection in step with the document session, and
 * sends each palette or work-color edit through the tool context's undo stack. Each edit snapshots
 * the current palette or work palette, builds a changed copy and executes a command holding both,
 * so the old snapshot stays intact for undo. Selection is written to the tool context, and the
 * selected index and work slot come back through session events subscribed in the constructor.
 * Both swatch lists are rebuilt from scratch when the session reports a palette change or the
 * show-all flag flips.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Model;
using PSet.Core.Tools;

namespace PSet.App.ViewModels;

/// <summary>
/// パレットパネルの ViewModel。256 色のスウォッチ一覧、現プライマリ色のハイライト、
/// 現在色の編集、ワーク色の編集、透明色へのトグルの操作を扱う。
/// </summary>
public sealed partial class PaletteViewModel : ObservableObject
{
    private readonly DocumentSession _session;
    private readonly ToolContext _toolContext;

    /// <summary>
    /// Mirrors the tool context's primary palette index; it is assigned only from the session's
    /// PrimaryIndexChanged event, not by SelectIndex directly.
    /// </summary>
    [ObservableProperty]
    private int _selectedIndex;

    /// <summary>
    /// Zero means a normal palette color is selected; 1 to 32 means work slot value minus one, so
    /// work slot 3 is stored as 4.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HighlightedNormalIndex))]
    [NotifyPropertyChangedFor(nameof(HighlightedWorkIndex))]
    private int _selectedWork;

    /// <summary>
    /// ハイライトする通常色の番号（ワーク色を選択中なら -1 を返す）。
    /// </summary>
    public int HighlightedNormalIndex => SelectedWork == 0 ? SelectedIndex : NoSelection;

    /// <summary>
    /// Converts the 1-based stored work slot back to a 0-based swatch position, e.g. SelectedWork 4
    /// gives 3, and 0 gives -1.
    /// </summary>
    public int HighlightedWorkIndex => SelectedWork != 0 ? SelectedWork - 1 : NoSelection;

    /// <summary>
    /// パレットに表示するスウォッチの一覧（ShowInPalette でフィルタする）。
    /// </summary>
    public ObservableCollection<PaletteSwatchViewModel> Swatches { get; } = new();

    /// <summary>
    /// ワーク色 32 個（保存されている順そのまま、laye.md §2.16）。
    /// </summary>
    public ObservableCollection<WorkSwatchViewModel> WorkSwatches { get; } = new();

    private const int NoSelection = -1;

    /// <summary>
    /// ShowInPalette がオフのエントリも表示するか。
    /// </summary>
    [ObservableProperty]
    private bool _showAllEntries;

    public PaletteViewModel(DocumentSession session, ToolContext toolContext)
    {
        _session = session;
        _toolContext = toolContext;

        // A palette change rebuilds the work swatches too, because RebuildSwatches calls
        // RebuildWorkSwatches first.
        _session.PaletteChanged += RebuildSwatches;
        _session.PrimaryIndexChanged += index => SelectedIndex = index;
        _session.PrimaryWorkChanged += work => SelectedWork = work;

        // Seeded from the tool context because the event only reports later changes.
        SelectedWork = _toolContext.PrimaryWork;
        RebuildSwatches();
        // Sets the tool context's work selection to 0 and its primary index to 0, so the panel
        // starts on a normal color.
        SelectIndex(0);
    }

    /// <summary>
    /// SelectedIndex has no NotifyPropertyChangedFor attribute, so the dependent highlight is
    /// raised by hand here.
    /// </summary>
    partial void OnSelectedIndexChanged(int value)
    {
        OnPropertyChanged(nameof(HighlightedNormalIndex));
    }

    partial void OnShowAllEntriesChanged(bool value)
    {
        RebuildSwatches();
    }

    public void SelectIndex(int index)
    {
        if (index < 0 || index >= _session.Project.Palette.Entries.Length)
        {
            return;
        }

        // The work selection is cleared before the index is set, so picking a normal swatch always
        // leaves work-color mode.
        _toolContext.PrimaryWork = 0;
        _toolContext.PrimaryIndex = index;
    }

    public void SelectWork(int workIndex)
    {
        if (workIndex < 0 || workIndex >= WorkPalette.EntryCount)
        {
            return;
        }

        // Stored 1-based so 0 stays free for a normal color, e.g. workIndex 0 becomes 1.
        _toolContext.PrimaryWork = (byte)(workIndex + 1);
    }

    /// <summary>
    /// ワーク色を編集する（アンドゥ可能、laye.md §2.16）。
    /// </summary>
    public bool EditWorkColor(int workIndex, Rgb24 newColor, string label = "ワーク色の変更")
    {
        if (workIndex < 0 || workIndex >= WorkPalette.EntryCount)
        {
            return false;
        }

        var old = WorkPaletteChangeCommand.Snapshot(_session.Project.WorkPalette);
        // An unchanged color returns false without executing a command, so no empty undo step is
        // recorded.
        if (old[workIndex] == newColor)
        {
            return false;
        }

        // The clone keeps the old array untouched for the command's undo side.
        var next = (Rgb24[])old.Clone();
        next[workIndex] = newColor;
        _toolContext.Undo.Execute(new WorkPaletteChangeCommand(label, old, next));
        return true;
    }

    public bool ResetWorkColor(int workIndex, string label = "ワーク色を初期値に戻す")
    {
        if (workIndex < 0 || workIndex >= WorkPalette.EntryCount)
        {
            return false;
        }

        // Builds a whole default work palette only to read one slot; the result of EditWorkColor
        // is returned, so a slot already at its default gives false.
        var defaultColor = WorkPalette.CreateDefault().Entries[workIndex].Color;
        return EditWorkColor(workIndex, defaultColor, label);
    }

    public void EditEntry(int index, PaletteEntrySnapshot newValue, string label = "パレットエントリの変更")
    {
        // The entries are copied with ToArray and the record copied with with, so the old snapshot
        // is left unchanged; an out-of-range index throws from the array access before any command
        // runs.
        var old = PaletteSnapshot.From(_session.Project.Palette);
        var entries = old.Entries.ToArray();
        entries[index] = newValue;
        var next = old with { Entries = entries };
        _toolContext.Undo.Execute(new PaletteChangeCommand(label, old, next));
    }

    public void ToggleTransparent(int index)
    {
        var old = PaletteSnapshot.From(_session.Project.Palette);
        var entries = old.Entries.ToArray();
        entries[index] = entries[index] with { IsTransparent = !entries[index].IsTransparent };
        var next = old with { Entries = entries };
        _toolContext.Undo.Execute(new PaletteChangeCommand("透明として扱う", old, next));
    }

    /// <summary>
    /// パレット全体を新しいエントリ配列と CanvasDefaultIndex に置き換える（アンドゥ可能）。
    /// </summary>
    public void ReplaceAllEntries(
        System.Collections.Generic.IReadOnlyList<PaletteEntrySnapshot> newEntries,
        byte newCanvasDefaultIndex,
        string label)
    {
        var old = PaletteSnapshot.From(_session.Project.Palette);
        // ToArray copies the caller's list, so later changes to it do not reach the snapshot.
        var next = new PaletteSnapshot(newEntries.ToArray(), newCanvasDefaultIndex);
        _toolContext.Undo.Execute(new PaletteChangeCommand(label, old, next));
    }

    /// <summary>
    /// このインデックスをキャンバスデフォルト色に設定する（CanvasDefaultIndex を切り替える、
    /// パレットコンテキストメニュー「キャンバスデフォルト色として設定」）。
    /// </summary>
    public void SetCanvasDefaultIndex(byte newIndex, string label = "キャンバスデフォルト色として設定")
    {
        var old = PaletteSnapshot.From(_session.Project.Palette);
        // Only CanvasDefaultIndex differs between old and next; the entries array is shared.
        var next = old with { CanvasDefaultIndex = newIndex };
        _toolContext.Undo.Execute(new PaletteChangeCommand(label, old, next));
    }

    public System.Windows.Media.Color GetColor(int index)
    {
        var entries = _session.Project.Palette.Entries;
        if (index < 0 || index >= entries.Length)
        {
            // Out-of-range indexes give transparent instead of throwing.
            return System.Windows.Media.Colors.Transparent;
        }

        var rgb = entries[index].Color;
        return System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B);
    }

    /// <summary>
    /// インデックスの並べ替えダイアログ用の行一覧を組み立てる（行の中身は BuildMergeItems と共通）。
    /// </summary>
    public IReadOnlyList<PaletteReorderItemViewModel> BuildReorderItems()
    {
        var result = new List<PaletteReorderItemViewModel>();
        foreach (var (slot, swatch, label) in VisibleEntryRows())
        {
            result.Add(new PaletteReorderItemViewModel(slot, swatch, label));
        }

        return result;
    }

    public IReadOnlyList<PaletteMergeItemViewModel> BuildMergeItems()
    {
        var result = new List<PaletteMergeItemViewModel>();
        foreach (var (slot, swatch, label) in VisibleEntryRows())
        {
            result.Add(new PaletteMergeItemViewModel(slot, swatch, label));
        }

        return result;
    }

    /// <summary>
    /// Shared by the reorder and merge dialogs; unlike RebuildSwatches it ignores ShowAllEntries
    /// and also drops the canvas default entry.
    /// </summary>
    private List<(int Slot, SolidColorBrush Swatch, string Label)> VisibleEntryRows()
    {
        var palette = _session.Project.Palette;
        var entries = palette.Entries;
        // ShowInPalette がオフのエントリとキャンバスデフォルト色は一覧に出さない。
        var rows = new List<(int, SolidColorBrush, string)>();
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            if (!entry.ShowInPalette || i == palette.CanvasDefaultIndex)
            {
                continue;
            }

            var rgb = entry.Color;
            var swatch = new SolidColorBrush(System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B));
            var hex = $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}";
            // The index is right-aligned to width 3, e.g. entry 7 with color (255, 0, 128) and no
            // note gives "  7  #FF0080".
            var label = string.IsNullOrEmpty(entry.Note) ? $"{i,3}  {hex}" : $"{i,3}  {hex}  {entry.Note}";
            rows.Add((i, swatch, label));
        }

        return rows;
    }

    /// <summary>
    /// 新しい表示並び（newSlotOrder[k] の番号を、並びに含まれる番号を昇順にした k 番目の
    /// 位置へ移す）を 1 コマンドとして適用する（アンドゥ可能、laye.md §3.2）。現在色
    /// 番号はこの写像で読み替える。
    /// </summary>
    public bool ApplyReorder(IReadOnlyList<int> newSlotOrder, string label = "インデックスの並べ替え")
    {
        // Example: newSlotOrder [5, 2, 9] sorts to [2, 5, 9], so map[5] = 2, map[2] = 5 and map[9]
        // = 9; slots not in the list keep their identity mapping.
        var sorted = newSlotOrder.OrderBy(s => s).ToArray();
        // Starts as the identity over all 256 byte values so only listed slots move.
        var map = new byte[Palette.EntryCount];
        for (var i = 0; i < map.Length; i++)
        {
            map[i] = (byte)i;
        }

        var changed = false;
        for (var k = 0; k < newSlotOrder.Count; k++)
        {
            var oldSlot = (byte)newSlotOrder[k];
            var newSlot = (byte)sorted[k];
            map[oldSlot] = newSlot;
            if (oldSlot != newSlot)
            {
                changed = true;
            }
        }

        // A list already in ascending order maps every slot to itself, so no command is executed.
        if (!changed)
        {
            return false;
        }

        // Read before Execute so the index can be translated through the same map afterward, e.g.
        // primary 5 becomes 2 in the example above.
        var primaryIndex = _toolContext.PrimaryIndex;
        _toolContext.Undo.Execute(new PaletteReorderCommand(label, map));
        // Only a normal-color selection has a palette index to translate; a work-color selection
        // is left as is.
        if (_toolContext.PrimaryWork == 0)
        {
            _toolContext.PrimaryIndex = map[primaryIndex];
        }

        return true;
    }

    /// <summary>
    /// target への一括置換（PaletteMergeCommand）を適用する（アンドゥ可能、laye.md §3.2）。
    /// </summary>
    public bool ApplyMerge(int target, IReadOnlyList<int> mergedSources, string label = "インデックスのマージ")
    {
        // An empty source list returns false without building or executing a command.
        if (mergedSources.Count == 0)
        {
            return false;
        }

        var primaryIndex = _toolContext.PrimaryIndex;
        var command = new PaletteMergeCommand(label, _session.Project, target, mergedSources);
        _toolContext.Undo.Execute(command);
        if (_toolContext.PrimaryWork == 0)
        {
            // The command itself supplies where the old primary index lands after the merge.
            _toolContext.PrimaryIndex = command.GetNewIndex(primaryIndex);
        }

        return true;
    }

    private void RebuildWorkSwatches()
    {
        WorkSwatches.Clear();
        var entries = _session.Project.WorkPalette.Entries;
        for (var index = 0; index < entries.Length; index++)
        {
            var rgb = entries[index].Color;
            var color = System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B);
            var swatch = new SolidColorBrush(color);
            WorkSwatches.Add(new WorkSwatchViewModel(index, swatch));
        }
    }

    private void RebuildSwatches()
    {
        RebuildWorkSwatches();
        Swatches.Clear();
        var palette = _session.Project.Palette;
        var entries = palette.Entries;
        // The Index given to each swatch is the palette index, not its position in Swatches, which
        // can skip filtered entries.
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            // ShowInPalette でフィルタする（「すべてのエントリを表示」がオンなら全て出す）。
            if (!entry.ShowInPalette && !ShowAllEntries)
            {
                continue;
            }

            var rgb = entry.Color;
            var color = System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B);
            var swatch = new SolidColorBrush(color);
            Swatches.Add(new PaletteSwatchViewModel(
                index,
                swatch,
                entry.IsTransparent,
                index == palette.CanvasDefaultIndex,
                entry.ShowInPalette));
        }
    }
}
