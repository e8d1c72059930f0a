/*
 * Builds tool palette tooltips from the localized tool name plus the tool's keyboard shortcut,
 * taken from a fixed table.
 */
using PSet.App.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace PSet.App.Converters;

/// <summary>
/// Maps a tool id to the <c>Name (Shortcut)</c> tooltip shown on the tool palettes. Brush-specific
/// keys are B / E / M / W, plus the common keys V, I, G, H, S and Ctrl+T. Tools without a key
/// fall back to the bare name.
/// </summary>
public sealed class ToolTooltipConverter : IValueConverter
{
    private const string KeyPrefix = "Tool_";

    /// <summary>
    /// Keys are compared ordinally, so an id must match its exact case. For example, "magicwand"
    /// finds no shortcut.
    /// </summary>
    private static readonly Dictionary<string, string> Shortcuts = new(StringComparer.Ordinal)
    {
        ["brush"] = "B",
        ["eraser"] = "E",
        ["select"] = "M",
        ["magicWand"] = "W",
        ["move"] = "V",
        ["transform"] = "Ctrl+T",
        ["fill"] = "G",
        ["eyedropper"] = "I",
        ["patternStamp"] = "S",
        ["hand"] = "H",
    };

    /// <summary>
    /// An unknown id gives an empty string, which Convert treats as no shortcut.
    /// </summary>
    public static string ShortcutOf(string toolId) =>
        Shortcuts.TryGetValue(toolId, out string? shortcut) ? shortcut : string.Empty;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string toolId)
            return string.Empty;

        string name = Strings.Get(KeyPrefix + toolId);
        string shortcut = ShortcutOf(toolId);
        // For example, "brush" becomes its localized name followed by " (B)", and "transform" is
        // followed by " (Ctrl+T)".
        return shortcut.Length == 0 ? name : $"{name} ({shortcut})";
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
