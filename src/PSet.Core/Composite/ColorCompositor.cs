/*
 * Flattens a tree of palette-indexed layers into a 32-bit BGRA image for one frame, either for the
 * whole canvas or for a rectangle of an existing buffer. Rendering recurses: folders composite
 * their children with source-over in list order, later children over earlier ones. Dot layers map
 * indices to palette or work-palette colors. A dot layer followed by clipped dot layers forms a
 * clip group, whose result is limited to the base's non-transparent pixels. Colors stay in
 * straight (non-premultiplied) alpha throughout, and opacity scales only the alpha channel.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Composite;

public static class ColorCompositor
{
    public static BgraBuffer Composite(
        LayerFolder folder,
        Palette palette,
        SizeI canvasSize,
        int frameIndex,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        WorkPalette? workPalette = null)
    {
        var output = new BgraBuffer(canvasSize.Width, canvasSize.Height);
        CompositeInto(folder, palette, frameIndex, output,
            new RectI(0, 0, canvasSize.Width, canvasSize.Height), passThroughIndex, workPalette);
        return output;
    }

    public static BgraBuffer Composite(
        IReadOnlyList<LayerNode> children,
        Palette palette,
        SizeI canvasSize,
        int frameIndex,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        WorkPalette? workPalette = null)
    {
        var output = new BgraBuffer(canvasSize.Width, canvasSize.Height);
        CompositeInto(children, palette, frameIndex, output,
            new RectI(0, 0, canvasSize.Width, canvasSize.Height), passThroughIndex, workPalette);
        return output;
    }

    public static void CompositeInto(
        LayerFolder folder,
        Palette palette,
        int frameIndex,
        BgraBuffer destination,
        RectI region,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        WorkPalette? workPalette = null)
    {
        // The root folder's own opacity is applied to the result. The list overload below uses 1.0
        // instead.
        CompositeIntoCore(folder.Children, folder.Opacity, palette, frameIndex,
            destination, region, passThroughIndex, workPalette);
    }

    public static void CompositeInto(
        IReadOnlyList<LayerNode> children,
        Palette palette,
        int frameIndex,
        BgraBuffer destination,
        RectI region,
        byte passThroughIndex = PixelBuffer.TransparentIndex,
        WorkPalette? workPalette = null)
    {
        CompositeIntoCore(children, 1.0, palette, frameIndex, destination, region, passThroughIndex, workPalette);
    }

    private static void CompositeIntoCore(
        IReadOnlyList<LayerNode> children,
        double aggregateOpacity,
        Palette palette,
        int frameIndex,
        BgraBuffer destination,
        RectI region,
        byte passThroughIndex,
        WorkPalette? workPalette)
    {
        var canvasRect = new RectI(0, 0, destination.Width, destination.Height);
        // The requested region is clipped to the destination, and a region fully outside it does
        // nothing.
        var clipped = region.Intersect(canvasRect);
        if (clipped.IsEmpty)
        {
            return;
        }

        // Rendering happens in a region-sized scratch buffer with stride clipped.Width. Its rows
        // then replace, not blend with, the destination pixels at the same position.
        var regionResult = new byte[clipped.Width * clipped.Height * 4];
        CompositeChildren(children, aggregateOpacity, palette, frameIndex,
            destination.Width, destination.Height, clipped, regionResult, passThroughIndex, workPalette);

        for (var y = 0; y < clipped.Height; y++)
        {
            var dstOff = ((clipped.Top + y) * destination.Width + clipped.Left) * 4;
            var srcOff = y * clipped.Width * 4;
            Array.Copy(regionResult, srcOff, destination.Data, dstOff, clipped.Width * 4);
        }
    }

    private static void CompositeChildren(
        IReadOnlyList<LayerNode> children,
        double aggregateOpacity,
        Palette palette,
        int frameIndex,
        int canvasWidth,
        int canvasHeight,
        RectI region,
        byte[] regionResult,
        byte passThroughIndex,
        WorkPalette? workPalette)
    {
        Array.Clear(regionResult);
        var count = children.Count;
        for (var i = 0; i < count; i++)
        {
            var group = children[i];
            // clipEnd is the index after the group, and only a DotLayer base gathers the following
            // IsClipped dot layers. For example, [A, B clipped, C clipped, D] gives A a group
            // ending at 3, so D is next. After a folder, a clipped dot layer is processed as its
            // own base.
            var clipEnd = i + 1;
            if (group is DotLayer)
            {
                while (clipEnd < count && children[clipEnd] is DotLayer {IsClipped: true})
                {
                    clipEnd++;
                }
            }

            // A hidden or not-applied base skips its whole clip group, including visible clipped
            // layers.
            if (!group.IsVisible || !group.IsAppliedAt(frameIndex))
            {
                i = clipEnd - 1;
                continue;
            }

            var groupBuffer = new byte[regionResult.Length];
            RenderNode(group, palette, frameIndex, canvasWidth, canvasHeight, region, groupBuffer, passThroughIndex,
                workPalette);

            if (clipEnd > i + 1)
            {
                var pixelCount = groupBuffer.Length / 4;
                // The mask is taken from the base before clipping and before its opacity, so any
                // non-zero alpha admits clipped pixels.
                var hasAlpha = new bool[pixelCount];
                for (var p = 0; p < pixelCount; p++)
                {
                    hasAlpha[p] = groupBuffer[p * 4 + 3] != 0;
                }

                var clipTemp = new byte[regionResult.Length];
                for (var j = i + 1; j < clipEnd; j++)
                {
                    if (!children[j].IsVisible || !children[j].IsAppliedAt(frameIndex))
                    {
                        continue;
                    }

                    var clipClear = ((DotLayer) children[j]).IsClipTransparent;
                    Array.Clear(clipTemp);
                    RenderNode(children[j], palette, frameIndex, canvasWidth, canvasHeight, region,
                        clipTemp, passThroughIndex, workPalette);
                    // Each clipped layer's own opacity is applied before it is merged.
                    ScaleAlpha(clipTemp, children[j].Opacity);

                    for (var p = 0; p < pixelCount; p++)
                    {
                        if (!hasAlpha[p])
                        {
                            continue;
                        }

                        if (clipTemp[p * 4 + 3] != 0)
                        {
                            SourceOverPixel(groupBuffer, clipTemp, p);
                        }
                        else if (clipClear)
                        {
                            // With IsClipTransparent, base pixels not covered by this clipped
                            // layer are erased. The mask is unchanged, so later clipped layers in
                            // the group can still draw there.
                            var off = p * 4;
                            groupBuffer[off] = 0;
                            groupBuffer[off + 1] = 0;
                            groupBuffer[off + 2] = 0;
                            groupBuffer[off + 3] = 0;
                        }
                    }
                }
            }

            // A folder's opacity was already applied inside its recursive CompositeChildren call,
            // so only dot layers are scaled here. Scaling after clipping lets clipped content fade
            // with its base.
            if (group is DotLayer)
            {
                ScaleAlpha(groupBuffer, group.Opacity);
            }

            var groupPixels = groupBuffer.Length / 4;
            for (var p = 0; p < groupPixels; p++)
            {
                SourceOverPixel(regionResult, groupBuffer, p);
            }

            // Skips past the clipped layers already merged into this group.
            i = clipEnd - 1;
        }

        // Applies this level's opacity, a folder's or the root's, once to the finished stack.
        ScaleAlpha(regionResult, aggregateOpacity);
    }

    /// <summary>
    /// ReferenceLayer is rendered as an independent screen-resolution
    /// WPF element and must not reach this CPU render body. Passing one is a caller
    /// contract bug; the caller is responsible for filtering it out of these bands
    /// before compositing.
    /// </summary>
    private static void RenderNode(
        LayerNode node,
        Palette palette,
        int frameIndex,
        int canvasWidth,
        int canvasHeight,
        RectI region,
        byte[] target,
        byte passThroughIndex,
        WorkPalette? workPalette)
    {
        switch (node)
        {
            case LayerFolder folder:
                CompositeChildren(folder.Children, folder.Opacity, palette, frameIndex,
                    canvasWidth, canvasHeight, region, target, passThroughIndex, workPalette);
                break;
            case DotLayer dot:
                RenderDotLayer(dot, palette, frameIndex, canvasWidth, canvasHeight, region, target,
                    passThroughIndex, workPalette);
                break;
            case ReferenceLayer:
                throw new InvalidOperationException(
                    "ColorCompositor does not render a ReferenceLayer. It is rendered as an independent "
                    + "screen-resolution WPF element instead (DOC-06 7.3); bands passed here must exclude it.");
            default:
                throw new NotSupportedException($"Unknown layer node type: {node.GetType()}");
        }
    }

    private static void RenderDotLayer(
        DotLayer dot,
        Palette palette,
        int frameIndex,
        int canvasWidth,
        int canvasHeight,
        RectI region,
        byte[] target,
        byte passThroughIndex,
        WorkPalette? workPalette)
    {
        // A frame with no cel renders fully transparent.
        if (!dot.Cels.TryGet(frameIndex, out var buffer))
        {
            Array.Clear(target);
            return;
        }

        var entries = palette.Entries;
        var work = buffer.Work;
        if (work is not null)
        {
            // Work-aware path: a non-zero work value selects the work palette LUT,
            // 0 falls through to the standard palette.
            var lut = new byte[PaletteLut.WorkTableLength];
            // The table is rebuilt on every call as 32 four-byte entries. The default work palette
            // is used when none is passed.
            PaletteLut.FillWorkTable(lut, workPalette ?? WorkPalette.CreateDefault(), forExport: false);

            for (var y = 0; y < region.Height; y++)
            {
                // Source indexing uses canvasWidth as the cel's stride, so cels are expected to be
                // canvas-sized. The region is in canvas coordinates, while target rows use
                // region.Width.
                var srcRow = (region.Top + y) * canvasWidth + region.Left;
                var dstRow = y * region.Width * 4;
                for (var x = 0; x < region.Width; x++)
                {
                    var idx = buffer.Data[srcRow + x];
                    var w = work[srcRow + x];
                    var off = dstRow + x * 4;
                    if (w != 0)
                    {
                        // Work value w picks LUT entry w-1, so w 3 reads bytes 8..11. A work mark
                        // wins over both passThroughIndex and the palette index.
                        var lutOff = (w - 1) * 4;
                        target[off + 0] = lut[lutOff + 0];
                        target[off + 1] = lut[lutOff + 1];
                        target[off + 2] = lut[lutOff + 2];
                        target[off + 3] = lut[lutOff + 3];
                    }
                    else if (idx == passThroughIndex)
                    {
                        target[off + 0] = 0;
                        target[off + 1] = 0;
                        target[off + 2] = 0;
                        target[off + 3] = 0;
                    }
                    else
                    {
                        // Ordinary indices become opaque palette colors, written in B, G, R, A
                        // byte order.
                        var color = entries[idx].Color;
                        target[off + 0] = color.B;
                        target[off + 1] = color.G;
                        target[off + 2] = color.R;
                        target[off + 3] = 255;
                    }
                }
            }

            return;
        }

        for (var y = 0; y < region.Height; y++)
        {
            var srcRow = (region.Top + y) * canvasWidth + region.Left;
            var dstRow = y * region.Width * 4;
            for (var x = 0; x < region.Width; x++)
            {
                var idx = buffer.Data[srcRow + x];
                var off = dstRow + x * 4;
                // The pass-through index renders transparent so lower layers show through.
                if (idx == passThroughIndex)
                {
                    target[off + 0] = 0;
                    target[off + 1] = 0;
                    target[off + 2] = 0;
                    target[off + 3] = 0;
                    continue;
                }

                var color = entries[idx].Color;
                target[off + 0] = color.B;
                target[off + 1] = color.G;
                target[off + 2] = color.R;
                target[off + 3] = 255;
            }
        }
    }

    private static void ScaleAlpha(byte[] buf, double opacity)
    {
        // Opacity of 1 or more leaves the buffer untouched. Otherwise alpha is multiplied and
        // rounded, so 200 at 0.5 gives 100, while color bytes stay as they are.
        if (opacity >= 1)
        {
            return;
        }

        for (var i = 3; i < buf.Length; i += 4)
        {
            buf[i] = (byte) Math.Round(buf[i] * opacity);
        }
    }

    private static void SourceOverPixel(byte[] dst, byte[] src, int pixelIndex)
    {
        var off = pixelIndex * 4;
        var srcA = src[off + 3];
        // A transparent source leaves dst unchanged, and an opaque source replaces it outright
        // without the floating-point math.
        if (srcA == 0)
        {
            return;
        }

        if (srcA == 255)
        {
            dst[off + 0] = src[off + 0];
            dst[off + 1] = src[off + 1];
            dst[off + 2] = src[off + 2];
            dst[off + 3] = 255;
            return;
        }

        var dstA = dst[off + 3];
        var alphaSrc = srcA / 255.0;
        var alphaDst = dstA / 255.0;
        // Straight-alpha source-over: source alpha 128 over an opaque pixel gives alphaOut = 0.502
        // + 1 × 0.498 = 1, and each channel becomes about half source, half destination.
        var alphaOut = alphaSrc + alphaDst * (1 - alphaSrc);
        if (alphaOut <= 0)
        {
            dst[off + 0] = 0;
            dst[off + 1] = 0;
            dst[off + 2] = 0;
            dst[off + 3] = 0;
            return;
        }

        for (var c = 0; c < 3; c++)
        {
            var s = src[off + c] / 255.0;
            var d = dst[off + c] / 255.0;
            // Dividing by alphaOut un-premultiplies the blended color, so the buffer stays in
            // straight alpha.
            var outC = (s * alphaSrc + d * alphaDst * (1 - alphaSrc)) / alphaOut;
            dst[off + c] = (byte) Math.Round(Math.Clamp(outC, 0.0, 1.0) * 255.0);
        }

        dst[off + 3] = (byte) Math.Round(alphaOut * 255.0);
    }
}
