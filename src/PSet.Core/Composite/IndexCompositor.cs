/*
 * Composites a list of layer nodes into one indexed pixel buffer and carries a parallel work plane
 * alongside the index data. The public entry points clamp a rectangle to the destination,
 * composite into a scratch plane sized to that rectangle through CompositeChildren, and copy its
 * rows back. CompositeChildren walks siblings from index 0 upward, so a later sibling's pixels
 * overwrite earlier ones. It groups a DotLayer with the clipped DotLayers after it into one run
 * and recurses into folders through RenderNode. A pixel counts as present when its index differs
 * from passThroughIndex or its work byte is nonzero, and only present pixels are written over what
 * lies beneath.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Composite;

/// <summary>
/// Composites layers into a full-canvas indexed buffer (doc2 3.1, DOC-02 5.3). Works top-down like
/// ColorCompositor, but without palette conversion.
/// </summary>
public static class IndexCompositor
{
    /// <summary>Composites the children of <paramref name="folder"/> top-down.</summary>
    public static PixelBuffer Composite(LayerFolder folder, SizeI canvasSize, RenderMode mode, int frameIndex, byte passThroughIndex = PixelBuffer.TransparentIndex, bool[]? exportTransparentIndices = null)
        => Composite(folder.Children, canvasSize, mode, frameIndex, passThroughIndex, exportTransparentIndices);

    /// <summary>See the summary on the <see cref="Composite(LayerFolder, SizeI, RenderMode, int, byte, bool[])"/> overload.</summary>
    public static PixelBuffer Composite(IReadOnlyList<LayerNode> children, SizeI canvasSize, RenderMode mode, int frameIndex, byte passThroughIndex = PixelBuffer.TransparentIndex, bool[]? exportTransparentIndices = null)
    {
        // The whole canvas is passed as the region, so CompositeInto overwrites every pixel of
        // this buffer; only for an empty canvas does it return early and leave the buffer as
        // constructed.
        PixelBuffer result = new PixelBuffer(canvasSize.Width, canvasSize.Height, 255);
        CompositeInto(children, mode, frameIndex, result, new RectI(0, 0, canvasSize.Width, canvasSize.Height), passThroughIndex, exportTransparentIndices);
        return result;
    }

    /// <summary>
    /// Composites the children of <paramref name="folder"/> into <paramref name="destination"/> over
    /// <paramref name="region"/> only, writing both the results and work planes there
    /// (IRENDERDESTINATION_ADR 3.1). Parameter semantics match the <see cref="ColorCompositor"/>
    /// overload of the same shape.
    /// </summary>
    public static void CompositeInto(LayerFolder folder, RenderMode mode, int frameIndex, PixelBuffer destination, RectI region, byte passThroughIndex = PixelBuffer.TransparentIndex, bool[]? exportTransparentIndices = null)
        => CompositeInto(folder.Children, mode, frameIndex, destination, region, passThroughIndex, exportTransparentIndices);

    /// <summary>See the summary on the <see cref="CompositeInto(LayerFolder, RenderMode, int, PixelBuffer, RectI, byte, bool[])"/> overload.</summary>
    public static void CompositeInto(IReadOnlyList<LayerNode> children, RenderMode mode, int frameIndex, PixelBuffer destination, RectI region, byte passThroughIndex = PixelBuffer.TransparentIndex, bool[]? exportTransparentIndices = null)
    {
        RectI bounds = new RectI(0, 0, destination.Width, destination.Height);
        // The region is clipped to the destination first, so out-of-range parts are ignored; for a
        // 16x16 destination, region (12, 12, 8, 8) becomes a 4x4 area and the scratch plane below
        // holds 16 bytes.
        RectI clamped = region.Intersect(bounds);
        if (clamped.IsEmpty)
        {
            return;
        }

        // The scratch plane uses region-relative coordinates: byte row * clamped.Width + column
        // maps to destination pixel (clamped.Left + column, clamped.Top + row).
        Plane resultPlane = new Plane(clamped.Width * clamped.Height);
        CompositeChildren(children, mode, frameIndex, destination.Width, destination.Height, region: clamped, regionResult: resultPlane, passThroughIndex, exportTransparentIndices);

        byte[] resultData = resultPlane.Data;
        for (int row = 0; row < clamped.Height; row++)
        {
            // With the 4x4 example on a 16-wide destination, row 1 starts at (12 + 1) * 16 + 12 =
            // 220.
            int dstStart = (clamped.Top + row) * destination.Width + clamped.Left;
            int srcStart = row * clamped.Width;
            Array.Copy(resultData, srcStart, destination.Data, dstStart, clamped.Width);
        }

        // Work bytes are copied for the region only; destination work outside it stays as it was.
        if (resultPlane.Work is { } workData)
        {
            byte[] destinationWork = destination.EnsureWork();
            for (int row = 0; row < clamped.Height; row++)
            {
                int dstStart = (clamped.Top + row) * destination.Width + clamped.Left;
                Array.Copy(workData, row * clamped.Width, destinationWork, dstStart, clamped.Width);
            }
        }
        else if (destination.Work is { } destinationWorkToClear)
        {
            for (int row = 0; row < clamped.Height; row++)
            {
                int dstStart = (clamped.Top + row) * destination.Width + clamped.Left;
                Array.Clear(destinationWorkToClear, dstStart, clamped.Width);
            }
        }
    }

    /// <summary>
    /// Region-scoped core of the compositor (IRENDERDESTINATION_ADR 3.1): composites
    /// <paramref name="children"/> top-down into <paramref name="regionResult"/> (a
    /// <c>region.Width * region.Height</c>-sized plane), with coordinates relative to
    /// <paramref name="region"/>'s origin.
    /// </summary>
    private static void CompositeChildren(
        IReadOnlyList<LayerNode> children,
        RenderMode mode,
        int frameIndex,
        int canvasWidth,
        int canvasHeight,
        RectI region,
        Plane regionResult,
        byte passThroughIndex,
        bool[]? exportTransparentIndices)
    {
        // Every pixel starts as pass-through, so a region with no renderable children comes out
        // entirely passThroughIndex.
        Array.Fill(regionResult.Data, passThroughIndex);
        if (regionResult.Work is { } reusedWork)
        {
            // Each recomposition starts the release mask fresh.
            Array.Clear(reusedWork);
        }

        int count = children.Count;
        int i = 0;
        while (i < count)
        {
            LayerNode node = children[i];
            // runEnd is exclusive and stays i + 1 for anything but a DotLayer, so a clipped
            // DotLayer that follows a folder or reference layer becomes the base of its own run in
            // a later iteration.
            int runEnd = i + 1;
            if (node is DotLayer)
            {
                // A contiguous run of clipped siblings restricts against the lower sibling just
                // under it (DOC-02 3.3, P-26).
                while (runEnd < count && children[runEnd] is DotLayer { IsClipped: true })
                {
                    runEnd++;
                }
            }

            // When the base is hidden or not applied at this frame, the whole run is skipped, its
            // clipped layers included.
            if (!IsRenderable(node, mode, frameIndex))
            {
                i = runEnd;
                continue;
            }

            // A fresh plane is created for each node; RenderNode overwrites all of its Data, so no
            // pre-fill is needed.
            Plane resultPlane = new Plane(regionResult.Data.Length);
            RenderNode(node, mode, frameIndex, canvasWidth, canvasHeight, region, resultPlane, passThroughIndex, exportTransparentIndices);

            if (runEnd > i + 1)
            {
                byte[] lowerResultData = resultPlane.Data;
                // This mask of where the base has content is taken before any clipped layer
                // writes, so each clipped layer is limited by the base alone and not by the layers
                // clipped before it; a pixel that is pass-through with zero work in the base is
                // left alone by the whole run.
                bool[] baseHasContent = new bool[lowerResultData.Length];
                byte[]? lowerWork = resultPlane.Work;
                if (lowerWork is not null)
                {
                    for (int z = 0; z < lowerResultData.Length; z++)
                    {
                        baseHasContent[z] = lowerResultData[z] != passThroughIndex || lowerWork[z] != 0;
                    }
                }
                else
                {
                    for (int z = 0; z < lowerResultData.Length; z++)
                    {
                        baseHasContent[z] = lowerResultData[z] != passThroughIndex;
                    }
                }

                // One plane serves every clipped layer in the run, and RenderNode resets its Data
                // and Work each time, so content from the previous clipped layer does not carry
                // over.
                Plane clipPlane = new Plane(regionResult.Data.Length);
                for (int j = i + 1; j < runEnd; j++)
                {
                    // A hidden or unapplied clipped layer is skipped on its own, and the rest of
                    // the run still applies.
                    if (!IsRenderable(children[j], mode, frameIndex))
                    {
                        continue;
                    }

                    // The cast holds because the run only collects DotLayers with IsClipped set;
                    // with IsClipTransparent, an empty clip pixel over the base's content punches
                    // that pixel back to pass-through instead of leaving the base showing.
                    bool preserveTransparent = ((DotLayer)children[j]).IsClipTransparent;
                    RenderNode(children[j], mode, frameIndex, canvasWidth, canvasHeight, region, clipPlane, passThroughIndex, exportTransparentIndices);
                    byte[] clipData = clipPlane.Data;
                    byte[]? clipWork = clipPlane.Work;

                    if (clipWork is not null)
                    {
                        for (int z = 0; z < lowerResultData.Length; z++)
                        {
                            if (!baseHasContent[z])
                            {
                                continue;
                            }

                            byte clipWorkByte = clipWork[z];
                            // The clip pixel replaces the base wherever its index is not
                            // pass-through or its work byte is nonzero, and it takes over both the
                            // index and the work byte.
                            bool clipCovered = clipData[z] != passThroughIndex || clipWorkByte != 0;
                            if (clipCovered)
                            {
                                lowerResultData[z] = clipData[z];
                                if (clipWorkByte != 0)
                                {
                                    resultPlane.EnsureWork()[z] = clipWorkByte;
                                }
                                else if (resultPlane.Work is { } baseWorkPlane)
                                {
                                    baseWorkPlane[z] = 0;
                                }
                            }
                            else if (preserveTransparent)
                            {
                                lowerResultData[z] = passThroughIndex;
                                if (resultPlane.Work is { } baseWorkPlane)
                                {
                                    baseWorkPlane[z] = 0;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The clip layer has no work plane, so only its index decides coverage,
                        // and each covered pixel drops the base's work byte.
                        for (int z = 0; z < lowerResultData.Length; z++)
                        {
                            if (!baseHasContent[z])
                            {
                                continue;
                            }

                            if (clipData[z] != passThroughIndex)
                            {
                                lowerResultData[z] = clipData[z];
                                if (resultPlane.Work is { } baseWorkPlane)
                                {
                                    baseWorkPlane[z] = 0;
                                }
                            }
                            else if (preserveTransparent)
                            {
                                lowerResultData[z] = passThroughIndex;
                                if (resultPlane.Work is { } baseWorkPlane)
                                {
                                    baseWorkPlane[z] = 0;
                                }
                            }
                        }
                    }
                }
            }

            byte[] resultData = regionResult.Data;
            byte[] newData = resultPlane.Data;
            // The node or run result is merged into the accumulated plane, and the later node wins
            // wherever it has content.
            if (resultPlane.Work is { } resultWork)
            {
                for (int z = 0; z < resultData.Length; z++)
                {
                    byte newWork = resultWork[z];
                    bool hasContribution = newData[z] != passThroughIndex || newWork != 0;
                    if (!hasContribution)
                    {
                        continue;
                    }

                    // When exportTransparentIndices is set, pixels carrying work and pixels whose
                    // index is flagged transparent are left out, so what lies beneath shows; the
                    // array is indexed by the pixel's byte value, so it needs an entry for every
                    // index in use.
                    if (exportTransparentIndices is not null && (newWork != 0 || exportTransparentIndices[newData[z]]))
                    {
                        continue;
                    }

                    // The index is written even when work is nonzero, and a zero work byte clears
                    // any work left at this pixel by a lower node.
                    resultData[z] = newData[z];
                    if (newWork != 0)
                    {
                        regionResult.EnsureWork()[z] = newWork;
                    }
                    else if (regionResult.Work is { } resultWorkTarget)
                    {
                        resultWorkTarget[z] = 0;
                    }
                }
            }
            else
            {
                // Without a work plane only the index marks content, and each written pixel also
                // clears work that a lower node left there.
                for (int z = 0; z < resultData.Length; z++)
                {
                    if (newData[z] != passThroughIndex)
                    {
                        if (exportTransparentIndices is null || !exportTransparentIndices[newData[z]])
                        {
                            resultData[z] = newData[z];
                            if (regionResult.Work is { } resultWorkTarget)
                            {
                                resultWorkTarget[z] = 0;
                            }
                        }
                    }
                }
            }

            // Jumping past the whole run keeps clipped layers already merged into the base from
            // being composited a second time.
            i = runEnd;
        }
    }

    private static void RenderNode(LayerNode node, RenderMode mode, int frameIndex, int canvasWidth, int canvasHeight, RectI region, Plane target, byte passThroughIndex, bool[]? exportTransparentIndices)
    {
        // Each case either fully overwrites target.Data over the region or throws; folders recurse
        // through CompositeChildren with the same region and canvas size.
        switch (node)
        {
            case LayerFolder folder:
                CompositeChildren(folder.Children, mode, frameIndex, canvasWidth, canvasHeight, region, target, passThroughIndex, exportTransparentIndices);
                break;

            case DotLayer dot:
                if (dot.Cels.TryGet(frameIndex, out PixelBuffer? cel) && cel is not null)
                {
                    for (int row = 0; row < region.Height; row++)
                    {
                        // Cels are read at canvas stride, so each cel must be canvasWidth wide and
                        // cover the region; the offset math mirrors the copy-back in
                        // CompositeInto.
                        int srcStart = (region.Top + row) * canvasWidth + region.Left;
                        int dstStart = row * region.Width;
                        Array.Copy(cel.Data, srcStart, target.Data, dstStart, region.Width);
                    }

                    if (cel.Work is { } celWork)
                    {
                        byte[] destinationWork = target.EnsureWork();
                        for (int row = 0; row < region.Height; row++)
                        {
                            int srcStart = (region.Top + row) * canvasWidth + region.Left;
                            Array.Copy(celWork, srcStart, destinationWork, row * region.Width, region.Width);
                        }
                    }
                    else if (target.Work is { } destinationWorkToClear)
                    {
                        // The cel has no work, so work left in the reused target by an earlier
                        // render is cleared and cannot mark this cel's pixels.
                        Array.Clear(destinationWorkToClear);
                    }
                }
                else
                {
                    // No cel for this frame: reset the plane so stale content from a previous node
                    // in the same plane cannot leak through.
                    Array.Fill(target.Data, passThroughIndex);
                    if (target.Work is { } destinationWork)
                    {
                        Array.Clear(destinationWork);
                    }
                }

                break;

            case ReferenceLayer:
                // A visible reference layer only gets here outside Export, because IsRenderable
                // drops reference layers in Export mode.
                throw new InvalidOperationException("IndexCompositor cannot render a visible ReferenceLayer. Use ColorCompositor when a visible reference layer is present (DOC-02 5.1).");

            default:
                throw new NotSupportedException($"Unknown layer node type: {node.GetType()}");
        }
    }

    private static bool IsRenderable(LayerNode node, RenderMode mode, int frameIndex)
    {
        // Visibility and per-frame application are checked in every mode; reference layers are
        // filtered only for Export, and in other modes they reach RenderNode and throw.
        if (!node.IsVisible)
        {
            return false;
        }

        if (!node.IsAppliedAt(frameIndex))
        {
            return false;
        }

        if (mode == RenderMode.Export && node is ReferenceLayer)
        {
            return false;
        }

        return true;
    }

    /// <summary>One scratch plane with its work plane allocated lazily on first use.</summary>
    private sealed class Plane
    {
        /// <summary>
        /// Data is allocated zeroed; Work stays null until EnsureWork runs, and throughout the
        /// compositor a null Work reads as all zero.
        /// </summary>
        public readonly byte[] Data;
        public byte[]? Work;

        public Plane(int length)
        {
            Data = new byte[length];
        }

        /// <summary>
        /// EnsureWork allocates once, sized to Data, and returns that same array on every later
        /// call.
        /// </summary>
        public byte[] EnsureWork() => Work ??= new byte[Data.Length];
    }
}
