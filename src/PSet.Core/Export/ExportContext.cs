/*
 * Bundles what an exporter needs: the composited index plane and optional work plane of one frame,
 * canvas size, the range to export, dot aspect, palette and optional hardware profile.
 * ExportContextFactory builds it from a Project by compositing the root folder in preview mode.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Profiles;

namespace PSet.Core.Export;

/// <summary>
/// 書き出しに必要な一式。
/// </summary>
public sealed record ExportContext
{
    public required byte[] IndexBuffer { get; init; }
    /// <summary>第2プレーン。</summary>
    public byte[]? WorkBuffer { get; init; }
    public WorkPalette? WorkPalette { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required RectI Range { get; init; }
    public required DotAspect DotAspect { get; init; }
    public required Palette Palette { get; init; }
    public HardwareProfile? Profile { get; init; }
    public required string ProjectFileName { get; init; }
}

/// <summary>
/// ExportContextを作る責務はPSet.Core.Exportに寄せる。CelsからActive Frameの解決まで、複数箇所で二重に書くと整合性が崩れるので集約する。
/// </summary>
public static class ExportContextFactory
{
    /// <summary>
    /// Covers the whole canvas from the origin, for exports without a sub-range.
    /// </summary>
    public static RectI FullCanvasRange(Project project) => new(0, 0, project.Canvas.Width, project.Canvas.Height);

    /// <summary>
    /// A null frameIndex uses the view's current frame, and uncovered cells take the palette's
    /// canvas default index. Profile is null when the project has no output profile id, and
    /// otherwise it is whatever FindById returns. ProjectFileName is left empty.
    /// </summary>
    public static ExportContext Create(Project project, IProfileRepository profileRepository, RectI range, int? frameIndex = null)
    {
        var canvasSize = new SizeI(project.Canvas.Width, project.Canvas.Height);
        var composited = Composite.IndexCompositor.Composite(
            project.RootFolder,
            canvasSize,
            Composite.RenderMode.Export,
            frameIndex ?? project.ViewState.CurrentFrameIndex,
            project.Palette.CanvasDefaultIndex,
            project.Palette.BuildTransparentIndexTable());
        return new ExportContext
        {
            IndexBuffer = composited.Data,
            WorkBuffer = composited.Work,
            WorkPalette = project.WorkPalette,
            Width = project.Canvas.Width,
            Height = project.Canvas.Height,
            Range = range,
            DotAspect = project.DotAspect,
            Palette = project.Palette,
            Profile = project.OutputProfileId is { } id ? profileRepository.FindById(id) : null,
            ProjectFileName = string.Empty,
        };
    }
}
