/*
 * Shared engine for brush tools that write palette indices into the active dot layer's current
 * frame. A press validates the layer and opens a StrokeState whose StrokeShadowBuffer receives
 * every write; each written dot is recorded in TouchedDots so it is written at most once per
 * stroke and can be reverted from its original value. The modifier keys choose a shape mode: line
 * mode adds segments from the last point, while the other modes are rebuilt from the stroke origin
 * on every move by RedrawShape. Release turns the shadow into one PixelTileDiffCommand run through
 * CelWriteExecutor; cancel or deactivation reverts the touched dots instead. Subclasses supply the
 * value for each dot through GetValue.
 */
using System.ComponentModel;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Tools;

/// <summary>
/// Spec 21.3 / 28.8. Paint tool base: holds the shared brush options, stroke state, and the
/// pointer lifecycle. A stroke writes into a <see cref="StrokeShadowBuffer"/> only; the full
/// stroke buffer is turned into one <see cref="PixelTileDiffCommand"/> on pointer-up (spec 21.6).
/// Aborting (cancel / tool-out) reverts the shadow rather than committing a command.
/// </summary>
public abstract class PaintToolBase : IEditTool
{
    /// <summary>
    /// Brush settings shared with the options UI; the properties below read and write through this
    /// object.
    /// </summary>
    private readonly PaintToolOptions _options;

    /// <summary>
    /// Null when no stroke is in progress; move, up and modifier changes do nothing then.
    /// </summary>
    private StrokeState? _stroke;
    /// <summary>
    /// End point of the previous committed stroke, kept across strokes so a click can draw a line
    /// from it.
    /// </summary>
    private PointI? _lastStrokeEnd;
    /// <summary>
    /// Set by an Alt press; routes pointer moves to colour picking until release or abort.
    /// </summary>
    private bool _isTemporaryEyedropper;

    protected PaintToolBase(
        int initialSize = 1,
        bool initialRestrictOverwrite = false,
        int initialOverwriteTargetIndex = 0)
    {
        // The options setters clamp values, so constructor arguments outside 1..64 for size or
        // 0..255 for the index are clamped.
        _options = new PaintToolOptions
        {
            Size = initialSize,
            RestrictOverwrite = initialRestrictOverwrite,
            OverwriteTargetIndex = initialOverwriteTargetIndex,
        };
    }

    public abstract string Id { get; }

    public abstract string DisplayName { get; }

    public ToolCursor Cursor => ToolCursor.Crosshair;

    public IToolOptions Options => _options;

    public int Size
    {
        get => _options.Size;
        set => _options.Size = value;
    }

    public bool RestrictOverwrite
    {
        get => _options.RestrictOverwrite;
        set => _options.RestrictOverwrite = value;
    }

    public int OverwriteTargetIndex
    {
        get => _options.OverwriteTargetIndex;
        set => _options.OverwriteTargetIndex = value;
    }

    /// <summary>The palette index the tool paints at <paramref name="dot"/>; 255 means "not set".</summary>
    protected abstract byte GetValue(ToolContext ctx, PointI dot);

    /// <summary>Allows the tool to prepare its internal state before a line.</summary>
    protected virtual void PrepareLine(ToolContext ctx)
    {
    }

    /// <summary>If true, dots whose value is 255 ("not set") are not written.</summary>
    protected virtual bool SkipWriteWhenUnset => false;

    /// <summary>If true, pressing with Alt (without Shift) picks a color instead of painting.</summary>
    protected virtual bool SupportsAltEyedropper => false;

    public void OnActivated(ToolContext ctx)
    {
    }

    public void OnDeactivating(ToolContext ctx)
    {
        AbortStroke(ctx);
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!e.IsInsideCanvas)
        {
            return;
        }

        if (SupportsAltEyedropper
            && e.Modifiers.HasFlag(ToolModifiers.Alt)
            && !e.Modifiers.HasFlag(ToolModifiers.Shift))
        {
            _isTemporaryEyedropper = true;
            // Modifiers are stripped to None in the forwarded event, so the eyedropper does not
            // see the Alt that triggered it.
            EyedropperTool.Pick(ctx, new ToolPointerEventArgs(e.Dot, e.IsInsideCanvas, ToolModifiers.None, e.Button), EyedropperSource.ActiveLayer);
            return;
        }

        _isTemporaryEyedropper = false;
        if (!TryGetActiveLayer(ctx, out DotLayer? layer, out string reason))
        {
            ctx.Status.ShowMessage(reason);
            return;
        }

        int frame = ctx.Project.ViewState.CurrentFrameIndex;
        // TryGetActiveLayer returned true, so layer is non-null here.
        PixelBuffer buffer = layer!.Cels.GetOrCreate(frame);
        var shadow = new StrokeShadowBuffer(layer, frame);
        // Buffer width and height clip every brush footprint for the rest of the stroke.
        _stroke = new StrokeState(layer, shadow, e.Dot, buffer.Width, buffer.Height);

        var mode = StrokeShapeModeResolver.Resolve(e.Modifiers);
        _stroke.Mode = mode;
        // Drawing on press means a click without movement still paints the brush footprint at that
        // dot.
        DrawShape(ctx, _stroke, _stroke.Origin, e.Dot, mode);
        _stroke.LastPoint = e.Dot;
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_isTemporaryEyedropper)
        {
            EyedropperTool.Pick(ctx, new ToolPointerEventArgs(e.Dot, e.IsInsideCanvas, ToolModifiers.None, e.Button), EyedropperSource.ActiveLayer);
            return;
        }

        if (_stroke is not { } stroke)
        {
            return;
        }

        if (!e.IsInsideCanvas)
        {
            return;
        }

        var mode = StrokeShapeModeResolver.Resolve(e.Modifiers);

        // Switching into line mode from a shape mode reverts the shape drawn so far before the
        // line continues from the last point.
        if (mode == StrokeShapeMode.Line)
        {
            // Entering line mode from a shape mode reverts the shape before the line continues
            // from the last point.
            if (stroke.Mode != StrokeShapeMode.Line)
            {
                RevertTouched(ctx, stroke);
            }

            // Line mode appends a segment from LastPoint; earlier segments stay in place.
            DrawShape(ctx, stroke, stroke.LastPoint, e.Dot, mode);
        }
        else
        {
            // Shape modes rebuild the shape from the origin to the current dot.
            RedrawShape(ctx, stroke, stroke.Origin, e.Dot, mode);
        }

        stroke.Mode = mode;
        stroke.LastPoint = e.Dot;
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_isTemporaryEyedropper)
        {
            _isTemporaryEyedropper = false;
            return;
        }

        if (_stroke is not { } stroke)
        {
            return;
        }

        // Clearing first means the stroke is finished even if committing the command throws.
        _stroke = null;

        // A line stroke that never left its origin draws a line from the previous stroke's
        // end point to the origin.
        bool repeatPrevious = stroke.Mode == StrokeShapeMode.Line
            && stroke.LastPoint == stroke.Origin
            && _lastStrokeEnd is PointI prevEnd;
        if (repeatPrevious)
        {
            RedrawShape(ctx, stroke, _lastStrokeEnd!.Value, stroke.Origin, StrokeShapeMode.Line);
        }

        PixelTileDiffCommand command = stroke.Shadow.EndStroke(DisplayName, stroke.Layer.Id);
        CelWriteExecutor.Execute(ctx.Undo, stroke.Layer, command);

        // For shape modes this is the last pointer position, not necessarily the end of the drawn
        // shape.
        _lastStrokeEnd = stroke.LastPoint;
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
        if (_stroke is not { } stroke)
        {
            return;
        }

        // Lets a key press change the shape while the pointer is still, using the last pointer
        // position.
        var newMode = StrokeShapeModeResolver.Resolve(modifiers);
        if (newMode == stroke.Mode)
        {
            return;
        }

        // Switching into line mode reverts the current shape; other modes rebuild it.
        if (newMode == StrokeShapeMode.Line)
        {
            RevertTouched(ctx, stroke);
            // A zero-length line at LastPoint restarts line mode there with one footprint.
            DrawShape(ctx, stroke, stroke.LastPoint, stroke.LastPoint, newMode);
        }
        else
        {
            RedrawShape(ctx, stroke, stroke.Origin, stroke.LastPoint, newMode);
        }

        stroke.Mode = newMode;
    }

    public void OnCancel(ToolContext ctx)
    {
        AbortStroke(ctx);
    }

    public void OnCommit(ToolContext ctx)
    {
        // Nothing pending to commit — the command is emitted on pointer-up.
    }

    private void AbortStroke(ToolContext ctx)
    {
        _isTemporaryEyedropper = false;

        if (_stroke is not { } stroke)
        {
            return;
        }

        _stroke = null;
        // Writes original values back for every dot the stroke touched; no command is produced.
        RevertTouched(ctx, stroke);
    }

    /// <summary>Draws the shape between from and to with the brush, adding to the stroke.</summary>
    private void DrawShape(ToolContext ctx, StrokeState stroke, PointI from, PointI to, StrokeShapeMode mode)
    {
        PrepareLine(ctx);
        int size = Size;
        // Footprint starts offset dots up-left of the centre: size 3 gives offset 1 and covers
        // x-1..x+1; size 4 also gives offset 1 and covers x-1..x+2.
        int offset = (size - 1) / 2;
        RectI changed = RectI.Empty;
        bool restrict = RestrictOverwrite;
        byte target = (byte)OverwriteTargetIndex;
        // An empty selection is treated as no selection, so painting is unrestricted.
        var selection = ctx.Project.Selection is { IsEmpty: false } selectionMask ? selectionMask : null;

        IEnumerable<PointI> shapePoints = mode switch
        {
            StrokeShapeMode.AxisLine => LineRasterizer.Rasterize(from, ResolveAxisEnd(from, to)),
            StrokeShapeMode.Circle
            or StrokeShapeMode.CircleFill => EllipseRasterizer.RasterizeOutline(ResolveBounds(ctx, from, to, mode)),
            _ => LineRasterizer.Rasterize(from, to),
        };

        foreach (PointI point in shapePoints)
        {
            ApplyBrushAt(ctx, stroke, point, size, restrict, target, selection);
            // The union uses the unclipped footprint, so the notified rectangle may reach past the
            // canvas edges.
            changed = changed.Union(new RectI(point.X - offset, point.Y - offset, size, size));
        }

        if (!changed.IsEmpty)
        {
            ctx.NotifyPixelsChanged(stroke.Layer.Id, changed);
        }
    }

    /// <summary>
    /// Spec 28.8.6. Rebuilds the stroke as the given shape: dots no longer covered are restored
    /// to their original values, newly covered dots are written, and dots still covered are kept.
    /// </summary>
    private void RedrawShape(ToolContext ctx, StrokeState stroke, PointI from, PointI to, StrokeShapeMode mode)
    {
        PrepareLine(ctx);
        int size = Size;
        int offset = (size - 1) / 2;
        bool restrict = RestrictOverwrite;
        byte target = (byte)OverwriteTargetIndex;
        var selection = ctx.Project.Selection is { IsEmpty: false } selectionMask ? selectionMask : null;

        // Scratch set owned by the stroke and cleared on each redraw; it ends up holding every
        // in-canvas brush dot of the new shape.
        HashSet<PointI> shapeBuffer = stroke.ShapeBuffer;
        shapeBuffer.Clear();
        IEnumerable<PointI> shapePoints = mode switch
        {
            StrokeShapeMode.AxisLine => LineRasterizer.Rasterize(from, ResolveAxisEnd(from, to)),
            StrokeShapeMode.Circle
            or StrokeShapeMode.CircleFill => EllipseRasterizer.RasterizeOutline(ResolveBounds(ctx, from, to, mode)),
            _ => LineRasterizer.Rasterize(from, to),
        };
        foreach (PointI point in shapePoints)
        {
            // No selection, restrict or unset filtering here, so the set is the full footprint
            // coverage.
            ExpandBrushBounds(shapeBuffer, point, size, offset, stroke.Width, stroke.Height);
        }

        RectI changed = RectI.Empty;

        // Dots drawn by the previous shape but outside the new one get their original value back.
        foreach (PointI shadowDot in stroke.TouchedDots)
        {
            if (!shapeBuffer.Contains(shadowDot))
            {
                byte original = stroke.Shadow.GetOriginalValue(shadowDot.X, shadowDot.Y);
                stroke.Shadow.Write(shadowDot.X, shadowDot.Y, original);
                changed = changed.Union(new RectI(shadowDot.X, shadowDot.Y, 1, 1));
            }
        }

        foreach (PointI desired in shapeBuffer)
        {
            // Dots already in the stroke keep their current value and GetValue is not asked again
            // for them.
            if (stroke.TouchedDots.Contains(desired))
            {
                continue;
            }

            // New dots go through the same selection, restrict and unset filters as ApplyBrushAt.
            if (selection is not null && !selection.Contains(desired.X, desired.Y))
            {
                continue;
            }

            if (restrict && stroke.Shadow.GetOriginalValue(desired.X, desired.Y) != target)
            {
                continue;
            }

            byte value = GetValue(ctx, desired);
            if (SkipWriteWhenUnset && value == 255)
            {
                continue;
            }

            stroke.Shadow.Write(desired.X, desired.Y, value);
            changed = changed.Union(new RectI(desired.X, desired.Y, 1, 1));
        }

        // TouchedDots becomes the whole footprint set, including dots the filters skipped;
        // reverting such a dot later writes back its original value.
        stroke.TouchedDots.Clear();
        foreach (PointI dot in shapeBuffer)
        {
            stroke.TouchedDots.Add(dot);
        }

        if (!changed.IsEmpty)
        {
            ctx.NotifyPixelsChanged(stroke.Layer.Id, changed);
        }
    }

    private static void ExpandBrushBounds(
        HashSet<PointI> target,
        PointI center,
        int size,
        int offset,
        int width,
        int height)
    {
        int startX = center.X - offset;
        int startY = center.Y - offset;
        for (int dy = 0; dy < size; dy++)
        {
            int py = startY + dy;
            if (py < 0 || py >= height)
            {
                continue;
            }

            for (int dx = 0; dx < size; dx++)
            {
                int px = startX + dx;
                if (px < 0 || px >= width)
                {
                    continue;
                }

                target.Add(new PointI(px, py));
            }
        }
    }

    /// <summary>
    /// Snaps to the dominant axis, e.g. from (0,0) to (3,5): |3| &lt; |5| gives (0,5), a vertical
    /// line. Equal deltas give a horizontal line.
    /// </summary>
    private static PointI ResolveAxisEnd(PointI from, PointI to)
    {
        int dx = to.X - from.X;
        int dy = to.Y - from.Y;
        return Math.Abs(dx) < Math.Abs(dy)
            ? new PointI(from.X, to.Y)
            : new PointI(to.X, from.Y);
    }

    /// <summary>
    /// Circle mode forces a square in display space: the larger display-scaled delta becomes the
    /// radius, then it is converted back to dots per axis with a minimum of 1 and the drag
    /// direction's sign. With both scales 1, from (0,0) to (3,-5) gives corner (5,-5) and a 6x6
    /// rectangle at top -5. Other modes use the plain drag rectangle.
    /// </summary>
    private static RectI ResolveBounds(ToolContext ctx, PointI from, PointI to, StrokeShapeMode mode)
    {
        if (mode != StrokeShapeMode.Circle)
        {
            return RectFromPoints(from, to);
        }

        var aspect = AspectMetrics.For(ctx.Project.DotAspect);
        int dotDx = to.X - from.X;
        int dotDy = to.Y - from.Y;
        double radiusDisplay = Math.Max(Math.Abs(dotDx) * aspect.DisplayScaleX, Math.Abs(dotDy) * aspect.DisplayScaleY);
        int squareDotDx = Math.Max(1, (int)Math.Round(radiusDisplay / aspect.DisplayScaleX, MidpointRounding.AwayFromZero));
        int squareDotDy = Math.Max(1, (int)Math.Round(radiusDisplay / aspect.DisplayScaleY, MidpointRounding.AwayFromZero));
        int signX = dotDx < 0 ? -1 : 1;
        int signY = dotDy < 0 ? -1 : 1;
        var corner2 = new PointI(from.X + (signX * squareDotDx), from.Y + (signY * squareDotDy));
        return RectFromPoints(from, corner2);
    }

    /// <summary>
    /// Both corners are inclusive: (0,0) and (3,2) give a 4x3 rectangle.
    /// </summary>
    private static RectI RectFromPoints(PointI a, PointI b)
    {
        int left = Math.Min(a.X, b.X);
        int top = Math.Min(a.Y, b.Y);
        int width = Math.Abs(b.X - a.X) + 1;
        int height = Math.Abs(b.Y - a.Y) + 1;
        return new RectI(left, top, width, height);
    }

    /// <summary>
    /// Apply one brush footprint at <paramref name="center"/>. Each layer dot is touched at most
    /// once per stroke.
    /// </summary>
    private void ApplyBrushAt(
        ToolContext ctx,
        StrokeState stroke,
        PointI center,
        int size,
        bool restrict,
        byte target,
        ISelectionMask? selection)
    {
        int offset = (size - 1) / 2;
        int startX = center.X - offset;
        int startY = center.Y - offset;

        for (int dy = 0; dy < size; dy++)
        {
            int py = startY + dy;
            if (py < 0 || py >= stroke.Height)
            {
                continue;
            }

            for (int dx = 0; dx < size; dx++)
            {
                int px = startX + dx;
                if (px < 0 || px >= stroke.Width)
                {
                    continue;
                }

                if (selection is not null && !selection.Contains(px, py))
                {
                    continue;
                }

                if (restrict && stroke.Shadow.GetOriginalValue(px, py) != target)
                {
                    continue;
                }

                var point = new PointI(px, py);
                // The dot is recorded after the selection and restrict checks but before the unset
                // check, so an unset dot is marked touched and is not retried for the rest of this
                // stroke.
                if (!stroke.TouchedDots.Add(point))
                {
                    continue;
                }

                byte value = GetValue(ctx, point);
                if (SkipWriteWhenUnset && value == 255)
                {
                    continue;
                }

                stroke.Shadow.Write(px, py, value);
            }
        }
    }

    private static void RevertTouched(ToolContext ctx, StrokeState stroke)
    {
        // Returning early avoids a pixel notification with an empty rectangle.
        if (stroke.TouchedDots.Count == 0)
        {
            return;
        }

        RectI changed = RectI.Empty;
        foreach (PointI dot in stroke.TouchedDots)
        {
            byte original = stroke.Shadow.GetOriginalValue(dot.X, dot.Y);
            stroke.Shadow.Write(dot.X, dot.Y, original);
            changed = changed.Union(new RectI(dot.X, dot.Y, 1, 1));
        }

        stroke.TouchedDots.Clear();
        ctx.NotifyPixelsChanged(stroke.Layer.Id, changed);
    }

    private static bool TryGetActiveLayer(ToolContext ctx, out DotLayer? layer, out string reason)
    {
        LayerNode? node = ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId);
        if (node is not DotLayer dotLayer)
        {
            layer = null;
            reason = "ドットレイヤーを選択してください。";
            return false;
        }

        if (!dotLayer.IsVisible)
        {
            layer = null;
            reason = "レイヤーが非表示のため描画できません。";
            return false;
        }

        if (dotLayer.IsLocked)
        {
            layer = null;
            reason = "レイヤーがロックされているため描画できません。";
            return false;
        }

        layer = dotLayer;
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Per-stroke state. LastPoint starts at the origin; TouchedDots holds every dot the stroke
    /// owns and ShapeBuffer is RedrawShape's scratch set.
    /// </summary>
    private sealed class StrokeState(DotLayer layer, StrokeShadowBuffer shadow, PointI origin, int width, int height)
    {
        public DotLayer Layer { get; } = layer;

        public StrokeShadowBuffer Shadow { get; } = shadow;

        public int Width { get; } = width;

        public int Height { get; } = height;

        public PointI Origin { get; } = origin;

        public PointI LastPoint { get; set; } = origin;

        public StrokeShapeMode Mode { get; set; }

        public HashSet<PointI> TouchedDots { get; } = [];

        public HashSet<PointI> ShapeBuffer { get; } = [];
    }
}

/// <summary>
/// Spec 21.3. Pen/eraser shared options: brush size (1..64), overwrite-restrict toggle,
/// and a palette index that restricts writes to existing pixels of that index.
/// </summary>
public sealed class PaintToolOptions : IToolOptions, INotifyPropertyChanged
{
    private bool _restrictOverwrite;
    private int _overwriteTargetIndex;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Values are clamped to 1..64 (0 becomes 1, 100 becomes 64), and no event is raised when the
    /// clamped value equals the current one.
    /// </summary>
    public int Size
    {
        get => _size;
        set
        {
            int clamped = Math.Clamp(value, 1, 64);
            if (_size == clamped)
            {
                return;
            }

            _size = clamped;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Size)));
        }
    }

    /// <summary>
    /// Starts at 1, the lowest size the setter allows.
    /// </summary>
    private int _size = 1;

    public bool RestrictOverwrite
    {
        get => _restrictOverwrite;
        set
        {
            if (_restrictOverwrite == value)
            {
                return;
            }

            _restrictOverwrite = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RestrictOverwrite)));
        }
    }

    public int OverwriteTargetIndex
    {
        get => _overwriteTargetIndex;
        set
        {
            // Clamping to 0..255 keeps the byte cast in DrawShape and RedrawShape in range.
            int clamped = Math.Clamp(value, 0, 255);
            if (_overwriteTargetIndex == clamped)
            {
                return;
            }

            _overwriteTargetIndex = clamped;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverwriteTargetIndex)));
        }
    }
}
