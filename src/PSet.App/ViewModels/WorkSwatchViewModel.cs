/*
 * Holds one work-colour cell for display: its zero-based index, a one-based number, a brush and a
 * short label.
 */
using System.Windows.Media;

namespace PSet.App.ViewModels;

/// <summary>
/// 作業色セル表示用の小さい ViewModel。
/// </summary>
public sealed class WorkSwatchViewModel
{
    public WorkSwatchViewModel(int index, Brush brush)
    {
        Index = index;
        // For example, index 2 gives WorkNumber 3 and Label "W2".
        WorkNumber = (byte)(index + 1);
        Brush = brush;
        Label = "W" + index;
    }

    public int Index { get; }
    public byte WorkNumber { get; }
    public Brush Brush { get; }
    public string Label { get; }
}
