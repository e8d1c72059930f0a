/*
 * Builds a new DotLayer whose cel for frameIndex holds the export-mode composite of the whole
 * layer tree. The composite uses the palette's canvas default index and transparent index table,
 * and its indices are copied straight into the new cel.
 */
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Editing;

/// <summary>
/// Flattens the current frame's already-visible layer composite into one new <see cref="DotLayer"/> —
/// FR-CMP-05's "可視レイヤーを統合する機能".
/// </summary>
public static class FlattenedLayerBuilder
{
    public static DotLayer Build(Project project, int frameIndex, string name)
    {
        var canvas = project.Canvas;
        byte defaultIndex = project.Palette.CanvasDefaultIndex;
        var composite = IndexCompositor.Composite(
            project.RootFolder,
            new SizeI(canvas.Width, canvas.Height),
            RenderMode.Export,
            frameIndex,
            defaultIndex,
            project.Palette.BuildTransparentIndexTable());

        var layer = new DotLayer(canvas.Width, canvas.Height, defaultIndex) { Name = name };
        var layerCel = layer.Cels.GetOrCreate(frameIndex);
        // Copies composite.Data.Length bytes, which relies on the composite and the new cel both
        // being canvas-sized.
        System.Array.Copy(composite.Data, layerCel.Data, composite.Data.Length);

        // Where the composite carries a work pixel, the flattened layer gets the canvas default index instead.
        byte[]? workView = composite.Work;
        if (workView is not null)
        {
            byte[] data = layerCel.Data;
            for (int i = 0; i < workView.Length; i++)
            {
                if (workView[i] != 0)
                {
                    data[i] = defaultIndex;
                }
            }
        }

        return layer;
    }
}
