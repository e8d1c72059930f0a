/*
 * Saves and loads a .pset project as a ZIP archive that holds manifest.json plus binary entries
 * produced and consumed by ProjectConverter. Both public methods run the synchronous work on the
 * thread pool. Saving writes path plus .tmp, reopens it to check that the manifest parses, then
 * either replaces the existing file, keeping a .bak copy, or moves the temp file into place.
 * Loading reports bad ZIP data or a missing or unparsable manifest as a failed result.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;

namespace PSet.Formats.Files;

/// <summary>
/// .pset（ZIPコンテナ）の読み書き（本体仕様書 4.9、DOC-03 3.9）。Core/Formats/Coreのプロジェクトモデル（<see cref="Project"/>）
/// とZIPコンテナの相互変換を行う（ハードウェアプロファイル解決・バイナリ同梱ファイルの読み書き。本体仕様書 4.9.3）。
/// 保存はテンポラリに書いてから読み戻し可能性を確認し、成功した場合のみ置き換える（3.9 §2）— 読み戻し確認に失敗した
/// 場合はテンポラリを削除して例外を投げる。
/// </summary>
public static class PsetProjectFile
{
    public const string Extension = ".pset";

    private const string ManifestEntryName = "manifest.json";

    /// <summary>
    /// The token cancels the task only if it is cancelled before Save or Load starts; the work
    /// itself never checks it.
    /// </summary>
    public static Task SaveAsync(
        Project project,
        string path,
        ApplicationInfoDto application,
        IImageEncoder imageEncoder,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Save(project, path, application, imageEncoder), cancellationToken);

    public static Task<ProjectLoadResult> LoadAsync(
        string path,
        IImageDecoder imageDecoder,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Load(path, imageDecoder), cancellationToken);

    private static void Save(Project project, string path, ApplicationInfoDto application, IImageEncoder imageEncoder)
    {
        ProjectExportResult export = ProjectConverter.ToManifest(project, application, DateTimeOffset.Now, imageEncoder);
        // For a.pset the temp file is a.pset.tmp and the backup is a.pset.bak, both in the same
        // folder, which keeps File.Replace on one volume.
        string tempPath = path + ".tmp";
        string backupPath = path + ".bak";

        // The archive must be disposed before verification, because the ZIP central directory is
        // written only on dispose.
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            WriteJsonEntry(archive, ManifestEntryName, export.Manifest);
            foreach (BinaryEntry layer in export.LayerBinaries)
            {
                WriteBinaryEntry(archive, layer, CompressionLevel.Optimal);
            }
            foreach (BinaryEntry reference in export.ReferenceBinaries)
            {
                // Reference binaries are stored without compression, unlike layer data.
                WriteBinaryEntry(archive, reference, CompressionLevel.NoCompression);
            }
        }

        try
        {
            // The check only reopens the ZIP and parses the manifest; binary entries are not read
            // back.
            VerifyReadable(tempPath);
        }
        catch
        {
            // A failed check deletes the temp file and rethrows, leaving any existing project file
            // as it was.
            File.Delete(tempPath);
            throw;
        }

        if (File.Exists(path))
        {
            // Swaps the temp file into place and moves the previous version to the .bak path.
            File.Replace(tempPath, path, backupPath);
        }
        else
        {
            File.Move(tempPath, path);
        }
    }

    private static ProjectLoadResult Load(string path, IImageDecoder imageDecoder)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ZipArchive archive;
        try
        {
            // Non-ZIP bytes raise InvalidDataException, which maps to an InvalidContainer failure;
            // a missing file or an access error still throws from the FileStream above.
            archive = new ZipArchive(stream, ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            return ProjectLoadResult.Failed(ProjectLoadFailureReason.InvalidContainer, "ファイルが破損しているため読み込めません（ZIPとして不正です）。");
        }
        using (archive)
        {
            ProjectManifestDto manifestDto;
            try
            {
                manifestDto = ReadManifest(archive);
            }
            catch (Exception e) when (e is InvalidDataException or JsonException)
            {
                return ProjectLoadResult.Failed(ProjectLoadFailureReason.InvalidContainer, "manifest.jsonを読み込めません。ファイルが破損している可能性があります。");
            }
            // The callback reads entries from the open archive, so FromManifest must finish before
            // the using block disposes the archive and its stream.
            return ProjectConverter.FromManifest(manifestDto, entryPath => TryReadBinaryEntry(archive, entryPath), imageDecoder);
        }
    }

    private static void WriteJsonEntry(ZipArchive archive, string entryName, ProjectManifestDto manifest)
    {
        ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using Stream entryStream = entry.Open();
        // Serializes straight into the entry stream with the shared options, so the manifest is
        // indented camelCase JSON.
        JsonSerializer.Serialize(entryStream, manifest, ManifestJsonOptions.Default);
    }

    private static void WriteBinaryEntry(ZipArchive archive, BinaryEntry entry, CompressionLevel compressionLevel)
    {
        ZipArchiveEntry zipEntry = archive.CreateEntry(entry.Path, compressionLevel);
        using Stream stream = zipEntry.Open();
        stream.Write(entry.Data, 0, entry.Data.Length);
    }

    private static ProjectManifestDto ReadManifest(ZipArchive archive)
    {
        // A missing manifest is thrown as InvalidDataException so that Load's filter maps it to
        // the same failure as bad JSON.
        ZipArchiveEntry entry = archive.GetEntry(ManifestEntryName)
            ?? throw new InvalidDataException("'manifest.json' was not found in the .pset container (DOC-03 3.9).");
        using Stream stream = entry.Open();
        return JsonSerializer.Deserialize<ProjectManifestDto>(stream, ManifestJsonOptions.Default)
            ?? throw new InvalidDataException("'manifest.json' could not be parsed.");
    }

    private static byte[]? TryReadBinaryEntry(ZipArchive archive, string entryPath)
    {
        ZipArchiveEntry? entry = archive.GetEntry(entryPath);
        if (entry == null)
        {
            // Returns null instead of throwing for an absent entry, leaving it to the converter to
            // decide whether that matters.
            return null;
        }
        using Stream stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// トランザクション的確定（DOC-03 3.9 §2）：テンポラリファイルを読み戻し、構造として読めることを確認する。
    /// </summary>
    private static void VerifyReadable(string tempPath)
    {
        using var stream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // The parsed manifest is discarded; only a thrown exception matters here.
        ReadManifest(archive);
    }
}
