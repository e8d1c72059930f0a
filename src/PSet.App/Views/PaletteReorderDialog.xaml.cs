/*
 * Lets the user reorder palette entries in a modal list and reports the new order as slot numbers.
 * Reorder builds the dialog over a copy of the items, shows it modally and hands back Result only
 * on OK. The up and down buttons both go through Move, and OK reads each item's Slot in the
 * current list order.
 */
using System.Collections.ObjectModel;
using System.Windows;
using PSet.App.ViewModels;

namespace PSet.App.Views;

public partial class PaletteReorderDialog : Window
{
    private readonly ObservableCollection<PaletteReorderItemViewModel> _items;

    /// <summary>
    /// Slot numbers in final list order, set only by OK. For example, slots 0,1,2 with the last one
    /// moved up once give 0,2,1.
    /// </summary>
    public IReadOnlyList<int> Result { get; private set; } = Array.Empty<int>();

    private PaletteReorderDialog(IReadOnlyList<PaletteReorderItemViewModel> items)
    {
        InitializeComponent();
        _items = new ObservableCollection<PaletteReorderItemViewModel>(items);
        ItemsList.ItemsSource = _items;
        if (_items.Count > 0)
        {
            ItemsList.SelectedIndex = 0;
        }
    }

    public static bool Reorder(Window owner, IReadOnlyList<PaletteReorderItemViewModel> items, out IReadOnlyList<int> newSlotOrder)
    {
        var window = new PaletteReorderDialog(items)
        {
            Owner = owner,
        };
        var ok = window.ShowDialog() == true;
        newSlotOrder = ok ? window.Result : Array.Empty<int>();
        return ok;
    }

    private void MoveUp_OnClick(object sender, RoutedEventArgs e)
    {
        Move(-1);
    }

    private void MoveDown_OnClick(object sender, RoutedEventArgs e)
    {
        Move(1);
    }

    private void Move(int delta)
    {
        var index = ItemsList.SelectedIndex;
        if (index < 0)
        {
            return;
        }

        var newIndex = index + delta;
        if (newIndex < 0 || newIndex >= _items.Count)
        {
            return;
        }

        // Reselecting keeps the moved entry selected, so repeated clicks keep moving the same
        // item.
        _items.Move(index, newIndex);
        ItemsList.SelectedIndex = newIndex;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        var slots = new int[_items.Count];
        for (var i = 0; i < slots.Length; i++)
        {
            slots[i] = _items[i].Slot;
        }

        Result = slots;
        DialogResult = true;
    }
}
