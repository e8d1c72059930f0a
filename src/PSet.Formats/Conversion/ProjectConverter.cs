/*
 * Builds the JSON manifest for a project and collects the layer and reference image bytes in two
 * separate lists that travel beside it in ProjectExportResult. Each part of the project is handed
 * to its own converter. The two binary lists are filled only as a side effect of the layer tree
 * conversion. Private helpers correct a project's view state in place: they reset an out-of-range
 * current frame to 0 and pick a fallback active layer, adding a warning for each correction.
 */
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// プロジェクト全体をJSON用の <see cref="ProjectManifestDto"/> へ変換する際の結果。
/// レイヤー画像のバイト列は、このマニフェスト内へは埋め込まず
/// <see cref="LayerBinaries"/> / <see cref="ReferenceBinaries"/> に分けて保持する。
/// </summary>
/// <param name="Manifest">書き出すマニフェスト</param>
/// <param name="LayerBinaries">レイヤー画像のバイナリエントリ</param>
/// <param name="ReferenceBinaries">参照画像のバイナリエントリ</param>
public sealed record ProjectExportResult(
    ProjectManifestDto Manifest,
    IReadOnlyList<BinaryEntry> LayerBinaries,
    IReadOnlyList<BinaryEntry> ReferenceBinaries
);

/// <summary>
/// <c>.pset</c>プロジェクトとマニフェストDTOとの変換。
/// </summary>
public static class ProjectConverter
{
    public const int CurrentFormatVersion = 1;

    public static ProjectExportResult ToManifest(Project project, ApplicationInfoDto application, DateTimeOffset savedAt, IImageEncoder imageEncoder)
    {
        // These start empty and are handed to LayerTreeConverter.ToDto together with the image
        // encoder; the result carries whatever entries it added.
        List<BinaryEntry> layerBinaries = new List<BinaryEntry>();
        List<BinaryEntry> referenceBinaries = new List<BinaryEntry>();

        // The canvas default index is read from the palette but stored at the manifest's top level
        // beside the palette DTO; an unset active layer (Guid.Empty) is written as an empty
        // string, any other id as Guid text.
        ProjectManifestDto manifest = new ProjectManifestDto
        {
            FormatVersion = project.FormatVersion,
            Application = application,
            SavedAt = savedAt,
            Canvas = new CanvasDto
            {
                Width = project.Canvas.Width,
                Height = project.Canvas.Height
            },
            DotAspect = project.DotAspect.ToString(),
            Animation = AnimationConverter.ToDto(project.Animation),
            CanvasDefaultIndex = project.Palette.CanvasDefaultIndex,
            Palette = PaletteConverter.ToDto(project.Palette),
            OutputProfileId = project.OutputProfileId,
            WorkPalette = WorkPaletteConverter.ToDto(project.WorkPalette),
            Layers = LayerTreeConverter.ToDto(project.RootFolder.Children, layerBinaries, referenceBinaries, imageEncoder),
            Patterns = PatternConverter.ToDto(project.Patterns),
            ViewState = ViewStateConverter.ToDto(project.ViewState),
            ActiveLayerId = project.ActiveLayerId == Guid.Empty ? string.Empty : project.ActiveLayerId.ToString()
        };

        return new ProjectExportResult(manifest, layerBinaries, referenceBinaries);
    }

    /// <summary>
    /// Manifest → Project. A file that cannot be read gives a failed result; corrections made while
    /// reading come back as warnings (DOC-03 3.8, 3.9). Binaries are read through loadBinary.
    /// </summary>
    public static ProjectLoadResult FromManifest(ProjectManifestDto manifest, Func<string, byte[]?> loadBinary, IImageDecoder imageDecoder)
    {
        if (manifest.FormatVersion != CurrentFormatVersion)
        {
            return ProjectLoadResult.Failed(ProjectLoadFailureReason.UnsupportedFormatVersion, $"対応していない形式バージョン（{manifest.FormatVersion}）のため読み込めません。");
        }
        if (manifest.Palette.Entries.Count != Palette.EntryCount)
        {
            return ProjectLoadResult.Failed(ProjectLoadFailureReason.PaletteEntryCountMismatch, $"パレットの色数（{manifest.Palette.Entries.Count}）が{Palette.EntryCount}色と一致しないため読み込めません。");
        }
        // The top-level value wins; without it the palette's own value, then 255 (see the DTO).
        int canvasDefaultIndex = manifest.CanvasDefaultIndex ?? manifest.Palette.CanvasDefaultIndex ?? 255;
        if (canvasDefaultIndex < 0 || canvasDefaultIndex >= Palette.EntryCount)
        {
            return ProjectLoadResult.Failed(ProjectLoadFailureReason.CanvasDefaultIndexOutOfRange, $"canvasDefaultIndex（{canvasDefaultIndex}）が範囲外のため読み込めません。");
        }
        if (manifest.Animation.FrameCount < 1)
        {
            return ProjectLoadResult.Failed(ProjectLoadFailureReason.InvalidFrameCount, $"フレーム数（{manifest.Animation.FrameCount}）が範囲外のため読み込めません。");
        }

        var warnings = new List<string>();
        try
        {
            Palette palette = PaletteConverter.FromDto(manifest.Palette);
            palette.CanvasDefaultIndex = (byte)canvasDefaultIndex;
            var project = new Project(new CanvasInfo(manifest.Canvas.Width, manifest.Canvas.Height), Enum.Parse<DotAspect>(manifest.DotAspect), palette)
            {
                FormatVersion = manifest.FormatVersion,
                OutputProfileId = manifest.OutputProfileId
            };
            AnimationConverter.ApplyTo(project.Animation, manifest.Animation, warnings);
            WorkPaletteConverter.ApplyTo(project.WorkPalette, manifest.WorkPalette, warnings);
            LayerTreeConverter.PopulateChildren(project.RootFolder, manifest.Layers, project.Canvas.Width, project.Canvas.Height,
                project.Animation.FrameCount, loadBinary, imageDecoder, warnings, palette.CanvasDefaultIndex);
            PatternConverter.PopulateInto(project.Patterns, manifest.Patterns);
            ViewStateConverter.ApplyTo(project.ViewState, manifest.ViewState);
            ClampCurrentFrameIndex(project, warnings);
            ApplyActiveLayerId(project, manifest.ActiveLayerId, warnings);
            return ProjectLoadResult.Success(project, warnings);
        }
        catch (Exception e) when (e is ProjectDataCorruptedException or FormatException or ArgumentException)
        {
            // Bad ids, colours, enum names or out-of-range values in the manifest land here too.
            return ProjectLoadResult.Failed(ProjectLoadFailureReason.ProjectDataCorrupted, $"プロジェクトデータが破損しているため読み込めません（{e.Message}）。");
        }
    }

    // viewState.currentFrameIndex がフレーム数の範囲外なら0へ補正し、警告を出す（DOC-03 3.8）。
    private static void ClampCurrentFrameIndex(Project project, List<string> warnings)
    {
        int currentFrameIndex = project.ViewState.CurrentFrameIndex;
        // The valid range is 0 to FrameCount − 1. With 4 frames, index 4 and index -1 both become
        // 0 with a warning, and with 0 frames every index does.
        if (currentFrameIndex >= 0 && currentFrameIndex < project.Animation.FrameCount)
        {
            return;
        }
        warnings.Add(
            $"viewState.currentFrameIndex（{currentFrameIndex}）がフレーム数（{project.Animation.FrameCount}）の範囲外のため、"
            + "0へ補正しました（DOC-03 3.8）。");
        project.ViewState.CurrentFrameIndex = 0;
    }

    // activeLayerId を復元する。該当レイヤーが無ければ最上位のドットレイヤーへ、
    // それも無ければ未選択へフォールバックする（DOC-03 3.9）。
    private static void ApplyActiveLayerId(Project project, string activeLayerIdText, List<string> warnings)
    {
        // A null or empty id means no layer was selected, which is restored as Guid.Empty without
        // a warning.
        if (string.IsNullOrEmpty(activeLayerIdText))
        {
            project.ActiveLayerId = Guid.Empty;
            return;
        }

        // Text that does not parse as a Guid takes the same fallback path as a well-formed id
        // whose layer is not in the tree.
        if (Guid.TryParse(activeLayerIdText, out Guid parsed) && project.RootFolder.FindById(parsed) is not null)
        {
            project.ActiveLayerId = parsed;
            return;
        }

        // The fallback is the topmost dot layer, or Guid.Empty when the tree has none, and the
        // warning text differs for the two outcomes.
        DotLayer? topmostDotLayer = FindTopmostDotLayer(project.RootFolder);
        project.ActiveLayerId = topmostDotLayer?.Id ?? Guid.Empty;
        warnings.Add(
            $"activeLayerId '{activeLayerIdText}' に該当するレイヤーが見つからないため、"
            + (topmostDotLayer is not null ? "最上位のドットレイヤーへ切り替えました（DOC-03 3.9）。" : "未選択のまま読み込みました（DOC-03 3.9）。"));
    }

    // ApplyActiveLayerId 専用。最上位（列挙順で最後）のドットレイヤーを再帰で探す。
    private static DotLayer? FindTopmostDotLayer(LayerFolder folder)
    {
        // 最上位のドットレイヤーから探すため、末尾（最上位）側から再帰的に走査する。
        for (int i = folder.Children.Count - 1; i >= 0; i--)
        {
            // Children are scanned from last to first because the last is topmost, and a folder is
            // searched in the same order before its earlier siblings, so for [DotA, Folder[DotB]]
            // the result is DotB.
            LayerNode child = folder.Children[i];
            switch (child)
            {
                case DotLayer dotLayer:
                    return dotLayer;
                case LayerFolder subFolder:
                {
                    DotLayer? found = FindTopmostDotLayer(subFolder);
                    if (found is not null)
                    {
                        return found;
                    }
                    // An empty folder, or one holding no dot layers, lets the scan go on with
                    // earlier siblings; node types other than dot layers and folders are passed
                    // over.
                    break;
                }
            }
        }
        return null;
    }
}

// プロジェクトデータが復元できないほど破損していることを示す専用例外。
internal sealed class ProjectDataCorruptedException : Exception
{
    public ProjectDataCorruptedException(string message)
        : base(message)
    {
    }
}
