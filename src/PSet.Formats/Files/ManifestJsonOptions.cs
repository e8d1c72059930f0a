/*
 * Shares one serializer options instance across the repositories and the project file here, giving
 * camelCase property names and indented output.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PSet.Formats.Files;

/// <summary>
/// マニフェストJSONの読み書き共通オプション（DTOプロパティ名は camelCase。DOC-03 3.9 §2.1、
/// DOC-02 7.3.1 / 6.3.2）。
/// </summary>
public static class ManifestJsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
