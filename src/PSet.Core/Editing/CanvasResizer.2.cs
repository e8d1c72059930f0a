using PSet.Core.Model;

namespace PSet.Core.Editing;

/// <summary>
/// Pure resize math: computes the new canvas offset for an anchor and copies pixel data respecting
/// the new bounds (FR-EDIT-15..15e). No UI dependencies, so it is fully unit-testable.
/// </summary>
public static class CanvasResizer
{
    /// <summary>Computes the (offsetX, offsetY) placement of the old canvas inside the new one.</summary>
    public static (int OffsetX, int OffsetY) ComputeOffset(
        int oldWidth, int oldHeight, int newWidth, int newHeight, CanvasAnchor anchor)
    {
        // The default arm covers the right column and any unlisted anchor. Centre offsets use
        // integer division, which truncates toward zero: growing 10 to 15 gives 2, shrinking 15 to
        // 10 gives -2.
        var offsetX = anchor switch
        {
            CanvasAnchor.TopLeft or CanvasAnchor.MiddleLeft or CanvasAnchor.BottomLeft => 0,
            CanvasAnchor.TopCenter or CanvasAnchor.MiddleCenter or CanvasAnchor.BottomCenter =>
                (newWidth - oldWidth) / 2,
            _ => newWidth - oldWidth,
        };
        // Same rule vertically. The offset is negative when shrinking, which pushes the old canvas
        // up or left past the new edge.
        var offsetY = anchor switch
        {
            CanvasAnchor.TopLeft or CanvasAnchor.TopCenter or CanvasAnchor.TopRight => 0,
            CanvasAnchor.MiddleLeft or CanvasAnchor.MiddleCenter or CanvasAnchor.MiddleRight =>
                (newHeight - oldHeight) / 2,
            _ => newHeight - oldHeight,
        };
        return (offsetX, offsetY);
    }

    /// <summary>
    /// Copies <paramref name="source"/> into a new buffer of <paramref name="newWidth"/>x<paramref name="newHeight"/>
    /// at (<paramref name="offsetX"/>, <paramref name="offsetY"/>). Pixels falling outside the new bounds
    /// are discarded (FR-EDIT-15e). Newly exposed areas are filled with the pass-through index.
    /// </summary>
    public static PixelBuffer Resize(PixelBuffer source, int newWidth, int newHeight, int offsetX, int offsetY,
        byte passThroughIndex = 255)
    {
        // The result starts filled with the pass-through index, so newly exposed areas need no
        // separate pass.
        var result = new PixelBuffer(newWidth, newHeight, passThroughIndex);
        // Source range that maps into the new bounds.
        var srcX0 = Math.Max(0, -offsetX);
        // Clips the copy to source columns that land inside the new bounds. With source width 10,
        // new width 6 and offsetX -2, x runs 2..7 into 0..5. An empty range skips the loops.
        var srcY0 = Math.Max(0, -offsetY);
        var srcX1 = Math.Min(source.Width, newWidth - offsetX);
        var srcY1 = Math.Min(source.Height, newHeight - offsetY);

        for (var y = srcY0; y < srcY1; y++)
        {
            var destY = y + offsetY;
            for (var x = srcX0; x < srcX1; x++)
            {
                result[x + offsetX, destY] = source[x, y];
            }
        }
        return result;
    }

    /// <summary>Enumerates every leaf dot layer in a folder tree (FR-EDIT-15f).</summary>
    public static IEnumerable<DotLayer> EnumerateDotLayers(LayerFolder folder)
    {
        // Depth-first, in child order and lazily; folders themselves are not yielded, and other
        // node types are skipped.
        foreach (var child in folder.Children)
        {
            switch (child)
            {
                case DotLayer dot:
                    yield return dot;
                    break;
                case LayerFolder sub:
                    foreach (var d in EnumerateDotLayers(sub))
                        yield return d;
                    break;
            }
        }
    }

    /// <summary>Enumerates every reference layer in a folder tree (FR-EDIT-15f).</summary>
    public static IEnumerable<ReferenceLayer> EnumerateReferenceLayers(LayerFolder folder)
    {
        foreach (var child in folder.Children)
        {
            switch (child)
            {
                case ReferenceLayer reference:
                    yield return reference;
                    break;
                case LayerFolder sub:
                    foreach (var r in EnumerateReferenceLayers(sub))
                        yield return r;
                    break;
            }
        }
    }

    /// <summary>Enumerates every layer node in a folder tree, including folders themselves (FR-EDIT-15g).</summary>
    public static IEnumerable<LayerNode> EnumerateAllNodes(LayerFolder folder)
    {
        foreach (var child in folder.Children)
        {
            // Each folder is yielded before its descendants.
            yield return child;
            if (child is LayerFolder sub)
                foreach (var n in EnumerateAllNodes(sub))
                    yield return n;
        }
    }

    /// <summary>
    /// FR-EDIT-15a data-loss confirmation: returns true when any non-passthrough pixel would lie
    /// outside the new bounds in any dot layer's cel of any frame, given the placement offsets.
    /// </summary>
    public static bool WouldLoseData(LayerFolder rootFolder, int oldWidth, int oldHeight, int newWidth, int newHeight,
        CanvasAnchor anchor, byte passThroughIndex = 255)
    {
        // Uses the same anchor math as ComputeOffset, so the warning matches what Resize drops
        // when it is given these offsets.
        var (offsetX, offsetY) = ComputeOffset(oldWidth, oldHeight, newWidth, newHeight, anchor);
        foreach (var layer in EnumerateDotLayers(rootFolder))
        {
            foreach (var frame in layer.Cels.FrameIndices)
            {
                // Frame indices without a stored cel are skipped.
                if (!layer.Cels.TryGet(frame, out var buffer))
                    continue;
                // Returns at the first lost pixel found, without scanning the rest of the layers.
                if (HasDataOutsideBounds(buffer, newWidth, newHeight, offsetX, offsetY, passThroughIndex))
                    return true;
            }
        }
        return false;
    }

    /// <summary>True if any source pixel, once offset, falls outside the new bounds yet is non-passthrough.</summary>
    private static bool HasDataOutsideBounds(PixelBuffer source, int newWidth, int newHeight,
        int offsetX, int offsetY, byte passThroughIndex)
    {
        for (var y = 0; y < source.Height; y++)
        {
            var destY = y + offsetY;
            for (var x = 0; x < source.Width; x++)
            {
                // Pass-through pixels never count as loss, even off-canvas. One pass-through index
                // applies to every layer.
                if (source[x, y] == passThroughIndex)
                    continue;
                var destX = x + offsetX;
                // For example, with offsetX -2, a drawn pixel at source x 1 lands at -1 and is
                // reported.
                if (destX < 0 || destX >= newWidth || destY < 0 || destY >= newHeight)
                    return true;
            }
        }
        return false;
    }
}
