/*
 * Holds one palette slot row for the merge list and keeps its check and target flags consistent
 * through the toolkit's generated change hooks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace PSet.App.ViewModels;

// One entry of the merge-two-colors panel's list — a slot checkbox (to include in the merge group) plus a
// radio (to pick the merge target); picking it as target also checks it, and unchecking it clears the target.
public sealed partial class PaletteMergeItemViewModel : ObservableObject
{
    public int Slot { get; }

    public Brush Brush { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isTarget;

    public PaletteMergeItemViewModel(int slot, Brush brush, string label)
    {
        Slot = slot;
        Brush = brush;
        Label = label;
    }

    /// <summary>
    /// The two hooks trigger each other but stop after one step: clearing IsTarget does nothing
    /// further, and checking an item leaves IsTarget untouched.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (!value)
        {
            IsTarget = false;
        }
    }

    partial void OnIsTargetChanged(bool value)
    {
        if (value)
        {
            IsChecked = true;
        }
    }
}
