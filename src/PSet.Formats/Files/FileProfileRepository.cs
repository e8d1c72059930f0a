/*
 * Builds an in-memory set of hardware profiles once, through the static LoadAsync factory, because
 * the constructor is private. Directories are read in the order given, and each *.json file in
 * them is parsed and converted. Profiles are stored by Id, so a later file with the same Id
 * replaces an earlier one. Unreadable or invalid files are recorded in Warnings and skipped. After
 * loading, GetAll and FindById only read the dictionary.
 */
using System.IO;
using System.Text.Json;

using PSet.Core.Profiles;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;

namespace PSet.Formats.Files;

/// <summary>
/// ハードウェア・プロファイル（DOC-02 6.3）の <see cref="IProfileRepository"/> 実装。
/// 起動時に探索ディレクトリ（組み込み→ユーザー、同IDならユーザー側で上書き。DOC-03 2.2）からプロファイルを読み込んで
/// 保持する。組み込みプロファイルはソース管理対象のExamples/profilesから検出時にコピーするため、リポジトリ自体には含めない。
/// BuiltInフラグは持たない — ユーザー側に同名・同内容を「複製」できるようにするため（DOC-02 6.3.4）。
/// </summary>
public sealed class FileProfileRepository : IProfileRepository
{
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, since the dictionary uses the default
    /// string comparer.
    /// </summary>
    private readonly Dictionary<string, HardwareProfile> _profilesById;

    public IReadOnlyList<string> Warnings { get; }

    private FileProfileRepository(
        Dictionary<string, HardwareProfile> profilesById,
        IReadOnlyList<string> warnings)
    {
        _profilesById = profilesById;
        Warnings = warnings;
    }

    /// <summary>
    /// Builds a new list on each call, in dictionary order.
    /// </summary>
    public IReadOnlyList<HardwareProfile> GetAll() => _profilesById.Values.ToList();

    /// <summary>
    /// Returns null for an unknown id; a null id throws from the dictionary.
    /// </summary>
    public HardwareProfile? FindById(string id) => _profilesById.GetValueOrDefault(id);

    /// <summary>
    /// 探索ディレクトリ（組み込み→ユーザーの順に渡す）からプロファイルを読み込んで保持する。
    /// プロファイルの検証失敗などで1件でも読み込めない場合はその旨を警告に残し、残りだけで起動する（DOC-02 6.3.6、
    /// DOC-03 9.3 エラー方針 / 2.2 同IDはユーザー側で上書き）。
    /// </summary>
    public static async Task<FileProfileRepository> LoadAsync(
        IEnumerable<string> directories,
        CancellationToken cancellationToken = default)
    {
        var profilesById = new Dictionary<string, HardwareProfile>();
        var warnings = new List<string>();

        foreach (string directory in directories)
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }
            // Within one directory, the file enumeration order decides which of two files with the
            // same Id wins.
            foreach (string path in Directory.EnumerateFiles(directory, "*.json"))
            {
                try
                {
                    // Cancellation is observed only while reading file text.
                    // OperationCanceledException is not in the filter below, so it ends the whole
                    // load.
                    string json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
                    HardwareProfileDto? dto = JsonSerializer.Deserialize<HardwareProfileDto>(json, ManifestJsonOptions.Default);
                    if (dto == null)
                    {
                        throw new FormatException("The file is empty.");
                    }
                    HardwareProfile profile = HardwareProfileConverter.FromDto(dto);
                    profilesById[profile.Id] = profile;
                }
                catch (Exception e) when (e is JsonException or FormatException or ArgumentException or IOException)
                {
                    warnings.Add($"'{path}': プロファイルを読み込めませんでした（{e.Message}）");
                }
            }
        }

        return new FileProfileRepository(profilesById, warnings);
    }
}
