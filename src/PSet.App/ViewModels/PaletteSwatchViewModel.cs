/*
 * Carries one palette entry's index, display brush and three display flags as read-only values for
 * the swatch list; nothing changes after construction.
 */
using System.Windows.Media;

namespace PSet.App.ViewModels;

public sealed class PaletteSwatchViewModel
{
    public PaletteSwatchViewModel(int index, Brush brush, bool isTransparent, bool isCanvasDefault, bool isShowInPalette)
    {
        Index = index;
        Brush = brush;
        IsTransparent = isTransparent;
        IsCanvasDefault = isCanvasDefault;
        IsShowInPalette = isShowInPalette;
    }

    public int Index { get; }

    public Brush Brush { get; }

    public bool IsTransparent { get; }

    public bool IsCanvasDefault { get; }

    public bool IsShowInPalette { get; }
}
