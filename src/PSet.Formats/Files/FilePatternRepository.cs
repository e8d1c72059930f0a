/*
 * Handles .psetpat pattern library files stored as camelCase JSON. GetAllAsync reads each library
 * in a single directory but keeps only its path, name and pattern count, and collects per-file
 * read failures as warnings; a missing directory gives an empty result. LoadAsync converts the
 * stored patterns through PatternConverter.Import using the caller's existing IDs. SaveAsync
 * writes a library under a name the caller supplies. All reads go through ReadDtoAsync.
 */
using System.IO;
using System.Text.Json;

using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;

namespace PSet.Formats.Files;

/// <summary>
/// パターンの共有ディレクトリ（DOC-02 6.7.6）＋個別ファイル（ライブラリ）CRUD（DOC-02
/// 6.7.7）の <see cref="IPatternRepository"/> 実装（DOC-03 3.5）。
/// 同IDのパターンの重複取り込み防止（5.2.9）は呼び出し側（WorkspaceService）で行うため、
/// ここでは <see cref="SavedPatternLibrary"/> の集約までを担当する。
/// </summary>
public sealed class FilePatternRepository : IPatternRepository
{
    public async Task<PatternDirectoryScanResult> GetAllAsync(string directory)
    {
        var libraries = new List<SavedPatternLibrary>();
        var warnings = new List<string>();

        if (Directory.Exists(directory))
        {
            foreach (string path in Directory.EnumerateFiles(directory, "*.psetpat"))
            {
                try
                {
                    PatternLibraryFileDto dto = await ReadDtoAsync(path).ConfigureAwait(false);
                    // The whole file is parsed even though only its name and pattern count are
                    // kept for the listing.
                    libraries.Add(new SavedPatternLibrary(path, dto.Name, dto.Patterns.Count));
                }
                catch (Exception e) when (e is JsonException or FormatException or ArgumentException or IOException)
                {
                    warnings.Add($"'{path}': パターンを読み込めませんでした（{e.Message}）");
                }
            }
        }

        return new PatternDirectoryScanResult(libraries, warnings);
    }

    public async Task<PatternImportResult> LoadAsync(string path, IReadOnlySet<Guid> existingIds)
    {
        PatternLibraryFileDto dto = await ReadDtoAsync(path).ConfigureAwait(false);
        // existingIds is passed through unchanged; how clashes with existing IDs are handled is
        // decided inside PatternConverter.Import.
        IReadOnlyList<Pattern> patterns = PatternConverter.Import(dto.Patterns, existingIds);
        // The warnings list here is always empty, unlike the directory scan's.
        return new PatternImportResult(patterns, dto.Name, Array.Empty<string>());
    }

    public async Task SaveAsync(PatternLibrary library, string name, string path)
    {
        var dto = new PatternLibraryFileDto { Name = name, Patterns = PatternConverter.ToDto(library) };
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true);
        await JsonSerializer.SerializeAsync(stream, dto, ManifestJsonOptions.Default).ConfigureAwait(false);
    }

    private static async Task<PatternLibraryFileDto> ReadDtoAsync(string path)
    {
        string json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
        PatternLibraryFileDto? dto = JsonSerializer.Deserialize<PatternLibraryFileDto>(json, ManifestJsonOptions.Default);
        // A JSON null becomes FormatException, which GetAllAsync turns into a warning and
        // LoadAsync lets propagate to its caller.
        return dto ?? throw new FormatException("The file is empty.");
    }
}
