/*
 * Keeps per-layer overflow pixels in buffers three canvases wide and tall, addressed by
 * canvas-relative coordinates shifted by one canvas size. Read and Write both call
 * EnsureCanvasSize first, which drops every buffer whenever the size changes. Write allocates a
 * layer's buffer on first use and records each layer that received a non-pass-through value, which
 * MayHaveOverflow then reports.
 */
using System.Collections.Generic;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Floating;

/// <summary>
/// Keeps pixels of a lifted selection that may overflow the canvas (FR-EDIT-17.1).
/// The coordinate system spans the canvas extended by one canvas in every direction;
/// pixels moved beyond that region are discarded.
/// </summary>
public sealed class LayerOverflowStore
{
    private readonly Dictionary<Guid, PixelBuffer> _buffers = new();
    /// <summary>
    /// A layer stays here even if its pixels are later written back to pass-through; only a canvas
    /// size change clears it.
    /// </summary>
    private readonly HashSet<Guid> _touchedLayers = new();
    private int _canvasWidth;
    private int _canvasHeight;

    /// <summary>
    /// The canvas bounds translated by -canvasSize, covering the extended overflow region.
    /// </summary>
    public static RectI ExtendedBounds(int canvasWidth, int canvasHeight)
        => new(-canvasWidth, -canvasHeight, canvasWidth * 3, canvasHeight * 3);

    public bool MayHaveOverflow(Guid layerId) => _touchedLayers.Contains(layerId);

    public byte Read(Guid layerId, int canvasWidth, int canvasHeight, int dx, int dy,
        byte passThroughIndex = 255)
    {
        EnsureCanvasSize(canvasWidth, canvasHeight);
        if (!_buffers.TryGetValue(layerId, out var buffer))
            return passThroughIndex;

        if (!TryToLocal(dx, dy, out var lx, out var ly))
            return passThroughIndex;

        return buffer[lx, ly];
    }

    public void Write(Guid layerId, int canvasWidth, int canvasHeight, int dx, int dy, byte value,
        byte passThroughIndex = 255)
    {
        EnsureCanvasSize(canvasWidth, canvasHeight);
        if (!TryToLocal(dx, dy, out var lx, out var ly))
            return;

        var buffer = GetOrCreate(layerId, passThroughIndex);
        buffer[lx, ly] = value;
        if (value != passThroughIndex)
            _touchedLayers.Add(layerId);
    }

    private bool TryToLocal(int dx, int dy, out int lx, out int ly)
    {
        // Shifting by one canvas puts the extended region's corner at local zero; on a 16x16
        // canvas, (-16,-16) maps to (0,0) and (31,31) to (47,47), while 32 falls outside.
        lx = dx + _canvasWidth;
        ly = dy + _canvasHeight;
        return lx >= 0 && lx < _canvasWidth * 3 && ly >= 0 && ly < _canvasHeight * 3;
    }

    private PixelBuffer GetOrCreate(Guid layerId, byte passThroughIndex)
    {
        if (!_buffers.TryGetValue(layerId, out var buffer))
        {
            buffer = new PixelBuffer(_canvasWidth * 3, _canvasHeight * 3, passThroughIndex);
            _buffers[layerId] = buffer;
        }
        return buffer;
    }

    private void EnsureCanvasSize(int canvasWidth, int canvasHeight)
    {
        if (_canvasWidth == canvasWidth && _canvasHeight == canvasHeight)
            return;

        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
        // Buffers sized for the old canvas would map coordinates wrongly, so all stored pixels are
        // discarded.
        _buffers.Clear();
        _touchedLayers.Clear();
    }
}
