/*
 * Holds a fixed palette slot number with its display brush and label for one row of the color
 * reorder list.
 */
using System.Windows.Media;

namespace PSet.App.ViewModels;

// One entry of the color-reorder panel's list — just the slot plus a brush/label.
public sealed class PaletteReorderItemViewModel
{
    public int Slot { get; }

    public Brush Brush { get; }

    public string Label { get; }

    public PaletteReorderItemViewModel(int slot, Brush brush, string label)
    {
        Slot = slot;
        Brush = brush;
        Label = label;
    }
}
