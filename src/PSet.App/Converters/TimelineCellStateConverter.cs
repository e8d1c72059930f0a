/*
 * Shows a layer's timeline cell as a filled or hollow dot, depending on whether the layer applies
 * at that frame.
 */
using PSet.Core.Model;
using System.Globalization;
using System.Windows.Data;

namespace PSet.App.Converters;

public sealed class TimelineCellStateConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a LayerNode shows an empty cell.
        if (value is not LayerNode node)
            return string.Empty;
        if (node is ReferenceLayer)
            return "―"; // reference-layer level/frame placement is meaningless
        // A missing or non-int parameter checks frame 0.
        int frameIndex = parameter is int framePos ? framePos : 0;
        return node.IsAppliedAt(frameIndex) ? "●" : "○";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
