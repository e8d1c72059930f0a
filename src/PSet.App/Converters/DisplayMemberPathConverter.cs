/*
 * A read-only multi-value converter that follows a dotted member path from a bound item.
 */
using System.Globalization;
using System.Windows.Data;

namespace PSet.App.Converters;

/// <summary>
/// Resolves a bound item through a dotted <c>DisplayMemberPath</c> (second multi-binding input) at
/// read time, so nested members such as <c>Item.Value.DisplayName</c> can be shown and searched.
/// </summary>
public sealed class DisplayMemberPathConverter : IMultiValueConverter
{
    /// <summary>
    /// Walks the path one segment at a time, by reflection on each value's runtime type. For
    /// example, "Item.Value.DisplayName" reads Item, then Value, then DisplayName.
    /// </summary>
    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Length == 0 || values[0] is not { } item)
            return null;

        string? path = values.Length > 1 ? values[1] as string : null;
        // With no path, the item itself is shown.
        if (string.IsNullOrEmpty(path))
            return item;

        object? current = item;
        foreach (string segment in path.Split('.'))
        {
            // A null partway along the path yields null.
            if (current is null)
                return null;

            var property = current.GetType().GetProperty(segment);
            // An unknown segment stops the walk and returns the last value reached, not null.
            if (property is null)
                return current;

            current = property.GetValue(current);
        }

        return current;
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
