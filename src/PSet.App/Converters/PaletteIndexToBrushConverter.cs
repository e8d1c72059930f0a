/*
 * A multi-value converter that paints a swatch with the color a PaletteViewModel holds for a given
 * index.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PSet.App.ViewModels;

namespace PSet.App.Converters;

public sealed class PaletteIndexToBrushConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Matches only exactly two inputs, an int then a PaletteViewModel. Any other input gives
        // Transparent, and each match creates a new brush.
        if (values is [int index, PaletteViewModel palette])
            return new SolidColorBrush(palette.GetColor(index));

        return Brushes.Transparent;
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
