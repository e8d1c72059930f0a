/*
 * Loads and saves application settings as indented camelCase JSON via SettingsConverter. A missing
 * file yields a default AppSettings, and a file holding only a JSON null raises FormatException.
 */
using System.IO;
using System.Text.Json;

using PSet.Core.Services;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;

namespace PSet.Formats.Files;

/// <summary>
/// アプリケーション設定（DOC-02 11.2、用途ディレクトリ。DOC-03 3.1）の <see cref="ISettingsRepository"/> 実装。
/// </summary>
public sealed class FileSettingsRepository : ISettingsRepository
{
    public async Task<AppSettings> LoadAsync(string path)
    {
        if (!File.Exists(path))
        {
            return new AppSettings();
        }
        string json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        AppSettingsDto? dto = JsonSerializer.Deserialize<AppSettingsDto>(json, ManifestJsonOptions.Default);
        return SettingsConverter.FromDto(dto ?? throw new FormatException("The file is empty."));
    }

    public async Task SaveAsync(AppSettings settings, string path)
    {
        // Conversion runs before any folder or file is touched, so a converter exception leaves
        // the disk as it was.
        AppSettingsDto dto = SettingsConverter.ToDto(settings);
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // FileShare.None blocks other opens of the file while it is being written.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, dto, ManifestJsonOptions.Default).ConfigureAwait(false);
    }
}
