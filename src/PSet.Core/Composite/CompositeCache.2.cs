using System;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Composite;

/// <summary>IndexCompositor result cache: holds the last whole-canvas composite and allows partial
/// recomposition of a dirty rect in place. Recomposition is triggered by the caller through
/// RecompositeAll/RecompositeRegion.</summary>
public sealed class CompositeCache
{
    private PixelBuffer? _current;

    /// <summary>
    /// Throws until RecompositeAll has run once.
    /// </summary>
    public PixelBuffer Current => _current ?? throw new InvalidOperationException("CompositeCache has no cached result yet. Call RecompositeAll first.");

    public PixelBuffer RecompositeAll(LayerFolder folder, SizeI canvasSize, RenderMode mode, int frameIndex, byte passThroughIndex = 255)
    {
        // Replaces the cached buffer with a new one; buffers returned earlier are no longer
        // updated.
        _current = IndexCompositor.Composite(folder, canvasSize, mode, frameIndex, passThroughIndex);
        return _current;
    }

    /// <summary>Partial recomposition: dirtyRect (absolute canvas coordinates) only, cached buffer
    /// updated in place.</summary>
    public PixelBuffer RecompositeRegion(LayerFolder folder, RectI dirtyRect, RenderMode mode, int frameIndex, byte passThroughIndex = 255)
    {
        // Reuses the buffer sized by the last RecompositeAll, so a canvas-size change needs
        // RecompositeAll.
        PixelBuffer buffer = Current;
        // Writes into the cached buffer, so the buffer returned by the last RecompositeAll sees
        // the update.
        IndexCompositor.CompositeInto(folder, mode, frameIndex, buffer, dirtyRect, passThroughIndex);
        return buffer;
    }
}
