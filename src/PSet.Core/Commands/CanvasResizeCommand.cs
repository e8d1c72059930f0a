/*
 * Resizes the canvas from snapshots taken when the command is built: every dot-layer cel is
 * cloned, every reference layer's offset is recorded, and the anchor is turned into one pixel
 * offset. Execute rebuilds each cel from its snapshot with that offset and shifts the reference
 * offsets by it. Undo writes clones of the snapshots back. Layers are found by Id, so any that no
 * longer resolve are skipped, and both directions end in Finish.
 */
using PSet.Core.Editing;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Resizes the canvas around an anchor (DOC-02 19.1): every cel of every <see cref="DotLayer"/>
/// under the root folder is resized with the anchor offset, reference layers are shifted by the
/// same offset, and the project canvas size is replaced. Undo restores the cel snapshots, reference
/// offsets and canvas size captured at construction; the selection is cleared either way.
/// </summary>
public sealed class CanvasResizeCommand : IEditCommand
{
    private readonly CanvasInfo _before;
    private readonly CanvasInfo _after;
    private readonly int _offsetX;
    private readonly int _offsetY;
    private readonly List<(Guid Id, int Frame, PixelBuffer Content)> _celSnapshots;
    private readonly List<(Guid Id, double X, double Y)> _referenceSnapshots;
    private readonly byte _passThroughIndex;

    public string Label { get; }

    public CanvasResizeCommand(string label, Project project, int newWidth, int newHeight, CanvasAnchor anchor)
    {
        Label = label;
        _before = project.Canvas;
        // The index is captured once, so redo passes the same one to the resizer even if the
        // palette's default index changes later.
        _passThroughIndex = project.Palette.CanvasDefaultIndex;
        _after = new CanvasInfo(newWidth, newHeight);
        (_offsetX, _offsetY) = CanvasResizer.ComputeOffset(_before.Width, _before.Height, newWidth, newHeight, anchor);

        _celSnapshots = new List<(Guid, int, PixelBuffer)>();
        foreach (DotLayer layer in CanvasResizer.EnumerateDotLayers(project.RootFolder))
        {
            foreach (int frame in layer.Cels.FrameIndices)
            {
                if (layer.Cels.TryGet(frame, out PixelBuffer? cel) && cel is not null)
                {
                    // The cel is cloned so that later edits to the live cel cannot change what
                    // redo and undo restore.
                    _celSnapshots.Add((layer.Id, frame, ClonePixelBuffer(cel)));
                }
            }
        }

        _referenceSnapshots = new List<(Guid, double, double)>();
        foreach (ReferenceLayer layer in CanvasResizer.EnumerateReferenceLayers(project.RootFolder))
        {
            _referenceSnapshots.Add((layer.Id, layer.Transform.OffsetX, layer.Transform.OffsetY));
        }
    }

    public void Execute(EditContext ctx)
    {
        foreach (DotLayer layer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            // Each layer's cel collection is resized first, and every snapshotted cel is then
            // replaced by one built from its snapshot, so the result never depends on the live
            // cels' current content.
            layer.Cels.Resize(_after.Width, _after.Height);
        }

        foreach ((Guid id, int frame, PixelBuffer content) in _celSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, id) is DotLayer layer)
            {
                PixelBuffer resized = CanvasResizer.Resize(content, _after.Width, _after.Height, _offsetX, _offsetY, _passThroughIndex);
                layer.Cels.Replace(frame, resized);
            }
        }

        foreach ((Guid id, double x, double y) in _referenceSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, id) is ReferenceLayer reference)
            {
                // Offsets are shifted from the recorded values, not the current ones, so repeated
                // redo does not accumulate; for example, recorded (10.5, 3) with offset (4, -2)
                // becomes (14.5, 1).
                reference.Transform.OffsetX = x + _offsetX;
                reference.Transform.OffsetY = y + _offsetY;
            }
        }

        ctx.Project.Canvas = _after;
        Finish(ctx);
    }

    public void Undo(EditContext ctx)
    {
        foreach (DotLayer layer in CanvasResizer.EnumerateDotLayers(ctx.Project.RootFolder))
        {
            layer.Cels.Resize(_before.Width, _before.Height);
        }

        foreach ((Guid id, int frame, PixelBuffer content) in _celSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, id) is DotLayer layer)
            {
                // A fresh clone each time keeps the snapshot untouched by edits made after undo,
                // so a later redo starts from the original content.
                layer.Cels.Replace(frame, ClonePixelBuffer(content));
            }
        }

        foreach ((Guid id, double x, double y) in _referenceSnapshots)
        {
            if (LayerCommandSupport.ResolveNode(ctx, id) is ReferenceLayer reference)
            {
                reference.Transform.OffsetX = x;
                reference.Transform.OffsetY = y;
            }
        }

        ctx.Project.Canvas = _before;
        Finish(ctx);
    }

    /// <summary>
    /// The selection is dropped on both execute and undo, and then canvas and selection listeners
    /// are notified.
    /// </summary>
    private static void Finish(EditContext ctx)
    {
        ctx.Project.Selection = null;
        ctx.NotifyCanvasChanged();
        ctx.NotifySelectionChanged();
    }

    private static PixelBuffer ClonePixelBuffer(PixelBuffer source)
    {
        // Data is always copied and Work only when present, so a cel without work yields a copy
        // without work.
        PixelBuffer copy = new(source.Width, source.Height, 255);
        Array.Copy(source.Data, copy.Data, source.Data.Length);
        byte[]? sourceWork = source.Work;
        if (sourceWork is not null)
        {
            Array.Copy(sourceWork, copy.EnsureWork(), sourceWork.Length);
        }

        return copy;
    }
}
