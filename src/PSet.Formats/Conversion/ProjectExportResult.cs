using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// <see cref="ProjectConverter.ToManifest"/> の出力。Manifest と各レイヤー・リファレンス画像の
/// バイナリを返す（コンテナ化は <see cref="Container.ProjectArchive.Create"/> の責務、CODE-04 3.5）。
/// </summary>
/// <param name="Manifest">書き出し用 Manifest。</param>
/// <param name="LayerBinaries">レイヤーバイナリ一覧。</param>
/// <param name="ReferenceBinaries">リファレンスレイヤーの画像バイナリ一覧。</param>
public sealed record ProjectExportResult(
    ProjectManifestDto Manifest,
    IReadOnlyList<BinaryEntry> LayerBinaries,
    IReadOnlyList<BinaryEntry> ReferenceBinaries);
