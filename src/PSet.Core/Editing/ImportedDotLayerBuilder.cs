using PSet.Core.Model;

namespace PSet.Core.Editing;

/// <summary>
/// Builds a new <see cref="DotLayer"/> whose cel for the given frame holds imported indices placed
/// at a destination offset; the part outside the canvas is cut off and the rest of the cel keeps
/// the pass-through index.
/// </summary>
public static class ImportedDotLayerBuilder
{
    public static DotLayer Build(
        Project project, int frameIndex, ReadOnlySpan<byte> indices, int sourceWidth, int sourceHeight,
        int destX, int destY, string name, byte? passThroughIndex = null)
    {
        var canvas = project.Canvas;
        var layer = new DotLayer(canvas.Width, canvas.Height, passThroughIndex ?? project.Palette.CanvasDefaultIndex) { Name = name };
        byte[] data = layer.Cels.GetOrCreate(frameIndex).Data;
        for (int y = 0; y < sourceHeight; y++)
        {
            int cy = destY + y;
            if (cy < 0 || cy >= canvas.Height)
            {
                continue;
            }
            for (int x = 0; x < sourceWidth; x++)
            {
                int cx = destX + x;
                if (cx >= 0 && cx < canvas.Width)
                {
                    data[cy * canvas.Width + cx] = indices[y * sourceWidth + x];
                }
            }
        }
        return layer;
    }
}
