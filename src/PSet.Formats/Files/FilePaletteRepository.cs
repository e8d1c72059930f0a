/*
 * Reads and writes .psetpal palette files as camelCase JSON. GetAllAsync scans the given
 * directories in order and keys results by file name, ignoring case, so a later directory's file
 * replaces an earlier one of the same name. Every directory index except the last is marked
 * built-in. Files that fail to read become warning strings and do not stop the scan. LoadAsync and
 * the scan share ReadAsync, and SaveAsync stamps schema version 1 before writing.
 */
using System.IO;
using System.Text.Json;

using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;

namespace PSet.Formats.Files;

/// <summary>
/// パレットの共有ディレクトリ（DOC-02 6.6.3）＋個別ファイル CRUD（DOC-02 6.6.1）の <see cref="IPaletteRepository"/> 実装（DOC-03 3.3）。
/// 同名ファイルはより後段のディレクトリ（ユーザーディレクトリ）を優先して統合する。
/// </summary>
public sealed class FilePaletteRepository : IPaletteRepository
{
    public async Task<PaletteDirectoryScanResult> GetAllAsync(IReadOnlyList<string> directories)
    {
        var byFileName = new Dictionary<string, SavedPalette>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();

        for (int i = 0; i < directories.Count; i++)
        {
            string directory = directories[i];
            if (!Directory.Exists(directory))
            {
                continue;
            }
            // With three directories, indices 0 and 1 are built-in and index 2 is not; a single
            // directory counts as user, not built-in.
            bool isBuiltIn = i < directories.Count - 1;
            foreach (string path in Directory.EnumerateFiles(directory, "*.psetpal"))
            {
                try
                {
                    Palette palette = await ReadAsync(path).ConfigureAwait(false);
                    byFileName[Path.GetFileName(path)] = new SavedPalette(path, palette, isBuiltIn);
                }
                catch (Exception e) when (e is JsonException or FormatException or ArgumentException or IOException)
                {
                    // Only the four exception kinds in the filter above are absorbed; any other
                    // exception escapes and aborts the whole scan.
                    warnings.Add($"'{path}': パレットを読み込めませんでした（{e.Message}）");
                }
            }
        }

        // The result order follows the dictionary's enumeration, not the order of the directories.
        return new PaletteDirectoryScanResult(byFileName.Values.ToList(), warnings);
    }

    public Task<Palette> LoadAsync(string path) => ReadAsync(path);

    public async Task SaveAsync(Palette palette, string path)
    {
        PaletteDto dto = PaletteConverter.ToDto(palette);
        dto.SchemaVersion = 1;
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, dto, ManifestJsonOptions.Default).ConfigureAwait(false);
    }

    private static async Task<Palette> ReadAsync(string path)
    {
        string json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        PaletteDto? dto = JsonSerializer.Deserialize<PaletteDto>(json, ManifestJsonOptions.Default);
        return PaletteConverter.FromDto(dto ?? throw new FormatException("The file is empty."));
    }
}
