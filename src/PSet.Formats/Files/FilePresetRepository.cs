/*
 * Loads and saves the preset collection file as camelCase JSON via PresetConverter. Loading a
 * missing file returns an empty collection with no warnings. Conversion may add warnings to a list
 * that is returned alongside the collection. A file holding only a JSON null raises
 * FormatException.
 */
using System.IO;
using System.Text.Json;

using PSet.Core.Presets;
using PSet.Core.Services;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;

namespace PSet.Formats.Files;

/// <summary>
/// プリセット・コレクション（DOC-02 6.5）の <see cref="IPresetRepository"/> 実装（RULES §4.1）。
/// ファイルが存在しない場合は空のコレクション（→組み込み用プリセットのみ使用）を返す（DOC-02 6.5.3）。
/// </summary>
public sealed class FilePresetRepository : IPresetRepository
{
    public async Task<PresetLoadResult> LoadAsync(string path)
    {
        if (!File.Exists(path))
        {
            return new PresetLoadResult(new PresetCollection(), Array.Empty<string>());
        }
        string json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        PresetsFileDto? dto = JsonSerializer.Deserialize<PresetsFileDto>(json, ManifestJsonOptions.Default);
        if (dto == null)
        {
            throw new FormatException("The file is empty.");
        }
        // PresetConverter.FromFileDto appends to this list, so a fresh list is created for each
        // load and handed to the result as is.
        var warnings = new List<string>();
        PresetCollection presets = PresetConverter.FromFileDto(dto, warnings);
        return new PresetLoadResult(presets, warnings);
    }

    public async Task SaveAsync(PresetCollection presets, string path)
    {
        PresetsFileDto dto = PresetConverter.ToFileDto(presets);
        // Parent directories are created first, so a save into a folder that does not yet exist
        // can still open the file.
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, dto, ManifestJsonOptions.Default).ConfigureAwait(false);
    }
}
