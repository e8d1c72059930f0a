/*
 * A one-way converter that turns a nesting level into a left-only margin.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PSet.App.Converters;

/// <summary>
/// Converts a tree node's nesting <c>Level</c> into a left <see cref="Thickness"/>, shifting the header
/// right by one <see cref="StepWidth"/> per level so a child header sits visibly indented beneath its parent.
/// </summary>
public sealed class IndentToMarginConverter : IValueConverter
{
    /// <summary>Device-independent pixels of indent added per nesting level.</summary>
    public const double StepWidth = 14;

    /// <summary>
    /// A non-int value counts as level 0. For example, level 3 gives a left margin of 42, with top,
    /// right and bottom left at 0.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new Thickness((value is int level ? level : 0) * StepWidth, 0, 0, 0);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
