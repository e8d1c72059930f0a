/*
 * A multi-value converter that mirrors two insets into a symmetric margin.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PSet.App.Converters;

/// <summary>
/// Builds the viewport margin from two insets: the first input sets the left and right sides, the
/// second the top and bottom. A missing or non-<see cref="double"/> input counts as 0.
/// </summary>
public sealed class ViewportMarginConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only boxed doubles count, so an int input is treated as 0. For example, inputs 12.0 and
        // 8.0 give Thickness(12, 8, 12, 8).
        double horizontal = values.Length > 0 && values[0] is double horizontalValue ? horizontalValue : 0;
        double vertical = values.Length > 1 && values[1] is double verticalValue ? verticalValue : 0;
        return new Thickness(horizontal, vertical, horizontal, vertical);
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
