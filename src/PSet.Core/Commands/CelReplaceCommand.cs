/*
 * Records one cel as copied index and work arrays, and writes such a snapshot back into a dot
 * layer: Execute applies the after snapshot, Undo applies the before one, and a null snapshot
 * removes the cel. Each apply ends with a pixel-change notification that covers the whole canvas.
 */
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>Before/After snapshot of one cel. Both planes are identically sized (RULE-009).</summary>
public sealed record CelSnapshot(byte[] Data, byte[]? Work)
{
    /// <summary>
    /// Captures the current content of <paramref name="layer"/> at <paramref name="frameIndex"/>.
    /// Null when the cel does not exist yet (e.g. an empty frame being drawn on for the first stroke).
    /// </summary>
    public static CelSnapshot? Capture(DotLayer layer, int frameIndex)
    {
        if (!layer.Cels.TryGet(frameIndex, out PixelBuffer? cel) || cel is null)
        {
            return null;
        }

        // The arrays are copied, so the snapshot is unaffected by later edits to the cel.
        byte[] data = new byte[cel.Data.Length];
        Array.Copy(cel.Data, data, data.Length);
        byte[]? work = null;
        if (cel.Work is { } celWork)
        {
            work = new byte[celWork.Length];
            Array.Copy(celWork, work, work.Length);
        }

        return new CelSnapshot(data, work);
    }
}

/// <summary>
/// Replaces one cel's content with whole-cel Before/After snapshots (DOC-02 4.3). The before snapshot
/// may be <c>null</c> (the cel did not exist); the after snapshot is always non-null, since a command
/// only exists once there is a change to record.
/// </summary>
public sealed class CelReplaceCommand : IEditCommand
{
    private readonly Guid _layerId;
    private readonly int _frameIndex;
    private readonly CelSnapshot? _before;
    private readonly CelSnapshot _after;

    public CelReplaceCommand(string label, Guid layerId, int frameIndex, CelSnapshot? before, CelSnapshot after)
    {
        _layerId = layerId;
        _frameIndex = frameIndex;
        _before = before;
        _after = after;
        Label = label;
    }

    public string Label { get; }

    /// <summary>The written cel's frame, so <see cref="CelWriteExecutor"/> can pre-apply its frame on first stroke.</summary>
    public int? AffectedFrame => _frameIndex;

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    /// <summary>
    /// Writes whatever snapshot it was given. A null snapshot removes the cel, exactly undoing a
    /// command whose capture found no pre-existing cel.
    /// </summary>
    private void Apply(EditContext ctx, CelSnapshot? snapshot)
    {
        // Throws when the id does not resolve to a DotLayer.
        DotLayer layer = LayerCommandSupport.ResolveNode(ctx, _layerId) as DotLayer
            ?? throw new InvalidOperationException($"Node {_layerId} is not a DotLayer.");

        if (snapshot is null)
        {
            layer.Cels.Remove(_frameIndex);
        }
        else
        {
            // GetOrCreate lets an after snapshot recreate a cel that the before state lacked.
            PixelBuffer cel = layer.Cels.GetOrCreate(_frameIndex);
            // The copy length is the cel's length, so the snapshot must be at least that long,
            // which holds when both come from the same canvas size.
            Array.Copy(snapshot.Data, cel.Data, cel.Data.Length);
            if (snapshot.Work is { } workData)
            {
                Array.Copy(workData, cel.EnsureWork(), workData.Length);
            }
            else if (cel.Work is { } existingWork)
            {
                Array.Clear(existingWork);
            }
        }

        CanvasInfo canvas = ctx.Project.Canvas;
        // The dirty rect is the full canvas because the whole cel was rewritten.
        ctx.NotifyPixelsChanged(_layerId, new PSet.Core.Geometry.RectI(0, 0, canvas.Width, canvas.Height));
    }
}
