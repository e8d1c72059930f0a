/*
 * Records a pixel edit on one dot layer's cel as per-tile before and after arrays, and writes one
 * side or the other back on Execute and Undo. Work colours are copied only for tiles whose
 * TileDiff carries them.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>1タイルの変更前後（インデックスと、変わった場合は作業色）。配列は Rect の行主順。</summary>
public sealed record TileDiff(int TileX, int TileY, RectI Rect, byte[] Before, byte[] After, byte[]? BeforeWork = null, byte[]? AfterWork = null);

/// <summary>1ストロークで変わったタイルだけを記録するセル編集コマンド。</summary>
public sealed class PixelTileDiffCommand : IEditCommand
{
    private readonly Guid _layerId;
    private readonly int _frameIndex;
    private readonly IReadOnlyList<TileDiff> _diffs;

    public PixelTileDiffCommand(string label, Guid layerId, int frameIndex, IReadOnlyList<TileDiff> diffs)
    {
        Label = label;
        _layerId = layerId;
        _frameIndex = frameIndex;
        _diffs = diffs;
    }

    public string Label { get; }

    public int? AffectedFrame => _frameIndex;

    public void Execute(EditContext ctx) => Apply(ctx, after: true);

    public void Undo(EditContext ctx) => Apply(ctx, after: false);

    private void Apply(EditContext ctx, bool after)
    {
        DotLayer layer = LayerCommandSupport.ResolveNode(ctx, _layerId) as DotLayer
            ?? throw new InvalidOperationException($"Node {_layerId} is not a DotLayer.");
        PixelBuffer cel = layer.Cels.GetOrCreate(_frameIndex);
        RectI dirty = RectI.Empty;
        foreach (TileDiff diff in _diffs)
        {
            byte[] data = after ? diff.After : diff.Before;
            byte[]? work = after ? diff.AfterWork : diff.BeforeWork;
            for (int y = 0; y < diff.Rect.Height; y++)
            {
                // Each row of the tile rect goes to its place in the cel's row-major data; e.g. a
                // rect at (16,8) of width 16 on a 64-wide cel starts row y at (8+y)*64+16.
                int dst = (diff.Rect.Top + y) * cel.Width + diff.Rect.Left;
                Array.Copy(data, y * diff.Rect.Width, cel.Data, dst, diff.Rect.Width);
                if (work is not null)
                {
                    Array.Copy(work, y * diff.Rect.Width, cel.EnsureWork(), dst, diff.Rect.Width);
                }
            }
            dirty = dirty.Union(diff.Rect);
        }
        // One notification covers the union of all tile rects, so a stroke over tiles (0,0,16,16)
        // and (16,0,16,16) reports (0,0,32,16).
        ctx.NotifyPixelsChanged(_layerId, dirty);
    }
}
