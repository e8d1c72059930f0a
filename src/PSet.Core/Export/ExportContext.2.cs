using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Profiles;

namespace PSet.Core.Export;

/// <summary>
/// Immutable snapshot of everything an exporter needs, captured on the UI thread
/// before the export proceeds (FR-EXP-06 / §13.5).
/// </summary>
public sealed record ExportContext
{
    /// <summary>Canvas-sized index buffer, reference layers excluded.</summary>
    public required byte[] IndexBuffer { get; init; }

    /// <summary>
    /// IndexBuffer is row-major with a stride of Width; exporters address it as (y * Width + x).
    /// </summary>
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>The region to export. Defaults to the full canvas (FR-EXP-07 / FR-EXP-11).</summary>
    public required RectI Range { get; init; }

    public required DotAspect DotAspect { get; init; }
    public required Palette Palette { get; init; }

    /// <summary>The resolved output profile, or <see langword="null"/> for profile-less export.</summary>
    public HardwareProfile? Profile { get; init; }

    /// <summary>The project file name (e.g. "foo.pset39"), used for playback metadata (FR-EXP-13).</summary>
    public required string ProjectFileName { get; init; }
}

/// <summary>
/// Builds an <see cref="ExportContext"/> from a project. This is the boundary between the
/// editing session (main thread) and exporter execution (background thread).
/// </summary>
public static class ExportContextFactory
{
    /// <summary>Returns the canvas-sized region covering the entire canvas (FR-EXP-11).</summary>
    public static RectI FullCanvasRange(Project project)
        => new(0, 0, project.Canvas.Width, project.Canvas.Height);

    /// <summary>
    /// The range is not clamped here, and exporters index IndexBuffer with it, so it must lie
    /// within the canvas.
    /// </summary>
    public static ExportContext Create(Project project, IProfileRepository profileRepository, RectI range)
    {
        var canvasSize = new SizeI(project.Canvas.Width, project.Canvas.Height);

        // Composites in Export mode for the frame the view currently shows, not for a frame chosen
        // by the caller.
        var composited = IndexCompositor.Composite(
            project.RootFolder,
            canvasSize,
            RenderMode.Export,
            project.ViewState.CurrentFrameIndex,
            project.Palette.CanvasDefaultIndex);

        // Profile stays null when the project has no output profile id.
        HardwareProfile? profile = project.OutputProfileId is { } id ? profileRepository.FindById(id) : null;

        return new ExportContext
        {
            IndexBuffer = composited.Data,
            Width = project.Canvas.Width,
            Height = project.Canvas.Height,
            Range = range,
            DotAspect = project.DotAspect,
            Palette = project.Palette,
            Profile = profile,
            ProjectFileName = string.Empty,
        };
    }
}
