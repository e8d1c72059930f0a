/*
 * A two-way converter between a nullable int and its text in the binding's culture.
 */
using System.Globalization;
using System.Windows.Data;

namespace PSet.App.Converters;

public sealed class NullableIntTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int number ? number.ToString(culture) : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string text = (value as string)?.Trim() ?? string.Empty;
        // Empty or whitespace-only text clears the value to null.
        if (text.Length == 0)
            return null;

        // Unparsable text returns DoNothing, so the source keeps its previous number.
        return int.TryParse(text, NumberStyles.Integer, culture, out int result)
            ? result
            : Binding.DoNothing;
    }
}
