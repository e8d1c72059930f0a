/*
 * Builds an edit-mode index composite of the current frame for tools, with reference layers
 * filtered out first.
 */
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Tools;

namespace PSet.Core.Editing;

public static class CompositeSampler
{
    public static PixelBuffer BuildEditComposite(ToolContext ctx)
    {
        // Only the root's direct children are tested here, so a node inside a folder is passed on
        // unfiltered.
        var layers = ctx.Project.RootFolder.Children.Where(n => n is not ReferenceLayer).ToList();
        var canvas = ctx.Project.Canvas;
        return IndexCompositor.Composite(
            layers,
            new SizeI(canvas.Width, canvas.Height),
            RenderMode.Edit,
            ctx.Project.ViewState.CurrentFrameIndex,
            ctx.Project.Palette.CanvasDefaultIndex);
    }
}
