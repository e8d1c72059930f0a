/*
 * Looks up a tool's icon geometry in the application resources by a key built from the tool id.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PSet.App.Converters;

/// <summary>
/// Maps a tool id (e.g. "brush") to the resource key of its icon geometry ("IconToolBrush") and
/// returns that <see cref="Geometry"/>. With the <see cref="FillParameter"/> parameter the filled
/// half of a two-tone icon ("IconToolBrushFill") is returned instead.
/// </summary>
public sealed class ToolIconConverter : IValueConverter
{
    private const string KeyPrefix = "IconTool";

    /// <summary>Converter parameter that selects the filled half of a two-tone icon.</summary>
    public const string FillParameter = "Fill";

    private const string FillKeySuffix = "Fill";

    /// <summary>
    /// Upper-cases only the first letter of the id. For example, "brush" gives "IconToolBrush",
    /// "magicWand" gives "IconToolMagicWand", and an empty id gives "IconTool".
    /// </summary>
    public static string ResourceKeyOf(string toolId) =>
        toolId.Length == 0 ? KeyPrefix : KeyPrefix + char.ToUpperInvariant(toolId[0]) + toolId[1..];

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string toolId || toolId.Length == 0)
            return null;

        // With no Application there are no resources to search, so no icon is returned.
        if (Application.Current is null)
            return null;

        string key = ResourceKeyOf(toolId);
        // Only a parameter equal to "Fill", compared ordinally, adds the suffix.
        if (parameter is string name && name == FillParameter)
            key += FillKeySuffix;

        // A missing key, or a resource that is not a Geometry, returns null.
        return Application.Current.TryFindResource(key) as Geometry;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
