/*
 * Records the pre-stroke contents of a layer's cel one tile at a time, so a brush stroke can
 * become a single undoable command. Each write first snapshots the tile it touches, once per
 * stroke. Reads of original values consult those snapshots. EndStroke compares every snapshot with
 * the current pixels to build per-tile diffs. The palette-index plane and the optional work plane
 * are tracked side by side.
 */
using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Editing;

public sealed class StrokeShadowBuffer
{
    public const int TileSize = 64;
    private readonly PixelBuffer _buffer;
    private readonly int _frameIndex;
    /// <summary>
    /// Keyed by tile coordinates. An entry exists only for tiles touched so far, and its Before
    /// arrays are never updated, so they keep the state from before the first write.
    /// </summary>
    private readonly Dictionary<(int tx, int ty), ShadowEntry> _shadow = new();

    public StrokeShadowBuffer(DotLayer layer, int frameIndex)
    {
        _frameIndex = frameIndex;
        // GetOrCreate gives a stroke on a frame with no cel a new cel, and every snapshot refers
        // to this one buffer.
        _buffer = layer.Cels.GetOrCreate(frameIndex);
    }

    public void BeforeWrite(int dx, int dy)
    {
        // Integer division maps a pixel to its tile: x 130 falls in tile column 2 (pixels
        // 128..191).
        var key = (dx / TileSize, dy / TileSize);
        // Only the first write to a tile is captured, so later writes cannot overwrite the
        // pre-stroke snapshot.
        if (_shadow.ContainsKey(key)) return;
        var rect = TileRect(key.Item1, key.Item2);
        _shadow[key] = new ShadowEntry(rect, Capture(rect), CaptureWork(rect));
    }

    public void Write(int dx, int dy, byte value, byte work = 0)
    {
        // Snapshots before mutating, so writes made through this method are always captured. The
        // work value defaults to 0, which clears any work mark.
        BeforeWrite(dx, dy);
        _buffer[dx, dy] = value;
        _buffer.SetWork(dx, dy, work);
    }

    public byte GetOriginalValue(int dx, int dy)
    {
        var key = (dx / TileSize, dy / TileSize);
        // For a touched tile the value comes from the snapshot, stored row-major within the
        // clipped tile rect. An untouched pixel has not been modified, so the live buffer still
        // holds its original.
        if (_shadow.TryGetValue(key, out var e))
        {
            var lx = dx - e.Rect.Left;
            var ly = dy - e.Rect.Top;
            return e.Before[ly * e.Rect.Width + lx];
        }
        return _buffer[dx, dy];
    }

    public byte GetOriginalWork(int dx, int dy)
    {
        var key = (dx / TileSize, dy / TileSize);
        if (_shadow.TryGetValue(key, out var e))
        {
            if (e.BeforeWork is not { } w) return 0;
            var lx = dx - e.Rect.Left;
            var ly = dy - e.Rect.Top;
            return w[ly * e.Rect.Width + lx];
        }
        return _buffer.GetWork(dx, dy);
    }

    public PixelTileDiffCommand? EndStroke(string label, Guid layerId)
    {
        List<TileDiff>? diffs = null;
        foreach (var (key, e) in _shadow)
        {
            var after = Capture(e.Rect);
            var afterWork = CaptureWork(e.Rect);
            var valueChanged = !e.Before.AsSpan().SequenceEqual(after);
            var workChanged = !WorkEquals(e.BeforeWork, afterWork);
            // Tiles that were touched but ended unchanged produce no diff.
            if (valueChanged || workChanged)
            {
                diffs ??= new List<TileDiff>();
                // When work changed, a missing work plane on either side is replaced by zeros so
                // both arrays are present. Otherwise work is left out of the diff.
                diffs.Add(workChanged
                    ? new TileDiff(key.Item1, key.Item2, e.Rect, e.Before, after,
                        e.BeforeWork ?? ZeroWork(e.Rect), afterWork ?? ZeroWork(e.Rect))
                    : new TileDiff(key.Item1, key.Item2, e.Rect, e.Before, after, null, null));
            }
        }
        // Returns null when nothing changed, so no empty command is produced.
        if (diffs is null || diffs.Count == 0) return null;
        return new PixelTileDiffCommand(label, layerId, _frameIndex, diffs);
    }

    private RectI TileRect(int tileX, int tileY)
    {
        var canvas = new RectI(0, 0, _buffer.Width, _buffer.Height);
        var raw = new RectI(tileX * TileSize, tileY * TileSize, TileSize, TileSize);
        // Edge tiles are clipped to the canvas. On a 100-pixel-wide canvas, tile column 1 spans
        // 64..99 with width 36, so captured arrays are not always 64×64.
        return raw.Intersect(canvas);
    }

    private byte[] Capture(RectI rect)
    {
        var buf = new byte[rect.Width * rect.Height];
        for (var y = 0; y < rect.Height; y++)
        {
            var src = (rect.Top + y) * _buffer.Width + rect.Left;
            var dst = y * rect.Width;
            Array.Copy(_buffer.Data, src, buf, dst, rect.Width);
        }
        return buf;
    }

    private byte[]? CaptureWork(RectI rect)
    {
        var work = _buffer.Work;
        if (work is null) return null;
        var buf = new byte[rect.Width * rect.Height];
        for (var y = 0; y < rect.Height; y++)
        {
            var src = (rect.Top + y) * _buffer.Width + rect.Left;
            var dst = y * rect.Width;
            Array.Copy(work, src, buf, dst, rect.Width);
        }
        return buf;
    }

    private static bool WorkEquals(byte[]? left, byte[]? right)
    {
        if (left is null && right is null) return true;
        if (left is not null && right is not null) return left.AsSpan().SequenceEqual(right);
        // A missing work plane counts as all zeros, so null compared with an all-zero array is
        // treated as equal.
        byte[] nonNull = (left ?? right)!;
        foreach (var b in nonNull) if (b != 0) return false;
        return true;
    }

    private static byte[] ZeroWork(RectI rect) => new byte[rect.Width * rect.Height];

    private readonly record struct ShadowEntry(RectI Rect, byte[] Before, byte[]? BeforeWork);
}
