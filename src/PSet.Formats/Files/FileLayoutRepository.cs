/*
 * Loads and saves layout settings as indented camelCase JSON, using LayoutConverter to map between
 * the LayoutSettingsDto file shape and the LayoutSettings model. A missing file yields default
 * settings instead of an error.
 */
using System.IO;
using System.Text.Json;

using PSet.Core.Services;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;

namespace PSet.Formats.Files;

/// <summary>
/// レイアウト設定（SPEC用語集「レイアウト設定」、DOC-03 3.11）の <see cref="ILayoutRepository"/> 実装（アプリケーション層、CLAUDE.md準拠）。
/// </summary>
public sealed class FileLayoutRepository : ILayoutRepository
{
    public async Task<LayoutSettings> LoadAsync(string path)
    {
        if (!File.Exists(path))
        {
            return new LayoutSettings();
        }
        string json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        LayoutSettingsDto? dto = JsonSerializer.Deserialize<LayoutSettingsDto>(json, ManifestJsonOptions.Default);
        // A file holding a JSON literal null deserializes to null and is reported as
        // FormatException; malformed JSON instead surfaces as JsonException from the line above.
        return LayoutConverter.FromDto(dto ?? throw new FormatException("The file is empty."));
    }

    public async Task SaveAsync(LayoutSettings layout, string path)
    {
        LayoutSettingsDto dto = LayoutConverter.ToDto(layout);
        string? directory = Path.GetDirectoryName(path);
        // Creates any missing parent folders first. A bare file name has no directory part, so
        // this check avoids passing an empty string to CreateDirectory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, dto, ManifestJsonOptions.Default).ConfigureAwait(false);
    }
}
