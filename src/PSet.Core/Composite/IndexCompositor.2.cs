using System;
using System.Collections.Generic;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Composite;

/// <summary>
/// Composites the visible, frame-applied layers of a <see cref="LayerFolder"/> into a single
/// 8bit-indexed <see cref="PixelBuffer"/>. Layers are overlaid in list order; the members of a
/// clipping chain draw only where the chain base has a pixel of its own.
/// </summary>
public static class IndexCompositor
{
    /// <summary>Full-canvas composite with an explicit background fill index.</summary>
    public static PixelBuffer Composite(LayerFolder folder, SizeI canvasSize, RenderMode mode, int frameIndex, byte passThroughIndex = 255)
        => Composite(folder.Children, canvasSize, mode, frameIndex, passThroughIndex);

    /// <summary>As above, but over an ordered child list (the nested-folder recursion path).</summary>
    public static PixelBuffer Composite(IReadOnlyList<LayerNode> children, SizeI canvasSize, RenderMode mode, int frameIndex, byte passThroughIndex = 255)
    {
        // The 255 fill is never visible: the region below is the whole canvas, so every pixel is
        // overwritten with a composited index or passThroughIndex.
        var result = new PixelBuffer(canvasSize.Width, canvasSize.Height, 255);
        CompositeInto(children, mode, frameIndex, result, new RectI(0, 0, canvasSize.Width, canvasSize.Height), passThroughIndex);
        return result;
    }

    /// <summary>
    /// Region-limited composite of a folder's children into <paramref name="destination"/>.
    /// The region is clipped to the destination; only pixels inside it are written.
    /// </summary>
    public static void CompositeInto(LayerFolder folder, RenderMode mode, int frameIndex, PixelBuffer destination, RectI region, byte passThroughIndex = 255)
        => CompositeInto(folder.Children, mode, frameIndex, destination, region, passThroughIndex);

    /// <inheritdoc cref="CompositeInto(LayerFolder, RenderMode, int, PixelBuffer, RectI, byte)"/>
    /// <remarks>The ordered-list path shared with nested-folder rendering (<see cref="RenderNode"/>).</remarks>
    public static void CompositeInto(IReadOnlyList<LayerNode> children, RenderMode mode, int frameIndex, PixelBuffer destination, RectI region, byte passThroughIndex = 255)
    {
        var bounds = new RectI(0, 0, destination.Width, destination.Height);
        // A region partly outside the destination is trimmed; one wholly outside writes nothing
        // and returns early.
        RectI clipped = region.Intersect(bounds);
        if (clipped.IsEmpty)
        {
            return;
        }

        // Compositing runs in region-local coordinates, where pixel (x, y) of the region sits at y
        // * clipped.Width + x. The result is then copied back row by row.
        var regionResult = new byte[clipped.Width * clipped.Height];
        CompositeChildren(children, mode, frameIndex, destination.Width, destination.Height, clipped, regionResult, passThroughIndex);
        for (int row = 0; row < clipped.Height; row++)
        {
            // Example: destination width 100, clipped Left 10, Top 5, row 0 gives offset 5 * 100 +
            // 10 = 510.
            int destOffset = ((clipped.Top + row) * destination.Width) + clipped.Left;
            int srcOffset = row * clipped.Width;
            Array.Copy(regionResult, srcOffset, destination.Data, destOffset, clipped.Width);
        }
    }

    /// <summary>
    /// Precondition: region lies inside the canvas and every cel is canvasWidth × canvasHeight. On
    /// return, every element of regionResult has been written.
    /// </summary>
    private static void CompositeChildren(IReadOnlyList<LayerNode> children, RenderMode mode, int frameIndex,
        int canvasWidth, int canvasHeight, RectI region, byte[] regionResult, byte passThroughIndex)
    {
        // Start from passThroughIndex so pixels no layer covers stay transparent.
        Array.Fill(regionResult, passThroughIndex);

        int count = children.Count;
        int i = 0;
        while (i < count)
        {
            LayerNode node = children[i];

            // Clipped dot layers directly above a dot layer form its clipping chain;
            // chainBase ends up as the index just past that chain.
            int chainBase = i + 1;
            // Only a dot layer gathers a chain. A clipped dot layer directly above a folder is not
            // absorbed; the next pass takes it as a base and it draws unclipped.
            if (node is DotLayer)
            {
                while (chainBase < count && children[chainBase] is DotLayer dotAbove && dotAbove.IsClipped)
                {
                    chainBase++;
                }
            }

            // A hidden or unapplied base skips its whole chain, so its clipped members never draw
            // on their own.
            if (!IsRenderable(node, mode, frameIndex))
            {
                i = chainBase;
                continue;
            }

            // No clearing is needed: RenderNode writes every element of the buffer it is given.
            var current = new byte[regionResult.Length];
            RenderNode(node, mode, frameIndex, canvasWidth, canvasHeight, region, current, passThroughIndex);
            if (chainBase > i + 1)
            {
                // Clipped members only draw where the chain base has a pixel of its own.
                var ownPixelMask = new bool[current.Length];
                // The mask is taken before any member draws. A pixel cleared by one
                // clip-transparent member can still be painted by a later member.
                for (int p = 0; p < current.Length; p++)
                {
                    ownPixelMask[p] = current[p] != passThroughIndex;
                }

                // This buffer is reused for each member; RenderNode fully overwrites it every
                // time.
                var member = new byte[regionResult.Length];
                for (int j = i + 1; j < chainBase; j++)
                {
                    // A hidden or unapplied member is skipped without breaking the chain for the
                    // members above it.
                    if (!IsRenderable(children[j], mode, frameIndex))
                    {
                        continue;
                    }

                    // A clip-transparent member clears the chain base where it has no pixel itself.
                    bool memberClaimsTransparent = ((DotLayer)children[j]).IsClipTransparent;
                    // The DotLayer cast above cannot fail, because the chain loop only admits
                    // DotLayer nodes.
                    RenderNode(children[j], mode, frameIndex, canvasWidth, canvasHeight, region, member, passThroughIndex);
                    for (int p = 0; p < current.Length; p++)
                    {
                        if (!ownPixelMask[p])
                        {
                            continue;
                        }

                        // Members are applied in list order, so a later member overrides an
                        // earlier one on the same pixel.
                        if (member[p] != passThroughIndex)
                        {
                            current[p] = member[p];
                        }
                        else if (memberClaimsTransparent)
                        {
                            current[p] = passThroughIndex;
                        }
                    }
                }
            }

            for (int p = 0; p < regionResult.Length; p++)
            {
                // Non-pass-through pixels overwrite: the topmost non-transparent index wins.
                if (current[p] != passThroughIndex)
                {
                    regionResult[p] = current[p];
                }
            }

            // Advancing past the chain means members are consumed with their base and never
            // visited as nodes of their own.
            i = chainBase;
        }
    }

    private static void RenderNode(LayerNode node, RenderMode mode, int frameIndex,
        int canvasWidth, int canvasHeight, RectI region, byte[] target, byte passThroughIndex)
    {
        switch (node)
        {
            case LayerFolder folder:
                // Nested folders composite recursively into the scratch region.
                CompositeChildren(folder.Children, mode, frameIndex, canvasWidth, canvasHeight, region, target, passThroughIndex);
                break;
            case DotLayer dot:
                // The cel is read with canvasWidth as its stride, so it must be canvas-sized.
                // Example: width 64, region Left 8, Top 2, row 0 starts at 2 * 64 + 8 = 136.
                if (dot.Cels.TryGet(frameIndex, out PixelBuffer? cel))
                {
                    for (int row = 0; row < region.Height; row++)
                    {
                        int srcOffset = ((region.Top + row) * canvasWidth) + region.Left;
                        int dstOffset = row * region.Width;
                        Array.Copy(cel.Data, srcOffset, target, dstOffset, region.Width);
                    }
                }
                else
                {
                    // A missing cel contributes nothing.
                    Array.Fill(target, passThroughIndex);
                }

                break;
            // In Export mode IsRenderable filters reference layers out first. In any other mode, a
            // visible, applied reference layer reaches this throw, including one nested in a
            // folder.
            case ReferenceLayer:
                throw new InvalidOperationException("IndexCompositor cannot render a visible ReferenceLayer. Use ColorCompositor when a visible reference layer is present (DOC-02 5.1).");
            default:
                throw new NotSupportedException($"Unknown layer node type: {node.GetType()}");
        }
    }

    private static bool IsRenderable(LayerNode node, RenderMode mode, int frameIndex)
    {
        if (!node.IsVisible || !node.IsAppliedAt(frameIndex))
        {
            return false;
        }

        // Hidden or unapplied nodes are skipped in every mode. Reference layers are dropped only
        // in Export mode.
        return !(mode == RenderMode.Export && node is ReferenceLayer);
    }
}
