/*
 * Turns a Project into a save manifest by handing each section to its own converter, and gathers
 * the layer and reference-image binaries in two lists that the layer-tree conversion fills while
 * it walks the folder tree. The manifest and both lists come back together as a
 * ProjectExportResult. On the read side, two private helpers repair loaded values instead of
 * failing: an out-of-range current frame index, and an active layer id that does not resolve. Each
 * repair appends a message to the caller's warning list. The internal exception class lets
 * corrupted data be told apart from other errors.
 */
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// プロジェクト全体の DTO 化とその復元を行う static クラス
/// （FUNC-10-1 5.7 <c>ProjectManifestDto</c>・DOC-03 3.2〜3.8）。
/// 画像化を含む変換はすべて static メソッドで行う（CODE-04 3.5）。
/// </summary>
public static class ProjectConverter
{
    /// <summary>現行のプロジェクト書式バージョン。</summary>
    public const int CurrentFormatVersion = 1;

    // ------------------------ Project → Manifest（書き出し側） ------------------------

    /// <summary>
    /// 保存対象の <see cref="Project"/> から書き出し用 Manifest と各レイヤー・リファレンス画像の
    /// バイナリを組み立てる（DOC-03 3.2・3.3・3.5）。
    /// </summary>
    public static ProjectExportResult ToManifest(
        Project project,
        ApplicationInfoDto application,
        DateTimeOffset savedAt,
        PSet.Core.Imaging.IImageEncoder imageEncoder)
    {
        // In ToManifest these lists are passed only to LayerTreeConverter.ToDto, so they must
        // exist before the manifest initializer runs.
        var layerBinaries = new List<BinaryEntry>();
        var referenceBinaries = new List<BinaryEntry>();

        // FormatVersion is copied from the project rather than from CurrentFormatVersion. An empty
        // ActiveLayerId is written as an empty string, which ApplyActiveLayerId reads back as "no
        // selection" and adds no warning.
        var manifest = new ProjectManifestDto
        {
            FormatVersion = project.FormatVersion,
            Application = application,
            SavedAt = savedAt,
            Canvas = new CanvasDto
            {
                Width = project.Canvas.Width,
                Height = project.Canvas.Height,
            },
            DotAspect = project.DotAspect.ToString(),
            Animation = AnimationConverter.ToDto(project.Animation),
            CanvasDefaultIndex = project.Palette.CanvasDefaultIndex,
            Palette = PaletteConverter.ToDto(project.Palette),
            OutputProfileId = project.OutputProfileId,
            Layers = LayerTreeConverter.ToDto(
                project.RootFolder.Children, layerBinaries, referenceBinaries, imageEncoder),
            Patterns = PatternConverter.ToDto(project.Patterns),
            ViewState = ViewStateConverter.ToDto(project.ViewState),
            ActiveLayerId = project.ActiveLayerId == Guid.Empty
                ? string.Empty
                : project.ActiveLayerId.ToString(),
        };

        // The filled lists are exposed through the record's read-only interfaces.
        return new ProjectExportResult(manifest, layerBinaries, referenceBinaries);
    }

    // ------------------------ Manifest → Project（読み込み側） ------------------------

    /// <summary>
    /// <c>viewState.currentFrameIndex</c> がフレーム数の範囲外であれば 0 へ補正し、警告を追加する（DOC-03 3.8）。
    /// </summary>
    private static void ClampCurrentFrameIndex(Project project, List<string> warnings)
    {
        // The valid range is 0 to FrameCount - 1. For example, with FrameCount 4, an index of 4 or
        // -1 is reset to 0. With FrameCount 0, every index counts as out of range and becomes 0.
        int index = project.ViewState.CurrentFrameIndex;
        if (index >= 0 && index < project.Animation.FrameCount)
        {
            return;
        }

        warnings.Add(
            $"viewState.currentFrameIndex（{index}）がフレーム数（{project.Animation.FrameCount}）の範囲外のため、" +
            $"0へ補正しました（DOC-03 3.8）。");
        project.ViewState.CurrentFrameIndex = 0;
    }

    /// <summary>
    /// <c>manifest.activeLayerId</c> をアクティブレイヤーとして反映する。該当レイヤーが見つからない場合は
    /// 最上位のドットレイヤーへ切り替え（無ければ未選択）、警告を追加する（DOC-03 3.9）。
    /// </summary>
    private static void ApplyActiveLayerId(
        Project project, string? activeLayerIdText, List<string> warnings)
    {
        // A null or empty id means nothing was selected, so no warning is added.
        if (string.IsNullOrEmpty(activeLayerIdText))
        {
            project.ActiveLayerId = Guid.Empty;
            return;
        }

        // Text that is not a GUID and a GUID with no matching layer both fall through to the same
        // fallback.
        if (Guid.TryParse(activeLayerIdText, out Guid id) && project.RootFolder.FindById(id) != null)
        {
            project.ActiveLayerId = id;
            return;
        }

        DotLayer? fallback = FindTopmostDotLayer(project.RootFolder);
        project.ActiveLayerId = fallback?.Id ?? Guid.Empty;

        // A warning is added in both fallback outcomes, whether or not a dot layer was found.
        warnings.Add(
            $"activeLayerId '{activeLayerIdText}' に該当するレイヤーが見つからないため、" +
            (fallback != null
                ? $"最上位のドットレイヤーへ切り替えました（DOC-03 3.9）。"
                : "未選択のまま読み込みました（DOC-03 3.9）。"));
    }

    /// <summary>
    /// Scans children from last to first, so the last child counts as topmost, and goes depth-first
    /// into folders. For example, with children [DotLayer A, Folder F containing DotLayer B], F is
    /// checked first and B is returned. A folder with no dot layer lets the scan move on to earlier
    /// siblings. Other child types are skipped.
    /// </summary>
    private static DotLayer? FindTopmostDotLayer(LayerFolder folder)
    {
        for (int i = folder.Children.Count - 1; i >= 0; i--)
        {
            switch (folder.Children[i])
            {
                case DotLayer dot:
                    return dot;
                case LayerFolder childFolder:
                    if (FindTopmostDotLayer(childFolder) is DotLayer found)
                    {
                        return found;
                    }
                    break;
            }
        }

        return null;
    }
}

/// <summary>プロジェクトデータの整合性が崩れている場合にスローされる内部例外。</summary>
/// <remarks>
/// 整合性破壊を <see cref="ProjectLoadFailureReason.ProjectDataCorrupted"/> に分類するために内部で使う。
/// </remarks>
internal sealed class ProjectDataCorruptedException : Exception
{
    public ProjectDataCorruptedException(string message)
        : base(message)
    {
    }
}
