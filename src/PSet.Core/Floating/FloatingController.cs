/*
 * Lifts a rectangle of a layer cel, or a caller-supplied pixel block, into one floating piece. It
 * keeps the piece while the piece is moved, flipped or scaled. It then either stamps the piece
 * back through a shadow buffer whose stroke becomes an undo command, or writes it back at its
 * origin. A Begin method must run first, and only one piece can float at a time; Commit and Cancel
 * both end by dropping the target layer, shadow and piece. Cells that land off the canvas go to a
 * LayerOverflowStore keyed by layer id, so they can be lifted again while the canvas size stays
 * the same. Each pixel's index value and its second work-plane value move together at every step.
 */
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Floating;

public sealed class FloatingController
{
    /// <summary>
    /// Not reset by Clear, so cells parked past the canvas edge outlive each float and can be
    /// picked up by a later BeginFromLayer.
    /// </summary>
    private readonly LayerOverflowStore _overflow = new();
    /// <summary>
    /// Set by both Begin methods and nulled by Clear; Commit and Cancel act only while it and
    /// _targetLayer are set.
    /// </summary>
    private StrokeShadowBuffer? _shadow;
    private DotLayer? _targetLayer;
    private int _frameIndex;
    /// <summary>
    /// The index that counts as empty: lifting leaves it behind, and WriteTransformed skips source
    /// cells holding it whose work value is 0.
    /// </summary>
    private byte _passThroughIndex = PixelBuffer.TransparentIndex;

    public FloatingContent? Current { get; private set; }
    public bool IsFloating => Current is not null;

    /// <summary>
    /// Turns true after a non-empty write to the overflow for that layer and stays true after those
    /// cells are emptied again; only a canvas size change in the store resets it.
    /// </summary>
    public bool HasRetainedOverflow(Guid layerId) => _overflow.MayHaveOverflow(layerId);

    /// <summary>
    /// Copies every cell of rect into the piece, but empties only selected cells in the source,
    /// which are all cells when selection is null: inside the canvas through the shadow, outside it
    /// through the overflow. Unselected cells are still copied and are then masked out at commit.
    /// </summary>
    public FloatingContent BeginFromLayer(DotLayer layer, int frameIndex, RectI rect, bool tracksSelection = false, byte passThroughIndex = PixelBuffer.TransparentIndex, ISelectionMask? selection = null)
    {
        RequireNotFloating();
        // Throws before anything is read or written, so the controller stays not floating.
        if (rect.IsEmpty) throw new ArgumentException("空の範囲は浮遊状態にできません。", nameof(rect));
        PixelBuffer buffer = layer.Cels.GetOrCreate(frameIndex);
        var shadow = new StrokeShadowBuffer(layer, frameIndex);
        var pixels = new byte[rect.Width * rect.Height];
        byte[]? work = null;
        bool hasWork = buffer.HasWork;
        var bounds = new RectI(0, 0, buffer.Width, buffer.Height);
        // The mask is in piece-local order, while selection.Contains below takes canvas
        // coordinates.
        bool[]? fullMask = selection is null ? null : new bool[rect.Width * rect.Height];
        bool hasHole = false;
        for (int y = 0; y < rect.Height; y++)
        {
            for (int x = 0; x < rect.Width; x++)
            {
                int dx = rect.Left + x;
                int dy = rect.Top + y;
                int i = y * rect.Width + x;
                bool selected = selection is null || selection.Contains(dx, dy);
                byte value;
                byte workValue;
                if (bounds.Contains(dx, dy))
                {
                    value = buffer[dx, dy];
                    // With no work plane on the cel, every work value reads as 0.
                    workValue = hasWork ? buffer.GetWork(dx, dy) : (byte)0;
                    if (selected)
                    {
                        shadow.Write(dx, dy, passThroughIndex, 0);
                    }
                }
                else
                {
                    // Outside the canvas, values come from the overflow; cells never stored read
                    // as passThroughIndex and work 0.
                    value = _overflow.Read(layer.Id, buffer.Width, buffer.Height, dx, dy, passThroughIndex);
                    workValue = _overflow.ReadWork(layer.Id, buffer.Width, buffer.Height, dx, dy);
                    if (selected)
                    {
                        // Writing passThroughIndex with work 0 empties the parked cell without
                        // marking the layer as having overflow.
                        _overflow.Write(layer.Id, buffer.Width, buffer.Height, dx, dy, passThroughIndex, passThroughIndex);
                    }
                }
                pixels[i] = value;
                if (workValue != 0)
                {
                    // Allocated on the first nonzero work value only, so Work stays null for
                    // pieces without work data.
                    work ??= new byte[rect.Width * rect.Height];
                    work[i] = workValue;
                }
                if (fullMask is not null)
                {
                    fullMask[i] = selected;
                    if (!selected) hasHole = true;
                }
            }
        }
        // A selection covering every cell needs no mask, so WriteTransformed skips the per-cell
        // check.
        if (!hasHole)
        {
            fullMask = null;
        }
        var transform = new Transform2D { OffsetX = rect.X, OffsetY = rect.Y };
        var content = new FloatingContent(
            pixels,
            rect.Width,
            rect.Height,
            transform,
            layer.Id,
            rect,
            tracksSelection,
            fullMask,
            selection,
            work);
        _shadow = shadow;
        _targetLayer = layer;
        _frameIndex = frameIndex;
        _passThroughIndex = passThroughIndex;
        Current = content;
        return content;
    }

    /// <summary>
    /// Floats pixels that do not come from the layer, so the layer is untouched before Commit, and
    /// Cancel just drops them since there is no origin rect. The array is passed on as given, with
    /// no mask or selection.
    /// </summary>
    public FloatingContent BeginFromPixels(DotLayer targetLayer, int frameIndex, byte[] pixels, int width, int height, double offsetX, double offsetY, byte passThroughIndex = PixelBuffer.TransparentIndex, byte[]? work = null)
    {
        RequireNotFloating();
        var transform = new Transform2D { OffsetX = offsetX, OffsetY = offsetY };
        var content = new FloatingContent(pixels, width, height, transform, targetLayer.Id, null, false, null, null, work);
        _shadow = new StrokeShadowBuffer(targetLayer, frameIndex);
        _targetLayer = targetLayer;
        _frameIndex = frameIndex;
        _passThroughIndex = passThroughIndex;
        Current = content;
        return content;
    }

    /// <param name="selectionAfter">移動のあとの有効な選択。</param>
    public (Guid LayerId, RectI Bounds)? Commit(UndoStack undo, ISelectionMask? selectionAfter = null)
    {
        if (Current is not { } content || _shadow is not { } shadow || _targetLayer is not { } layer)
        {
            return null;
        }

        var buffer = layer.Cels.GetOrCreate(_frameIndex);
        WriteTransformed(shadow, buffer, content, layer.Id);
        var bounds = content.GetDestinationBounds();
        RectI changed = content.OriginRect is { } origin ? origin.Union(bounds) : bounds;

        var command = shadow.EndStroke("浮遊コンテンツの確定", layer.Id);
        var layerId = layer.Id;
        var tracksSelection = content.TracksSelection;
        var selectionBefore = content.SelectionBefore;
        // State is dropped before the command runs, so IsFloating is already false during
        // execution.
        Clear();

        // When EndStroke yields no command, nothing reaches the undo stack, but the changed area
        // is still returned.
        if (command is not null)
        {
            // Only pieces lifted with tracksSelection pair the pixel command with the selection
            // before lifting and selectionAfter.
            IEditCommand final = tracksSelection
                ? new FloatingCommitCommand(command, selectionBefore, selectionAfter)
                : command;
            CelWriteExecutor.Execute(undo, layer, final);
        }

        return (layerId, changed);
    }

    /// <summary>
    /// Writes the untransformed pixels back over their origin rect, unselected cells included,
    /// which puts back the values they already had. EndStroke is never called, so nothing goes to
    /// the undo stack. Pieces without an origin are simply dropped.
    /// </summary>
    public void Cancel()
    {
        if (Current is { } content && content.OriginRect is { } origin && _shadow is not null && _targetLayer is not null)
        {
            var targetBuffer = _targetLayer.Cels.GetOrCreate(_frameIndex);
            var bounds = new RectI(0, 0, targetBuffer.Width, targetBuffer.Height);
            for (int y = 0; y < content.Height; y++)
            {
                int dy = origin.Top + y;
                for (int x = 0; x < content.Width; x++)
                {
                    int dx = origin.Left + x;
                    byte value = content.Pixels[y * content.Width + x];
                    byte work = content.Work is null ? (byte)0 : content.Work[y * content.Width + x];
                    if (bounds.Contains(dx, dy))
                    {
                        _shadow.Write(dx, dy, value, work);
                    }
                    else
                    {
                        _overflow.Write(
                            _targetLayer.Id,
                            targetBuffer.Width,
                            targetBuffer.Height,
                            dx,
                            dy,
                            value,
                            _passThroughIndex,
                            work);
                    }
                }
            }
        }

        Clear();
    }

    private void RequireNotFloating()
    {
        if (IsFloating) throw new InvalidOperationException("既に浮遊コンテンツが存在します。先に確定または取り消してください。");
    }

    /// <summary>
    /// _frameIndex and _passThroughIndex are kept until the next Begin overwrites them.
    /// </summary>
    private void Clear()
    {
        Current = null;
        _shadow = null;
        _targetLayer = null;
    }

    /// <summary>
    /// Uses nearest-neighbour sampling: each destination cell maps back to a source cell by integer
    /// division, and then the cell is mirrored when the scale is negative. For example, width 4
    /// stretched to 8 maps x = 5 to 5*4/8 = 2, and mirroring turns that into 4-1-2 = 1.
    /// </summary>
    private void WriteTransformed(StrokeShadowBuffer shadow, PixelBuffer buffer, FloatingContent content, Guid layerId)
    {
        Transform2D transform = content.Transform;
        RectI bounds = content.GetDestinationBounds();
        bool mirrorHorizontal = transform.ScaleX < 0;
        bool mirrorVertical = transform.ScaleY < 0;
        bool[]? mask = content.Mask;
        byte[]? work = content.Work;
        for (int y = 0; y < bounds.Height; y++)
        {
            int dy = bounds.Y + y;
            bool insideY = dy >= 0 && dy < buffer.Height;
            // With height 3 drawn into 6 rows, rows 0-1 read source 0, rows 2-3 read 1 and rows
            // 4-5 read 2.
            int sourceY = y * content.Height / bounds.Height;
            if (mirrorVertical) sourceY = content.Height - 1 - sourceY;
            for (int x = 0; x < bounds.Width; x++)
            {
                int dx = bounds.X + x;
                int sourceX = x * content.Width / bounds.Width;
                if (mirrorHorizontal) sourceX = content.Width - 1 - sourceX;
                int i = sourceY * content.Width + sourceX;
                // Masked-out cells were never emptied at lift time, so skipping them leaves the
                // layer's own pixels there.
                if (mask is not null && !mask[i])
                {
                    continue;
                }
                byte value = content.Pixels[i];
                byte workValue = work is null ? (byte)0 : work[i];
                // Empty cells are skipped so the piece does not wipe what lies beneath it.
                if (value == _passThroughIndex && workValue == 0)
                {
                    continue;
                }
                if (insideY && dx >= 0 && dx < buffer.Width)
                {
                    shadow.Write(dx, dy, value, workValue);
                }
                else
                {
                    // Cells beyond the extended area are dropped silently by the store.
                    _overflow.Write(layerId, buffer.Width, buffer.Height, dx, dy, value, _passThroughIndex, workValue);
                }
            }
        }
    }
}

/// <summary>
/// キャンバス矩形を越える浮遊コンテンツの移動先を保持する。
/// 保持する範囲はキャンバス矩形と接する八方の8枚とキャンバス矩形内部に限る。
/// 拡張矩形の左上を原点にした拡張座標を公開しない。
/// 単位はすべてドット。
/// <para>
/// キャンバス矩形の左上を原点とした座標は、呼出し側でキャンバス幅と高さを与えて
/// 拡張矩形内の局所座標に写像する。
/// </para>
/// </summary>
public sealed class LayerOverflowStore
{
    /// <summary>
    /// One buffer per layer, three canvas widths by three heights, created on the first write.
    /// </summary>
    private readonly Dictionary<Guid, PixelBuffer> _buffers = [];
    /// <summary>
    /// Only grows until the canvas size changes.
    /// </summary>
    private readonly HashSet<Guid> _touchedLayers = [];
    private int _canvasWidth;
    private int _canvasHeight;

    /// <summary>
    /// A 16x8 canvas gives (-16, -8, 48, 24), the same area TryToLocal accepts.
    /// </summary>
    public static RectI ExtendedBounds(int canvasWidth, int canvasHeight) =>
        new(-canvasWidth, -canvasHeight, canvasWidth * 3, canvasHeight * 3);

    /// <summary>退避情報が一度でも登録されたレイヤーか。</summary>
    public bool MayHaveOverflow(Guid layerId) => _touchedLayers.Contains(layerId);

    /// <summary>
    /// A call with a different canvas size first wipes every stored layer, so the read then returns
    /// passThroughIndex.
    /// </summary>
    public byte Read(Guid layerId, int canvasWidth, int canvasHeight, int dx, int dy, byte passThroughIndex = PixelBuffer.TransparentIndex)
    {
        EnsureCanvasSize(canvasWidth, canvasHeight);
        if (!_buffers.TryGetValue(layerId, out var buffer))
        {
            return passThroughIndex;
        }

        return TryToLocal(dx, dy, out int lx, out int ly) ? buffer[lx, ly] : passThroughIndex;
    }

    /// <summary>
    /// Returns 0 when the layer has no buffer or the point is outside the extended area.
    /// </summary>
    public byte ReadWork(Guid layerId, int canvasWidth, int canvasHeight, int dx, int dy)
    {
        EnsureCanvasSize(canvasWidth, canvasHeight);
        if (!_buffers.TryGetValue(layerId, out var buffer))
        {
            return 0;
        }

        if (!TryToLocal(dx, dy, out int lx, out int ly))
        {
            return 0;
        }
        return buffer.GetWork(lx, ly);
    }

    /// <summary>拡張矩形内の範囲にだけ値を書く。拡張矩形の外は静かに無視する。</summary>
    public void Write(Guid layerId, int canvasWidth, int canvasHeight, int dx, int dy, byte value, byte passThroughIndex = PixelBuffer.TransparentIndex, byte work = 0)
    {
        EnsureCanvasSize(canvasWidth, canvasHeight);
        if (!TryToLocal(dx, dy, out int lx, out int ly))
        {
            return;
        }
        // The buffer's fill value is fixed by the passThroughIndex of the first write for that
        // layer.
        var buffer = GetOrCreate(layerId, passThroughIndex);
        buffer[lx, ly] = value;
        buffer.SetWork(lx, ly, work);
        // Empty writes, such as clears at lift time, store the value but leave MayHaveOverflow
        // unchanged.
        if (value != passThroughIndex || work != 0)
        {
            _touchedLayers.Add(layerId);
        }
    }

    /// <summary>
    /// Shifts by one canvas size. With width 16, dx = -16 maps to 0, dx = 31 to 47, and dx = 32
    /// gives 48, which is rejected.
    /// </summary>
    private bool TryToLocal(int dx, int dy, out int lx, out int ly)
    {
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

    /// <summary>キャンバスサイズが変わったら、古い座標空間を引き継がない。</summary>
    private void EnsureCanvasSize(int canvasWidth, int canvasHeight)
    {
        if (_canvasWidth == canvasWidth && _canvasHeight == canvasHeight)
        {
            return;
        }
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
        // After a resize, MayHaveOverflow is false for every layer.
        _buffers.Clear();
        _touchedLayers.Clear();
    }
}
