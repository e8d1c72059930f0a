/*
 * Checks that every string key used by the generated Strings.Designer.cs exists in both the
 * English and the Japanese resx. It also checks that each pair of translations uses the same
 * placeholder indices. The files are read from the Resources folder beside the test assembly, and
 * all faults are gathered into a single assertion message.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace PSet.Tests;

public class StringsResourceTests
{
    private static string ResourcePath(string name) => Path.Combine(AppContext.BaseDirectory, "Resources", name);

    /// <summary>
    /// Maps each data element's name to its value text, using an empty string when the value
    /// element is absent.
    /// </summary>
    private static Dictionary<string, string> ReadResx(string name) =>
        XDocument.Load(ResourcePath(name)).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string?)d.Element("value") ?? "");

    // Distinct indices of {0}, {1:N0}, ... ; "{{" is an escaped brace, not a placeholder.
    private static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{(\d+)[^{}]*\}")
            .Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order());

    [Fact]
    public void EveryDesignerKey_IsInBothResx_WithSamePlaceholders()
    {
        var designer = File.ReadAllText(ResourcePath("Strings.Designer.cs"));
        // Keys are taken both from property declarations and from GetString calls; Distinct counts
        // a key found by both patterns once.
        var keys = Regex.Matches(designer, @"public static string (\w+) =>").Select(m => m.Groups[1].Value)
            .Concat(Regex.Matches(designer, @"GetString\(""(\w+)""").Select(m => m.Groups[1].Value))
            .Distinct().ToList();
        var en = ReadResx("Strings.resx");
        var ja = ReadResx("Strings.ja.resx");
        Assert.NotEmpty(keys);

        var faults = new List<string>();
        foreach (var key in keys)
        {
            // A missing key skips the placeholder check, since there is no text to compare.
            if (!en.TryGetValue(key, out var enText)) { faults.Add($"{key}: missing in Strings.resx"); continue; }
            if (!ja.TryGetValue(key, out var jaText)) { faults.Add($"{key}: missing in Strings.ja.resx"); continue; }
            // The indices are compared as sorted distinct lists, so "{1:N0} of {0}" and "{0}, {1}"
            // both give "0,1"; order and format may differ between languages, the set of indices
            // may not.
            if (Placeholders(enText) != Placeholders(jaText))
                faults.Add($"{key}: placeholders en [{Placeholders(enText)}] ja [{Placeholders(jaText)}]");
        }
        Assert.True(faults.Count == 0, string.Join(Environment.NewLine, faults));
    }
}
