/*
 * Colors a timeline header with the accent brush when its frame is selected, and with the panel
 * background otherwise.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;

namespace PSet.App.Converters;

public sealed class TimelineHeaderHighlightConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        int headerFrame = value is int framePos ? framePos : -1;
        // The fallbacks -1 and -2 differ, so a missing value or parameter never matches.
        int selectedFrame = parameter is int sel ? sel : -2;
        string resourceKey = (headerFrame == selectedFrame) ? "ThemeAccent" : "ThemePanelBackground";
        // A missing resource, a resource that is not a Brush, or no Application yields
        // Transparent.
        return (Application.Current?.TryFindResource(resourceKey) as Brush) ?? Brushes.Transparent;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
