/*
 * Builds the palette-index composite for the current frame in edit mode, using the canvas default
 * index and no transparent index table.
 */
using System.Linq;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Tools;

namespace PSet.Core.Editing;

public static class CompositeSampler
{
    /// <summary>
    /// Composites the root-level layer tree without its reference layers, so a paste's backdrop reflects what the
    /// user actually edits.
    /// </summary>
    public static PixelBuffer BuildEditComposite(ToolContext ctx)
    {
        var canvas = ctx.Project.Canvas;
        // Only direct children of the root folder are tested against ReferenceLayer. Folders are
        // passed through whole.
        var rootsWithoutReferences = ctx.Project.RootFolder.Children
            .Where(node => node is not ReferenceLayer)
            .ToList();
        return IndexCompositor.Composite(
            rootsWithoutReferences,
            new SizeI(canvas.Width, canvas.Height),
            RenderMode.Edit,
            ctx.Project.ViewState.CurrentFrameIndex,
            ctx.Project.Palette.CanvasDefaultIndex,
            null);
    }
}
