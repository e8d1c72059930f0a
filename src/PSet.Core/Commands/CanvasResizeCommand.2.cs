/*
 * Changes the canvas size and shifts content by an offset derived from the anchor, using pixels
 * and reference positions captured when the command is built. The constructor records the old and
 * new sizes, the offset, a copy of each existing cel and each reference layer's offset. Execute
 * and Undo both resize the cel containers first and then write cels back from those copies, so
 * every redo or undo starts from the same captured pixels. Both end by dropping the selection and
 * raising canvas and selection notifications.
 */
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Resizes the canvas, moving every Cel buffer and reference-layer offset by the placement
/// offset the shared <see cref="CanvasResizer"/> helpers define. Cel buffers are snapshotted
/// at construction so undo restores exact pixels (DOC-02 10.3).
/// </summary>
public sealed class CanvasResizeCommand : IEditCommand
{
    private readonly CanvasInfo _before;
    private readonly CanvasInfo _after;
    private readonly int _offsetX;
    private readonly int _offsetY;
    private readonly List<(Guid LayerId, int FrameIndex, PixelBuffer Snapshot)> _celSnapshots;
    private readonly List<(Guid LayerId, double OffsetX, double OffsetY)> _referenceSnapshots;
    /// <summary>
    /// Fill index handed to CanvasResizer.Resize, copied from the palette at construction, so later
    /// palette changes do not alter what a redo fills with.
    /// </summary>
    private readonly byte _passThroughIndex;

    public CanvasResizeCommand(string label, Project project, int newWidth, int newHeight, CanvasAnchor anchor)
    {
        Label = label;
        _before = project.Canvas;
        _passThroughIndex = project.Palette.CanvasDefaultIndex;
        _after = new CanvasInfo(newWidth, newHeight);
        (_offsetX, _offsetY) = CanvasResizer.ComputeOffset(_before.Width, _before.Height, newWidth, newHeight, anchor);

        _celSnapshots = new List<(Guid, int, PixelBuffer)>();
        foreach (DotLayer dot in CanvasResizer.EnumerateDotLayers(project.RootFolder))
        {
            foreach (int frameIndex in dot.Cels.FrameIndices)
            {
                if (dot.Cels.TryGet(frameIndex, out PixelBuffer? buffer) && buffer is not null)
                {
                    // Cloned so that later edits to the live buffer cannot change what undo
                    // restores.
                    _celSnapshots.Add((dot.Id, frameIndex, ClonePixelBuffer(buffer)));
                }
            }
        }

        _referenceSnapshots = new List<(Guid, double, double)>();
        foreach (ReferenceLayer reference in CanvasResizer.EnumerateReferenceLayers(project.RootFolder))
        {
            _referenceSnapshots.Add((reference.Id, reference.Transform.OffsetX, reference.Transform.OffsetY));
        }
    }

    public string Label { get; }

    public void Execute(EditContext ctx)
    {
        // Resize every Cel container first, then place the snapshotted cels at the new size.
        foreach (DotLayer dot in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dot.Cels.Resize(_after.Width, _after.Height);
        }

        foreach ((Guid layerId, int frameIndex, PixelBuffer snapshot) in _celSnapshots)
        {
            // A layer deleted since construction makes ResolveNode throw rather than be skipped;
            // the type test only filters out nodes that are no longer dot layers.
            if (LayerCommandSupport.ResolveNode(ctx, layerId) is DotLayer dot)
            {
                // Each redo builds a fresh resized buffer from the untouched snapshot, so the
                // snapshot itself is never placed in the project.
                PixelBuffer resized = CanvasResizer.Resize(snapshot, _after.Width, _after.Height, _offsetX, _offsetY, _passThroughIndex);
                dot.Cels.Replace(frameIndex, resized);
            }
        }

        foreach ((Guid layerId, double originalX, double originalY) in _referenceSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, layerId) is ReferenceLayer reference)
            {
                // Offsets are set from the recorded originals rather than incremented, so redo
                // after undo does not accumulate the shift; an original of 3 with an offset of 4
                // gives 7 every time.
                reference.Transform.OffsetX = originalX + _offsetX;
                reference.Transform.OffsetY = originalY + _offsetY;
            }
        }

        ctx.Project.Canvas = _after;
        Finish(ctx);
    }

    public void Undo(EditContext ctx)
    {
        foreach (DotLayer dot in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            dot.Cels.Resize(_before.Width, _before.Height);
        }

        foreach ((Guid layerId, int frameIndex, PixelBuffer snapshot) in _celSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, layerId) is DotLayer dot)
            {
                // A new clone is placed so later edits to the project cannot alter the snapshot
                // used by the next undo.
                dot.Cels.Replace(frameIndex, ClonePixelBuffer(snapshot));
            }
        }

        foreach ((Guid layerId, double originalX, double originalY) in _referenceSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, layerId) is ReferenceLayer reference)
            {
                reference.Transform.OffsetX = originalX;
                reference.Transform.OffsetY = originalY;
            }
        }

        ctx.Project.Canvas = _before;
        Finish(ctx);
    }

    private static void Finish(EditContext ctx)
    {
        // The selection is discarded in both directions; neither Execute nor Undo restores it.
        ctx.Project.Selection = null;
        ctx.NotifyCanvasChanged();
        ctx.NotifySelectionChanged();
    }

    private static PixelBuffer ClonePixelBuffer(PixelBuffer source)
    {
        var clone = new PixelBuffer(source.Width, source.Height, 255);
        // The copy overwrites the 255 initial fill with the source bytes.
        Array.Copy(source.Data, clone.Data, source.Data.Length);
        return clone;
    }
}
