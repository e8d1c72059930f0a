/*
 * Flattens the project's whole layer tree for one frame into a new canvas-sized dot layer,
 * compositing in Export mode and copying the result into that frame's cel.
 */
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Editing;

public static class FlattenedLayerBuilder
{
    public static DotLayer Build(Project project, int frameIndex, string name)
    {
        var canvas = project.Canvas;
        var canvasDefaultIndex = project.Palette.CanvasDefaultIndex;
        var composite = IndexCompositor.Composite(
            project.RootFolder,
            new SizeI(canvas.Width, canvas.Height),
            RenderMode.Export,
            frameIndex: frameIndex,
            canvasDefaultIndex: canvasDefaultIndex);

        // The pass-through index is the same value the compositor used as background, so
        // background pixels match the layer's pass-through value.
        var layer = new DotLayer(canvas.Width, canvas.Height, passThroughIndex: canvasDefaultIndex)
        {
            Name = name,
        };
        var cel = layer.Cels.GetOrCreate(frameIndex);
        // The copy uses the composite's full length, so the cel must have the same canvas
        // dimensions.
        Array.Copy(composite.Data, cel.Data, composite.Data.Length);
        return layer;
    }
}
