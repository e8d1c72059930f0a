using System;
using System.Collections.Generic;
using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Editing;

/// <summary>Every write that goes through the StrokeShadowBuffer is automatically registered for the
/// undo/redo delta without manual bookkeeping: BeforeWrite(dx,dy) snapshots the target pixel's 64px
/// tile on first touch, EndStroke compares every touched tile's current state against its recorded
/// before. Deltas are O(touched tiles), not O(W*H).</summary>
public sealed class StrokeShadowBuffer
{
    public const int TileSize = 64;
    private readonly PixelBuffer _buffer;
    private readonly int _frameIndex;
    private readonly Dictionary<(int TileX, int TileY), ShadowEntry> _shadow = new();

    public StrokeShadowBuffer(DotLayer layer, int frameIndex)
    {
        _frameIndex = frameIndex;
        _buffer = layer.Cels.GetOrCreate(frameIndex);
    }

    // Snapshot the whole tile's existing bytes (clipped to the canvas) on first touch.
    public void BeforeWrite(int dx, int dy)
    {
        // Integer division maps a pixel to its 64px tile, e.g. (130, 10) -> tile (2, 0);
        // coordinates must lie inside the canvas.
        var tileKey = (dx / TileSize, dy / TileSize);
        // First touch wins: later writes to the same tile must not overwrite the pre-stroke
        // snapshot.
        if( _shadow.ContainsKey(tileKey) ) return;

        RectI tileRect = TileRect(tileKey.Item1, tileKey.Item2);
        // Tile rect is clipped to the canvas, e.g. on a 100-wide canvas tile column 1 spans x
        // 64..99, 36 wide.
        _shadow[tileKey] = new ShadowEntry(tileRect, Capture(tileRect));
    }

    /// <summary>Tool engine entry point: any stroke operation records through this — the undo source
    /// of truth is the shadow captured at BeforeWrite time, never the live buffer's current value.</summary>
    public void Write(int dx, int dy, byte value)
    {
        // Snapshot must precede the write, otherwise the tile's "before" would already hold the
        // new value.
        BeforeWrite(dx, dy);
        _buffer[dx, dy] = value;
    }

    public byte GetOriginalValue(int dx, int dy)
    {
        var tileKey = (dx / TileSize, dy / TileSize);
        if( _shadow.TryGetValue(tileKey, out ShadowEntry entry) )
        {
            int localX = dx - entry.Rect.Left;
            int localY = dy - entry.Rect.Top;
            // Clipping trims only the right and bottom edges, so Rect.Left/Top are still the tile
            // origin.
            return entry.Before[localY * entry.Rect.Width + localX];
        }
        // Untouched tile: the live buffer still holds the original value.
        return _buffer[dx, dy];
    }

    /// <summary>End of stroke: builds the undo command from every touched tile that changed, or null when none did.</summary>
    public PixelTileDiffCommand? EndStroke(string label, Guid layerId)
    {
        List<TileDiff>? diffs = null;
        foreach( var ((tileX, tileY), shadow) in _shadow )
        {
            byte[] after = Capture(shadow.Rect);
            if( shadow.Before.AsSpan().SequenceEqual(after) ) continue; // this tile was touched but ended unchanged — no-op entry, skip.
            diffs ??= new List<TileDiff>();
            diffs.Add(new TileDiff(tileX, tileY, shadow.Rect, shadow.Before, after));
        }
        // Returns null rather than an empty command so callers can skip registering undo.
        return diffs is { Count: > 0 } ? new PixelTileDiffCommand(label, layerId, _frameIndex, diffs) : null;
    }

    private RectI TileRect(int tileX, int tileY)
    {
        var canvas = new RectI(0, 0, _buffer.Width, _buffer.Height);
        var raw = new RectI(tileX * TileSize, tileY * TileSize, TileSize, TileSize);
        return raw.Intersect(canvas);
    }

    private byte[] Capture(RectI rect)
    {
        var data = new byte[rect.Width * rect.Height];
        for( int y = 0; y < rect.Height; y++ )
        {
            // Data is row-major with stride Width.
            int srcRow = (rect.Top + y) * _buffer.Width + rect.Left;
            int dstRow = y * rect.Width;
            Array.Copy(_buffer.Data, srcRow, data, dstRow, rect.Width);
        }
        return data;
    }

    private readonly record struct ShadowEntry(RectI Rect, byte[] Before);
}
