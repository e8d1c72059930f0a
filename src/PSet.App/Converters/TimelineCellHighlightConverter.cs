/*
 * Tints the timeline cell whose frame equals the selected frame with a translucent theme accent.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;

namespace PSet.App.Converters;

public sealed class TimelineCellHighlightConverter : IValueConverter
{
    private const byte HighlightAlpha = 0x50;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The fallbacks -1 and -2 differ, so a missing value or parameter never matches.
        int cellFrame = value is int framePos ? framePos : -1;
        int selectedFrame = parameter is int sel ? sel : -2;

        if (cellFrame != selectedFrame)
            return Brushes.Transparent;

        // Without a running Application or a ThemeAccent SolidColorBrush, DodgerBlue is used.
        Color accent = (Application.Current?.TryFindResource("ThemeAccent") as SolidColorBrush)?.Color
                       ?? Colors.DodgerBlue;

        // Only the accent's RGB is kept. Alpha 0x50, which is 80 of 255, makes the tint
        // translucent.
        return new SolidColorBrush(Color.FromArgb(HighlightAlpha, accent.R, accent.G, accent.B));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
