/*
 * Holds the most recent index-composited frame so edits can refresh only a dirty rectangle.
 * RecompositeAll must run first; it replaces the cached buffer with a new full composite.
 * RecompositeRegion then redraws into that same buffer in place and returns it.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Composite;

public sealed class CompositeCache
{
    private PixelBuffer? _current;

    public PixelBuffer Current =>
        _current ?? throw new InvalidOperationException("CompositeCache has no cached result yet. Call RecompositeAll first.");

    public PixelBuffer RecompositeAll(
        LayerFolder folder,
        SizeI canvasSize,
        RenderMode mode,
        int frameIndex,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        bool[]? exportTransparentIndices = null)
    {
        _current = IndexCompositor.Composite(folder, canvasSize, mode, frameIndex, passThroughIndex,
            exportTransparentIndices);
        return _current;
    }

    public PixelBuffer RecompositeRegion(
        LayerFolder folder,
        RectI dirtyRect,
        RenderMode mode,
        int frameIndex,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        bool[]? exportTransparentIndices = null)
    {
        // Throws until RecompositeAll has run. The buffer keeps the canvas size from that call.
        var output = Current;
        IndexCompositor.CompositeInto(folder, mode, frameIndex, output, dirtyRect, passThroughIndex, exportTransparentIndices);
        return output;
    }
}
