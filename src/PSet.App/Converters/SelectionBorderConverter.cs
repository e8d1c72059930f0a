/*
 * A multi-value converter that draws a yellow border around the item whose value matches the
 * selected value.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PSet.App.Converters;

public sealed class SelectionBorderConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length < 2)
            return Brushes.Transparent;

        // Two ints compare by value. Any other pair falls back to object.Equals, so two nulls also
        // count as selected.
        bool selected = values[0] is int index && values[1] is int selectedIndex
            ? index == selectedIndex
            : Equals(values[0], values[1]);

        return selected ? Brushes.Yellow : Brushes.Transparent;
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
