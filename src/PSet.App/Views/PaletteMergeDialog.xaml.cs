/*
 * Shows palette colours as checkable items and, on OK, returns the slot of the checked target item
 * and the slots of the other checked items as merge sources. Merge builds the dialog, shows it
 * modally and copies Target and MergedSources out only on a true result. Each item's
 * PropertyChanged re-evaluates whether OK is enabled.
 */
using System.Windows;
using PSet.App.ViewModels;

namespace PSet.App.Views;

/// <summary>
/// パレットの色統合ダイアログ。
/// チェックした色群を 1 つの色に集約する。
/// </summary>
public partial class PaletteMergeDialog : Window
{
    private readonly IReadOnlyList<PaletteMergeItemViewModel> _items;

    /// <summary>OK 確定時の統合先ラベル（スロット番号）</summary>
    public int Target { get; private set; } = -1;

    /// <summary>OK 確定時の統合元ラベル（スロット番号）</summary>
    public IReadOnlyList<int> MergedSources { get; private set; } = Array.Empty<int>();

    private PaletteMergeDialog(IReadOnlyList<PaletteMergeItemViewModel> items)
    {
        InitializeComponent();
        _items = items;
        ItemsList.ItemsSource = _items;
        foreach (var item in _items)
        {
            item.PropertyChanged += OnItemChanged;
        }
        // Sets the initial OK state before any item changes.
        UpdateOkEnabled();
    }

    /// <summary>
    /// 色統合ダイアログを表示する。
    /// owner: 親ウィンドウ
    /// items: 統合候補のアイテム一覧
    /// target: 統合先ラベル（OK 確定時のみ）
    /// mergedSources: 統合元ラベル（OK 確定時のみ）
    /// </summary>
    public static bool Merge(Window owner, IReadOnlyList<PaletteMergeItemViewModel> items, out int target, out IReadOnlyList<int> mergedSources)
    {
        var dialog = new PaletteMergeDialog(items)
            {
                Owner = owner
            };
        // A null ShowDialog result counts as cancel.
        var ok = dialog.ShowDialog() ?? false;
        if (ok)
        {
            target = dialog.Target;
            mergedSources = dialog.MergedSources;
            return true;
        }
        target = -1;
        mergedSources = Array.Empty<int>();
        return false;
    }

    private void OnItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        UpdateOkEnabled();
    }

    private void UpdateOkEnabled()
    {
        // OK needs at least two checked items with one of them the target: three checked with one
        // target enables it, while two checked with no target does not.
        var checkedCount = _items.Count(i => i.IsChecked);
        var hasTarget = _items.Any(i => i.IsChecked && i.IsTarget);
        OkButton.IsEnabled = checkedCount >= 2 && hasTarget;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        PaletteMergeItemViewModel? target = null;
        var sources = new List<int>();
        // If several checked items are targets, the last one in list order wins and none of them
        // becomes a source.
        foreach (var item in _items)
        {
            if (!item.IsChecked)
            {
                continue;
            }
            if (item.IsTarget)
            {
                target = item;
            }
            else
            {
                sources.Add(item.Slot);
            }
        }
        // Guards the case where every checked item is a target, which leaves no source; the dialog
        // then stays open.
        if (target == null || sources.Count == 0)
        {
            return;
        }
        Target = target.Slot;
        MergedSources = sources;
        DialogResult = true;
    }
}
