using System.Reflection;

namespace PSet.App.Services;

public sealed record AppVersionInfo(
    string Version,
    bool IsPreRelease,
    string PreReleaseLabel,
    string BuildDate,
    string Copyright,
    string Website)
{
    public const string BuildDateKey = "BuildDate";
    public const string WebsiteKey = "Website";
    private const char PreReleaseSeparator = '-';
    private const char BuildMetadataSeparator = '+';

    public static AppVersionInfo FromAssembly(Assembly assembly)
    {
        string? infoVersion =
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(infoVersion))
        {
            // Falls back to the first three parts of the assembly version, such as "1.4.0", when
            // no informational version is set.
            infoVersion = assembly.GetName().Version?.ToString(3);
        }

        (string Version, bool IsPreRelease, string PreReleaseLabel) parsed = ParseVersion(infoVersion);

        string buildDate = string.Empty;
        string website = string.Empty;
        // If a key appears more than once, the last matching entry wins.
        foreach (AssemblyMetadataAttribute attr in
                 assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attr.Key == BuildDateKey)
            {
                buildDate = attr.Value ?? string.Empty;
            }
            else if (attr.Key == WebsiteKey)
            {
                website = attr.Value ?? string.Empty;
            }
        }

        string copyright =
            assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
            ?? string.Empty;

        return new AppVersionInfo(
            parsed.Version, parsed.IsPreRelease, parsed.PreReleaseLabel,
            buildDate, copyright, website);
    }

    internal static (string Version, bool IsPreRelease, string PreReleaseLabel) ParseVersion(
        string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return (string.Empty, false, string.Empty);
        }

        string raw = informationalVersion.Trim();
        // Build metadata after '+' is dropped first, so a dash inside it is never read as a
        // pre-release marker.
        int plus = raw.IndexOf(BuildMetadataSeparator);
        if (plus >= 0)
        {
            raw = raw.Substring(0, plus);
        }

        // Example: "1.2.0-beta.1+abc" becomes "1.2.0-beta.1", which gives version "1.2.0",
        // pre-release true and label "beta.1".
        int dash = raw.IndexOf(PreReleaseSeparator);
        if (dash < 0)
        {
            return (raw, false, string.Empty);
        }

        string version = raw.Substring(0, dash);
        string label = raw.Substring(dash + 1);
        return (version, true, label);
    }
}
