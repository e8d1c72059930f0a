/*
 * Supports changing the canvas size around an anchor. ComputeOffset turns the anchor into the
 * position of the old image inside the new canvas, and Resize copies one cel to that position.
 * WouldLoseData applies the same offsets to every DotLayer cel to find content that would be cut
 * off. The Enumerate methods walk the layer tree depth first.
 */
using System.Collections.Generic;
using PSet.Core.Model;

namespace PSet.Core.Editing;

public static class CanvasResizer
{
    public static (int OffsetX, int OffsetY) ComputeOffset(
        int oldWidth,
        int oldHeight,
        int newWidth,
        int newHeight,
        CanvasAnchor anchor)
    {
        // Left anchors keep x at 0, centre anchors take half the size change, and the default arm
        // gives right anchors the full change. For example, width 10 to 15 centred gives 2,
        // because 5 / 2 truncates, and shrinking 15 to 10 gives -2.
        int offsetX = anchor switch
        {
            CanvasAnchor.TopLeft or CanvasAnchor.MiddleLeft or CanvasAnchor.BottomLeft => 0,
            CanvasAnchor.TopCenter or CanvasAnchor.MiddleCenter or CanvasAnchor.BottomCenter => (newWidth - oldWidth) / 2,
            _ => newWidth - oldWidth,
        };
        int offsetY = anchor switch
        {
            CanvasAnchor.TopLeft or CanvasAnchor.TopCenter or CanvasAnchor.TopRight => 0,
            CanvasAnchor.MiddleLeft or CanvasAnchor.MiddleCenter or CanvasAnchor.MiddleRight => (newHeight - oldHeight) / 2,
            _ => newHeight - oldHeight,
        };

        return (offsetX, offsetY);
    }

    /// <summary>
    /// Copies the source image into a new buffer at the given offset, clipping anything that falls outside the new
    /// bounds (FR-CNV-02). Callers must confirm potential clipping with the user first if lossless behavior is
    /// required — this method itself clips silently by design.
    /// </summary>
    public static PixelBuffer Resize(
        PixelBuffer source,
        int newWidth,
        int newHeight,
        int offsetX,
        int offsetY,
        byte passThroughIndex = PixelBuffer.TransparentIndex)
    {
        var result = new PixelBuffer(newWidth, newHeight, passThroughIndex);
        var sourceWork = source.Work;

        // These limits clip the source to the cells that land inside the new buffer. For example,
        // offsetX -3 with source width 10 and new width 5 gives startX 3 and endX 8, copying
        // source columns 3 to 7 into 0 to 4.
        int startX = System.Math.Max(0, -offsetX);
        int startY = System.Math.Max(0, -offsetY);
        int endX = System.Math.Min(source.Width, newWidth - offsetX);
        int endY = System.Math.Min(source.Height, newHeight - offsetY);

        for (int y = startY; y < endY; y++)
        {
            int dstY = y + offsetY;
            for (int x = startX; x < endX; x++)
            {
                int dstX = x + offsetX;
                result[dstX, dstY] = source[x, y];

                if (sourceWork is not null)
                {
                    byte work = sourceWork[y * source.Width + x];
                    // Only nonzero work values go through SetWork, because zero means no work
                    // pixel.
                    if (work != 0)
                    {
                        result.SetWork(dstX, dstY, work);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Walks depth first in child order and yields DotLayers found inside nested folders where
    /// those folders sit. Nodes that are neither DotLayer nor LayerFolder are skipped.
    /// </summary>
    public static IEnumerable<DotLayer> EnumerateDotLayers(LayerFolder folder)
    {
        foreach (var child in folder.Children)
        {
            switch (child)
            {
                case DotLayer dot:
                    yield return dot;
                    break;
                case LayerFolder nested:
                    foreach (var inner in EnumerateDotLayers(nested))
                    {
                        yield return inner;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Same walk as EnumerateDotLayers, yielding ReferenceLayer nodes instead.
    /// </summary>
    public static IEnumerable<ReferenceLayer> EnumerateReferenceLayers(LayerFolder folder)
    {
        foreach (var child in folder.Children)
        {
            switch (child)
            {
                case ReferenceLayer reference:
                    yield return reference;
                    break;
                case LayerFolder nested:
                    foreach (var inner in EnumerateReferenceLayers(nested))
                    {
                        yield return inner;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Yields every node, folders included, each folder before its children.
    /// </summary>
    public static IEnumerable<LayerNode> EnumerateAllNodes(LayerFolder folder)
    {
        foreach (var child in folder.Children)
        {
            yield return child;
            if (child is LayerFolder nested)
            {
                foreach (var inner in EnumerateAllNodes(nested))
                {
                    yield return inner;
                }
            }
        }
    }

    /// <summary>
    /// True when at least one DotLayer cel pixel already carries data that lands outside the new bounds — the
    /// confirmation condition for a lossy resize (VB: "この操作により表示エリア外のピクセルが削除され、元に戻せない
    /// 場合があるが、実行してもよろしいですか").
    /// </summary>
    public static bool WouldLoseData(
        LayerFolder rootFolder,
        int oldWidth,
        int oldHeight,
        int newWidth,
        int newHeight,
        CanvasAnchor anchor,
        byte passThroughIndex = PixelBuffer.TransparentIndex)
    {
        // Uses the same ComputeOffset as the resize, so the result matches a Resize called with
        // these offsets.
        var (offsetX, offsetY) = ComputeOffset(oldWidth, oldHeight, newWidth, newHeight, anchor);

        foreach (var layer in EnumerateDotLayers(rootFolder))
        {
            // Every stored frame of every DotLayer is checked, while reference layers are not. A
            // frame index that TryGet cannot find is skipped.
            foreach (int frameIndex in layer.Cels.FrameIndices)
            {
                if (!layer.Cels.TryGet(frameIndex, out var cel))
                {
                    continue;
                }

                if (HasDataOutsideBounds(cel, newWidth, newHeight, offsetX, offsetY, passThroughIndex))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool HasDataOutsideBounds(
        PixelBuffer source,
        int newWidth,
        int newHeight,
        int offsetX,
        int offsetY,
        byte passThroughIndex)
    {
        var sourceWork = source.Work;

        for (int y = 0; y < source.Height; y++)
        {
            int dstY = y + offsetY;
            for (int x = 0; x < source.Width; x++)
            {
                // Content means an index other than pass-through or a nonzero work value.
                // Pass-through pixels may fall outside the new bounds without counting as loss.
                bool hasNonPassThrough = source[x, y] != passThroughIndex
                    || sourceWork is not null && sourceWork[y * source.Width + x] != 0;
                if (!hasNonPassThrough)
                {
                    continue;
                }

                int dstX = x + offsetX;
                if (dstX < 0 || dstX >= newWidth || dstY < 0 || dstY >= newHeight)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
