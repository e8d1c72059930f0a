using System;
using System.Collections.Generic;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Composite;

/// <summary>Pixel layer composite (Color mode). Produces a straight-alpha BGRA32 buffer from the
/// specified-frame layer tree via the palette.
///
/// Clipping bands: each DotLayer [i] is followed by its consecutive clipping (IsClipped) DotLayers;
/// those are composited onto layer [i] only where layer [i] is opaque, before the result is blended
/// into the accumulator below.</summary>
public static class ColorCompositor
{
    /// <summary>Composites an entire LayerFolder (children) output, applying folder.Opacity as an
    /// aggregate on top.</summary>
    public static BgraBuffer Composite(LayerFolder folder, Palette palette, SizeI canvasSize, int frameIndex, byte passThroughIndex = 255)
    {
        var destination = new BgraBuffer(canvasSize.Width, canvasSize.Height);
        CompositeInto(folder, palette, frameIndex, destination, new RectI(0, 0, canvasSize.Width, canvasSize.Height), passThroughIndex);
        return destination;
    }

    public static BgraBuffer Composite(IReadOnlyList<LayerNode> children, Palette palette, SizeI canvasSize, int frameIndex, byte passThroughIndex = 255)
    {
        var destination = new BgraBuffer(canvasSize.Width, canvasSize.Height);
        CompositeInto(children, palette, frameIndex, destination, new RectI(0, 0, canvasSize.Width, canvasSize.Height), passThroughIndex);
        return destination;
    }

    /// <summary>LayerFolder overload: composites the folder's children AND applies folder.Opacity
    /// as an aggregate (post-composite).</summary>
    public static void CompositeInto(LayerFolder folder, Palette palette, int frameIndex, BgraBuffer destination, RectI region, byte passThroughIndex = 255)
        => CompositeIntoCore(folder.Children, folder.Opacity, palette, frameIndex, destination, region, passThroughIndex);

    /// <summary>Children-list overload (no folder opacity).</summary>
    public static void CompositeInto(IReadOnlyList<LayerNode> children, Palette palette, int frameIndex, BgraBuffer destination, RectI region, byte passThroughIndex = 255)
        => CompositeIntoCore(children, 1.0, palette, frameIndex, destination, region, passThroughIndex);

    // AggregateOpacity: when >= 1.0 the post-composite opacity step is skipped; the folder overload
    // above passes folder.Opacity. Only the region clamped to the destination is written.
    private static void CompositeIntoCore(IReadOnlyList<LayerNode> children, double aggregateOpacity, Palette palette, int frameIndex, BgraBuffer destination, RectI region, byte passThroughIndex)
    {
        var destRect = new RectI(0, 0, destination.Width, destination.Height);
        RectI clampedRegion = region.Intersect(destRect);
        // Nothing to draw: the destination is left untouched.
        if( clampedRegion.IsEmpty ) return;

        var regionResult = new byte[clampedRegion.Width * clampedRegion.Height * 4];
        CompositeChildren(children, aggregateOpacity, palette, frameIndex, destination.Width, destination.Height, clampedRegion, regionResult, passThroughIndex);

        for( int y = 0; y < clampedRegion.Height; y++ )
        {
            int srcRow = y * clampedRegion.Width * 4;
            int dstRow = ((clampedRegion.Top + y) * destination.Width + clampedRegion.Left) * 4;
            // Rows are copied, not blended, so prior destination content inside the region is
            // replaced.
            Array.Copy(regionResult, srcRow, destination.Data, dstRow, clampedRegion.Width * 4);
        }
    }

    // AggregateOpacity: applied to the whole accumulated result of these children at the end.
    private static void CompositeChildren(
        IReadOnlyList<LayerNode> children,
        double aggregateOpacity,
        Palette palette,
        int frameIndex,
        int canvasWidth,
        int canvasHeight,
        RectI region,
        byte[] regionResult,
        byte passThroughIndex
    )
    {
        // Starts fully transparent; a folder reuses its caller's target, so this also resets it.
        Array.Clear(regionResult); // composite bed — accumulates layer results in order.

        int count = children.Count;
        int i = 0;
        while( i < count )
        {
            LayerNode node = children[i];
            int afterNode = i + 1;

            // Band extension: a DotLayer takes every directly following clipping DotLayer into its band.
            if( node is DotLayer )
            {
                // Only a DotLayer opens a band. A clipped DotLayer after a folder is not absorbed
                // and composites as an ordinary layer.
                while( afterNode < count
                    && children[afterNode] is DotLayer nextDot
                    && nextDot.IsClipped )
                {
                    afterNode++;
                }
            }
            // A hidden or inactive base skips its whole band, clip members included.
            if( !node.IsVisible || !node.IsAppliedAt(frameIndex) )
            {
                i = afterNode;
                continue;
            }

            var resultL = new byte[regionResult.Length];
            RenderNode(node, palette, frameIndex, canvasWidth, canvasHeight, region, resultL, passThroughIndex);

            if( afterNode > i + 1 )
            {
                // Band: node(i) + [i+1, afterNode) — clip members only affect pixels where node(i) is opaque.
                int pixelCount = resultL.Length / 4;
                var keptMask = new bool[pixelCount];
                for( int px = 0; px < pixelCount; px++ )
                {
                    // Mask comes from the base before clipping and before its opacity. DotLayer
                    // pixels are only 0 or 255 alpha here, so the mask is the drawn shape.
                    keptMask[px] = resultL[(px * 4) + 3] != 0;
                }

                var maskedBand = new byte[regionResult.Length];
                for( int j = i + 1; j < afterNode; j++ )
                {
                    if( !children[j].IsVisible || !children[j].IsAppliedAt(frameIndex) ) continue;
                    var clipDot = (DotLayer)children[j];
                    bool clipTransparent = clipDot.IsClipTransparent;
                    // Cleared per member so one member's pixels never leak into the next.
                    Array.Clear(maskedBand);
                    RenderNode(children[j], palette, frameIndex, canvasWidth, canvasHeight, region, maskedBand, passThroughIndex);
                    // Member opacity applies before it is blended onto the base.
                    ScaleAlpha(maskedBand, children[j].Opacity);
                    for( int px = 0; px < pixelCount; px++ )
                    {
                        if( !keptMask[px] ) continue;
                        if( maskedBand[px * 4 + 3] != 0 )
                        {
                            SourceOverPixel(resultL, maskedBand, px);
                        }
                        else if( clipTransparent )
                        {
                            int o = px * 4;
                            resultL[o] = 0;
                            resultL[o + 1] = 0;
                            resultL[o + 2] = 0;
                            resultL[o + 3] = 0;
                        }
                        // else: not clip-transparent — leave unchanged.
                    }
                }
            }

            if( node is DotLayer )
            {
                // Applied after clipping, so base opacity fades the whole band together.
                ScaleAlpha(resultL, node.Opacity); // layer opacity; a folder applies its own inside RenderNode.
            }

            int pixelCountAll = resultL.Length / 4;
            for( int px = 0; px < pixelCountAll; px++ )
            {
                // Children blend in list order: index 0 is the bottom, later children cover
                // earlier ones.
                SourceOverPixel(regionResult, resultL, px);
            }

            i = afterNode;
        }

        // Folder opacity fades the merged children as one image, not each child separately.
        ScaleAlpha(regionResult, aggregateOpacity);
    }

    /// <summary>Renders one node: LayerFolder — recursion through folder.Children with the folder's
    /// opacity as aggregate; DotLayer — the layer's own cel; ReferenceLayer — never composited here,
    /// throws to surface the contract violation.</summary>
    private static void RenderNode(
        LayerNode node,
        Palette palette,
        int frameIndex,
        int canvasWidth,
        int canvasHeight,
        RectI region,
        byte[] target,
        byte passThroughIndex
    )
    {
        switch( node )
        {
        case LayerFolder folder:
            // The folder's opacity travels as the aggregate, so it is applied once, at the end of
            // the recursion.
            CompositeChildren(folder.Children, folder.Opacity, palette, frameIndex, canvasWidth, canvasHeight, region, target, passThroughIndex);
            break;
        case DotLayer dot:
            RenderDotLayer(dot, palette, frameIndex, canvasWidth, canvasHeight, region, target, passThroughIndex);
            break;
        case ReferenceLayer:
            throw new InvalidOperationException(
                "ColorCompositor does not render a ReferenceLayer. It is rendered as an independent screen-resolution WPF element instead (DOC-06 7.3); bands passed here must exclude it."
            );
        default:
            throw new NotSupportedException($"Unknown layer node type: {node.GetType()}");
        }
    }

    /// <summary>One DotLayer -> straight (non-premultiplied) BGRA32 in `target` (region absolute coords).
    /// Missing cel at frameIndex: transparent everywhere.</summary>
    private static void RenderDotLayer(
        DotLayer dot,
        Palette palette,
        int frameIndex,
        int canvasWidth,
        int canvasHeight,
        RectI region,
        byte[] target,
        byte passThroughIndex
    )
    {
        // Missing cel: the layer contributes nothing at this frame.
        if( !dot.Cels.TryGet(frameIndex, out PixelBuffer cel) )
        {
            Array.Clear(target);
            return;
        }

        PaletteEntry[] entries = palette.Entries;
        for( int dy = 0; dy < region.Height; dy++ )
        {
            // The cel is indexed with canvas-width stride, so its width must equal the canvas
            // width.
            int celRow = (region.Top + dy) * canvasWidth + region.Left;
            int targetRow = dy * region.Width * 4;
            for( int dx = 0; dx < region.Width; dx++ )
            {
                byte paletteIndex = cel.Data[celRow + dx];
                int t = targetRow + (dx * 4);
                // Pass-through is the only transparent index; every other index renders fully
                // opaque.
                if( paletteIndex == passThroughIndex )
                {
                    target[t] = 0;
                    target[t + 1] = 0;
                    target[t + 2] = 0;
                    target[t + 3] = 0;
                }
                else
                {
                    // paletteIndex must be below palette.Entries.Length.
                    Rgb24 color = entries[paletteIndex].Color;
                    target[t] = color.B;
                    target[t + 1] = color.G;
                    target[t + 2] = color.R;
                    target[t + 3] = 255;
                }
            }
        }
    }

    /// <summary>Scales every pixel's alpha by opacity (layer opacity and aggregate opacity use the
    /// identical scale). opacity >= 1: no-op.</summary>
    private static void ScaleAlpha(byte[] buf, double opacity)
    {
        if( opacity >= 1.0 ) return;
        for( int i = 3; i < buf.Length; i += 4 )
        {
            // Example: alpha 255 at opacity 0.5 is 127.5, which Math.Round (to even) makes 128.
            buf[i] = (byte)Math.Round(buf[i] * opacity);
        }
    }

    // Straight-alpha BGRA32 "over" (Porter-Duff SourceOver) blend per pixel.
    private static void SourceOverPixel(byte[] dst, byte[] src, int pixelIdx)
    {
        int o = pixelIdx * 4;
        byte srcA = src[o + 3];
        if( srcA == 0 ) return; // Out = Dst fully — common path (transparent-everywhere layers / outside content bounds).
        if( srcA == 255 )
        {
            dst[o] = src[o];
            dst[o + 1] = src[o + 1];
            dst[o + 2] = src[o + 2];
            dst[o + 3] = 255; // Out = Src fully — opaque source over anything is the source itself.
            return;
        }

        byte dstA = dst[o + 3];
        double sa = srcA / 255.0;
        double da = dstA / 255.0;
        // Example: sa = 0.5 over da = 1 gives oa = 0.5 + 1 * 0.5 = 1.
        double oa = sa + (da * (1.0 - sa));
        if( oa <= 0.0 )
        {
            dst[o] = 0;
            dst[o + 1] = 0;
            dst[o + 2] = 0;
            dst[o + 3] = 0;
            return;
        }

        for( int c = 0; c < 3; c++ )
        {
            double sc = src[o + c] / 255.0;
            double dc = dst[o + c] / 255.0;
            // Straight alpha: colors are weighted by their alpha, then divided by oa to
            // un-premultiply.
            double outC = ((sc * sa) + (dc * da * (1.0 - sa))) / oa;
            dst[o + c] = (byte)Math.Round(Math.Clamp(outC, 0.0, 1.0) * 255.0);
        }
        // Output alpha is stored separately from colors, keeping the buffer straight-alpha.
        dst[o + 3] = (byte)Math.Round(oa * 255.0);
    }
}
