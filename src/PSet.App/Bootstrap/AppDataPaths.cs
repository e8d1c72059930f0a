/*
 * Lists where the app reads and writes its files. Per-user data lives under the roaming
 * application data folder, and read-only defaults live next to the executable.
 */
using System;
using System.IO;

namespace PSet.App.Bootstrap;

public static class AppDataPaths
{
    /// <summary>
    /// Root is resolved once. The other paths are recombined on each access, and none of these
    /// folders is created here.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "pSet");

    public static string UserProfiles => Path.Combine(Root, "profiles");

    /// <summary>
    /// Each install folder sits beside the app binaries and is paired with a user folder under
    /// Root.
    /// </summary>
    public static string InstallProfiles => Path.Combine(AppContext.BaseDirectory, "Profiles");

    public static string UserPalettes => Path.Combine(Root, "palettes");

    public static string InstallPalettes => Path.Combine(AppContext.BaseDirectory, "Palettes");

    /// <summary>Folder of the pattern assets.</summary>
    public static string Patterns => Path.Combine(Root, "patterns");

    /// <summary>Persisted user parameter presets.</summary>
    public static string PresetsFile => Path.Combine(Root, "presets.json");

    /// <summary>Persisted application settings.</summary>
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>Persisted panel layout, restored on the next launch.</summary>
    public static string LayoutFile => Path.Combine(Root, "layout.json");

    public static string Logs => Path.Combine(Root, "logs");
}
