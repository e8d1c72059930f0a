/*
 * Converts a tool id into its localized display name by prefixing it with "Tool_" and looking that
 * key up in Strings.
 */
using PSet.App.Resources;
using System;
using System.Globalization;
using System.Windows.Data;

namespace PSet.App.Converters;

/// <summary>
/// Maps a tool id (e.g. "brush") to its localized display name via the <c>Tool_{id}</c> resource
/// key — the single source of truth for every tool name in the UI.
/// </summary>
public sealed class ToolDisplayNameConverter : IValueConverter
{
    private const string KeyPrefix = "Tool_";

    /// <summary>
    /// The id is used as-is, case included, so "brush" looks up "Tool_brush". A non-string value
    /// gives an empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string toolId
            ? Strings.Get(KeyPrefix + toolId)
            : string.Empty;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
