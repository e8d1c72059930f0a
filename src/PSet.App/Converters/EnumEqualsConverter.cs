/*
 * A two-way converter that checks a radio button when the bound enum value's name matches the
 * parameter, and writes that member back when the button is checked.
 */
using System.Globalization;
using System.Windows.Data;

namespace PSet.App.Converters;

/// <summary>
/// radio button binds named color tones (e.g. Black/DarkGray/LightGray/White)
/// </summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null || parameter is null)
            return false;

        return string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Unchecking returns DoNothing, so only the newly checked button writes to the source.
        if (value is not true || parameter is null)
            return Binding.DoNothing;

        // The parameter must name a member of targetType, or Enum.Parse throws.
        return Enum.Parse(targetType, parameter.ToString()!);
    }
}
