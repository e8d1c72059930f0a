/*
 * Paints one stroke per press and release directly into the active dot layer's current cel through
 * a StrokeShadowBuffer, which keeps the pre-stroke values so dots can be restored; on release the
 * buffer's changes become one undo command. Modifier keys pick a shape mode. Free strokes without
 * pixel-perfect stamp the brush along each new segment. Shape modes and pixel-perfect free strokes
 * rebuild the whole dot set on every event and write only the difference from TouchedDots.
 * TouchedDots holds the dots the current stroke covers and is the basis for those diffs, for
 * reverting on a mode switch and for abort. Derived tools supply each dot's value and work role,
 * and can opt into the Alt eyedropper and into skipping the value 255.
 */
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Services;

namespace PSet.Core.Tools;

/// <summary>
/// 点を打つ系ツール（鉛筆・消しゴム）の共通基底。
/// ドラッグ中は <see cref="StrokeShadowBuffer"/> を通してセル本体を直接書き換え、
/// 同時に更新範囲だけを通知する。Undo は 1 ストロークを 1 コマンドとして
/// Up 時に差分から作る <see cref="PixelTileDiffCommand"/>。
/// ツール本体は打つ値と作業ロールの決まり方を差し替えられる。
/// </summary>
public abstract class PaintToolBase : IEditTool
{
    /// <summary>打ち方と上書き制限。ツール生成時の既定値をここから受け取る。</summary>
    private readonly PaintToolOptions _options;

    /// <summary>
    /// Per-stroke state; Width and Height are read from the cel at press and bound every write of
    /// the stroke.
    /// </summary>
    private sealed class StrokeState(DotLayer layer, StrokeShadowBuffer shadow, PointI origin, int width, int height)
    {
        public DotLayer Layer { get; } = layer;
        public StrokeShadowBuffer Shadow { get; } = shadow;
        public int Width { get; } = width;
        public int Height { get; } = height;
        public PointI Origin { get; } = origin;
        /// <summary>
        /// LastPoint starts at the origin, so comparing the two at release detects a stroke that
        /// never moved.
        /// </summary>
        public PointI LastPoint { get; set; } = origin;

        // 形モードの切替時は前モードの軌跡を原本に戻してから描き直す。
        public StrokeShapeMode Mode { get; set; } = StrokeShapeMode.Free;

        /// <summary>このストロークで触ったドット集合。</summary>
        public HashSet<PointI> TouchedDots { get; } = [];

        /// <summary>形プレビュー更新の作業用バッファ（再利用して確保を避ける）。</summary>
        public HashSet<PointI> ShapeBuffer { get; } = [];

        /// <summary>ピクパあり自由線の現在ストローク内頂点列。履歴には保存しない。</summary>
        public List<PointI> FreeCenters { get; } = [];
    }

    /// <summary>
    /// Null whenever no stroke is in progress; move, release and modifier events check it first.
    /// </summary>
    private StrokeState? _stroke;

    /// <summary>直近確定ストロークの終点。直線モードの単打ちで前回終点から線を結ぶのに使う。</summary>
    private PointI? _lastStrokeEnd;

    /// <summary>Alt から始めた一時スポイトが続く間はペン入力を抑止する。キー離しは履歴・状態を増やさない。</summary>
    private bool _isTemporaryEyedropper;

    /// <summary>
    /// Values pass through the option setters, so the size is clamped to 1..64 and the target index
    /// to 0..255.
    /// </summary>
    protected PaintToolBase(int initialSize = 1, bool initialRestrictOverwrite = false, int initialOverwriteTargetIndex = 0,
        bool initialPixelPerfect = true)
    {
        // ペンと消しゴムで幅と上書き制限の状態を別々に持つ。
        _options = new PaintToolOptions
        {
            Size = initialSize,
            RestrictOverwrite = initialRestrictOverwrite,
            OverwriteTargetIndex = initialOverwriteTargetIndex,
            PixelPerfect = initialPixelPerfect
        };
    }

    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public ToolCursor Cursor => ToolCursor.Crosshair;
    public IToolOptions Options => _options;

    /// <summary>ブラシの幅（1 以上）。</summary>
    public int Size { get => _options.Size; set => _options.Size = value; }

    /// <summary>上書き制限の有効/無効。入力点を打つ直前のセルを調べて一致時だけ打つ。</summary>
    public bool RestrictOverwrite { get => _options.RestrictOverwrite; set => _options.RestrictOverwrite = value; }

    /// <summary>許可するインデックス（0=背景、1..N=パレット行）。</summary>
    public int OverwriteTargetIndex { get => _options.OverwriteTargetIndex; set => _options.OverwriteTargetIndex = value; }

    /// <summary>自由線だけに適用するピクパのオンオフ。</summary>
    public bool PixelPerfect { get => _options.PixelPerfect; set => _options.PixelPerfect = value; }

    /// <summary>打つ値（0..255）を返す。</summary>
    protected abstract byte GetValue(ToolContext ctx, PointI dot);

    /// <summary>打つ作業ロール。値と作業ロールは独立のため、
    /// 値が透明色でも作業ロールは選んだロールになる。既定は 0。</summary>
    protected virtual byte GetWork(ToolContext ctx, PointI dot) => 0;

    /// <summary>描画直前のフック。既定は何もしない。</summary>
    protected virtual void PrepareLine(ToolContext ctx) { }

    /// <summary>
    /// <c>true</c> のとき、実効値が 255 の点は「何も変更しない」として扱う（下のセルを透明に
    /// しない）。既定は <c>false</c> で、そのまま書き込む。
    /// </summary>
    protected virtual bool SkipWriteWhenUnset => false;

    /// <summary>true の派生は標準の Alt を一時スポイトに使う。</summary>
    protected virtual bool SupportsAltEyedropper => false;

    public void OnActivated(ToolContext ctx) { }

    public void OnDeactivating(ToolContext ctx)
    {
        AbortStroke(ctx);
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        // キャンバス外では打たない。
        if (!e.IsInsideCanvas) return;

        // Alt together with Shift does not pick a colour and paints normally.
        if (SupportsAltEyedropper && e.Modifiers.HasFlag(ToolModifiers.Alt) && !e.Modifiers.HasFlag(ToolModifiers.Shift))
        {
            _isTemporaryEyedropper = true;
            EyedropperTool.Pick(ctx, new ToolPointerEventArgs(e.Dot, e.IsInsideCanvas, ToolModifiers.None, e.Button), EyedropperSource.ActiveLayer);
            return;
        }
        // A normal press ends any eyedropper state left from an earlier press.
        _isTemporaryEyedropper = false;

        if (!TryGetActiveLayer(ctx, out var layer, out var reason))
        {
            ctx.Status.ShowMessage(reason);
            return;
        }

        int frame = ctx.Project.ViewState.CurrentFrameIndex;
        // The cel's size is captured once here; a cel resized mid-stroke would not change the
        // clipping bounds.
        var cel = layer.Cels.GetOrCreate(frame);
        var stroke = new StrokeState(layer, new StrokeShadowBuffer(layer, frame), e.Dot, cel.Width, cel.Height);
        _stroke = stroke;

        var mode = StrokeShapeModeResolver.Resolve(e.Modifiers);
        stroke.Mode = mode;
        // A pixel-perfect free stroke starts its centre list with the press point.
        if (mode == StrokeShapeMode.Free && PixelPerfect)
        {
            stroke.FreeCenters.Add(e.Dot);
            DrawFreePixelPerfect(ctx, stroke, e.Dot, e.Dot);
        }
        else
        {
            // Other modes draw from the origin to the press point itself, which for a line is just
            // the brush at the origin.
            DrawShape(ctx, stroke, stroke.Origin, e.Dot, mode);
        }
        stroke.LastPoint = e.Dot;
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_isTemporaryEyedropper)
        {
            EyedropperTool.Pick(ctx, new ToolPointerEventArgs(e.Dot, e.IsInsideCanvas, ToolModifiers.None, e.Button), EyedropperSource.ActiveLayer);
            return;
        }
        var stroke = _stroke;
        if (stroke is null) return;
        // Moves outside the canvas are ignored and leave LastPoint as is, so the next inside move
        // joins from the last inside point.
        if (!e.IsInsideCanvas) return;

        var newMode = StrokeShapeModeResolver.Resolve(e.Modifiers);
        if (newMode == StrokeShapeMode.Free)
        {
            // 形モードから自由線へ戻ったときは、前モードの図形が残らないよう
            // 触ったドットを原本に戻し、ピクパの中心列も現在点から初期化する。
            bool wasShape = stroke.Mode != StrokeShapeMode.Free;
            if (wasShape) RevertTouched(ctx, stroke);
            if (PixelPerfect)
            {
                if (wasShape)
                {
                    stroke.FreeCenters.Clear();
                    stroke.FreeCenters.Add(stroke.LastPoint);
                }
                // Pixel-perfect free drawing extends the centre list from LastPoint and re-applies
                // the whole list.
                DrawFreePixelPerfect(ctx, stroke, stroke.LastPoint, e.Dot);
            }
            else
            {
                // Free drawing without pixel-perfect only adds the brush along the new segment;
                // earlier dots stay as written.
                DrawShape(ctx, stroke, stroke.LastPoint, e.Dot, newMode);
            }
        }
        else
        {
            // Shape modes always redraw from the stroke origin to the current point, and the diff
            // removes the previous shape.
            RedrawShape(ctx, stroke, stroke.Origin, e.Dot, newMode);
        }
        stroke.Mode = newMode;
        stroke.LastPoint = e.Dot;
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (_isTemporaryEyedropper)
        {
            _isTemporaryEyedropper = false;
            return;
        }
        var stroke = _stroke;
        if (stroke is null) return;
        // The stroke is cleared before committing so no later event can reach it.
        _stroke = null;

        // Moving away and back onto the origin also counts as a single tap.
        bool singleTap = stroke.LastPoint == stroke.Origin;

        // A single tap in line mode after an earlier stroke draws from that stroke's end to the
        // tap; e.g. previous end (2,2) and a tap at (8,5) give the line (2,2)–(8,5).
        if (stroke.Mode == StrokeShapeMode.Line && singleTap && _lastStrokeEnd is { } start)
        {
            RedrawShape(ctx, stroke, start, stroke.Origin, StrokeShapeMode.Line);
        }

        // 差分からストロークコマンドを 1 つ作って履歴に入れる。
        var command = stroke.Shadow.EndStroke(DisplayName, stroke.Layer.Id);
        CelWriteExecutor.Execute(ctx.Undo, stroke.Layer, command);

        // Every completed stroke updates this end point, whatever its mode; aborted strokes do
        // not.
        _lastStrokeEnd = stroke.LastPoint;
    }

    /// <summary>
    /// Changing modifiers mid-stroke switches mode without pointer movement, using LastPoint as the
    /// current point.
    /// </summary>
    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
        var stroke = _stroke;
        if (stroke is null) return;

        var newMode = StrokeShapeModeResolver.Resolve(modifiers);
        if (newMode == stroke.Mode) return;

        if (newMode == StrokeShapeMode.Free)
        {
            // 軌跡を差し替える。
            RevertTouched(ctx, stroke);
            if (PixelPerfect)
            {
                stroke.FreeCenters.Clear();
                stroke.FreeCenters.Add(stroke.LastPoint);
                // Reverting cleared every dot, so the new free trail starts with just the brush at
                // LastPoint.
                DrawFreePixelPerfect(ctx, stroke, stroke.LastPoint, stroke.LastPoint);
            }
            else
            {
                DrawShape(ctx, stroke, stroke.LastPoint, stroke.LastPoint, newMode);
            }
        }
        else
        {
            // Entering or changing a shape mode redraws from the origin to LastPoint.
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
        // 保留中の浮遊内容はない。
    }

    /// <summary>キャンセル・ツール切替時に打ちかけを取り消す。差分履歴には残さない。</summary>
    private void AbortStroke(ToolContext ctx)
    {
        // Cancelling also ends a temporary eyedropper, so the following moves no longer pick
        // colours.
        _isTemporaryEyedropper = false;
        var stroke = _stroke;
        if (stroke is null) return;
        _stroke = null;
        // Restoring the touched dots without calling EndStroke leaves no command in history.
        RevertTouched(ctx, stroke);
    }

    /// <summary>図形の点列に沿ってブラシを打ち足す。</summary>
    private void DrawShape(ToolContext ctx, StrokeState stroke, PointI from, PointI to, StrokeShapeMode mode)
    {
        PrepareLine(ctx);
        int size = Size;
        // The offset places the brush square around the centre, biased up and left for even sizes;
        // size 3 gives offset 1 (centre ±1), size 4 gives offset 1 (centre −1 to +2).
        int offset = (size - 1) / 2;

        var dirty = RectI.Empty;
        bool restrict = RestrictOverwrite;
        byte target = (byte)OverwriteTargetIndex;
        // An empty selection is treated as no mask, so painting is unrestricted.
        ISelectionMask? selection = ctx.Project.Selection is { IsEmpty: false } s ? s : null;

        // AxisLine snaps the end to one axis, Ellipse and Circle draw an outline inside the
        // resolved bounds, and any other mode draws a straight line.
        IEnumerable<PointI> points = mode switch
        {
            StrokeShapeMode.AxisLine => LineRasterizer.Rasterize(from, ResolveAxisEnd(from, to)),
            StrokeShapeMode.Ellipse or StrokeShapeMode.Circle
                => EllipseRasterizer.RasterizeOutline(ResolveBounds(ctx, from, to, mode)),
            _ => LineRasterizer.Rasterize(from, to)
        };

        foreach (var point in points)
        {
            ApplyBrushAt(ctx, stroke, point, size, restrict, target, selection);
            // The dirty area is the full brush square, even where parts were clipped by the
            // canvas, the selection or the overwrite limit.
            dirty = dirty.Union(new RectI(point.X - offset, point.Y - offset, size, size));
        }

        if (!dirty.IsEmpty) ctx.NotifyPixelsChanged(stroke.Layer.Id, dirty);
    }

    /// <summary>
    /// 形モードの描き直し。新しい図形のドット集合を作り、これまでに打ったドットとの差分だけを更新する。
    /// </summary>
    private void RedrawShape(ToolContext ctx, StrokeState stroke, PointI from, PointI to, StrokeShapeMode mode)
    {
        PrepareLine(ctx);
        int size = Size;
        int offset = (size - 1) / 2;
        bool restrict = RestrictOverwrite;
        byte target = (byte)OverwriteTargetIndex;
        ISelectionMask? selection = ctx.Project.Selection is { IsEmpty: false } s ? s : null;

        // The reused buffer is cleared before use because it still holds the previous call's set.
        var newDots = stroke.ShapeBuffer;
        newDots.Clear();

        IEnumerable<PointI> points = mode switch
        {
            StrokeShapeMode.AxisLine => LineRasterizer.Rasterize(from, ResolveAxisEnd(from, to)),
            StrokeShapeMode.Ellipse or StrokeShapeMode.Circle
                => EllipseRasterizer.RasterizeOutline(ResolveBounds(ctx, from, to, mode)),
            _ => LineRasterizer.Rasterize(from, to)
        };

        // The set is only clipped to the canvas; the selection and the overwrite limit are checked
        // in ApplyDotDiff, and only for dots it adds.
        foreach (var point in points)
            AddBrushDots(newDots, point, size, offset, stroke.Width, stroke.Height);

        ApplyDotDiff(ctx, stroke, newDots, restrict, target, selection);
    }

    private void DrawFreePixelPerfect(ToolContext ctx, StrokeState stroke, PointI from, PointI to)
    {
        PrepareLine(ctx);
        int size = Size;
        int offset = (size - 1) / 2;
        bool restrict = RestrictOverwrite;
        byte target = (byte)OverwriteTargetIndex;
        ISelectionMask? selection = ctx.Project.Selection is { IsEmpty: false } s ? s : null;

        bool first = true;
        foreach (var point in LineRasterizer.Rasterize(from, to))
        {
            // Without this skip the segment's start, already the last centre, would be added twice
            // and the corner test would see a zero-length step.
            if (first) { first = false; continue; } // 既存中心列終点と最初の生Bresenham点が重なるため一度だけ除外
            AppendPixelPerfect(stroke.FreeCenters, point);
        }

        // The full set is rebuilt from all centres on each call, so the work grows with stroke
        // length.
        var newDots = stroke.ShapeBuffer;
        newDots.Clear();
        foreach (var center in stroke.FreeCenters)
            AddBrushDots(newDots, center, size, offset, stroke.Width, stroke.Height);
        ApplyDotDiff(ctx, stroke, newDots, restrict, target, selection);
    }

    private static void AppendPixelPerfect(List<PointI> centers, PointI next)
    {
        centers.Add(next);
        int count = centers.Count;
        // Fewer than three centres cannot form a corner.
        if (count < 3) return;

        // 直前2点と新規点が L 字の段差になるときは角の点を外す。
        if (IsRemovableCorner(centers[count - 3], centers[count - 2], centers[count - 1]))
            centers.RemoveAt(count - 2);
    }

    /// <summary>
    /// True when a to b and b to c are unit axis steps and a and c are diagonal neighbours, i.e. b
    /// is the corner of an L.
    /// </summary>
    private static bool IsRemovableCorner(PointI a, PointI b, PointI c) =>
        Manhattan(a, b) == 1 && Manhattan(b, c) == 1 && Math.Abs(a.X - c.X) == 1 && Math.Abs(a.Y - c.Y) == 1;

    private static int Manhattan(PointI p, PointI q) => Math.Abs(p.X - q.X) + Math.Abs(p.Y - q.Y);

    /// <summary>ドット集合 <paramref name="newDots"/> を <paramref name="stroke"/> の現在状態へ差分更新する。</summary>
    private void ApplyDotDiff(ToolContext ctx, StrokeState stroke, HashSet<PointI> newDots, bool restrict, byte target,
        ISelectionMask? selection)
    {
        var dirty = RectI.Empty;

        // 触ったが新集合に無いドットを原本に戻す。
        foreach (var d in stroke.TouchedDots)
        {
            // Dots the new shape no longer covers go back to their pre-stroke value and work role.
            if (!newDots.Contains(d))
            {
                byte original = stroke.Shadow.GetOriginalValue(d.X, d.Y);
                // 値と作業ロールの両方を原本のまま戻す。
                stroke.Shadow.Write(d.X, d.Y, original, stroke.Shadow.GetOriginalWork(d.X, d.Y));
                dirty = dirty.Union(new RectI(d.X, d.Y, 1, 1));
            }
        }

        // 新集合にあり、まだ打っていないドットを打つ。
        foreach (var d in newDots)
        {
            // Dots already covered keep what was written for them; GetValue is not called for them
            // again.
            if (stroke.TouchedDots.Contains(d)) continue;
            if (selection is not null && !selection.Contains(d.X, d.Y)) continue;
            if (restrict && !IsOverwriteTarget(stroke.Shadow, d.X, d.Y, target)) continue;

            byte raw = GetValue(ctx, d);
            // 実効値が「未設定」のときは下のセルに干渉しない。
            if (SkipWriteWhenUnset && raw == 255) continue;
            // 値（インデックス／透明色）と作業ロールは独立。値が透明色でも作業ロールは選んだロール。
            stroke.Shadow.Write(d.X, d.Y, raw, GetWork(ctx, d));
            dirty = dirty.Union(new RectI(d.X, d.Y, 1, 1));
        }

        // The touched set becomes the whole new set, including dots skipped by the selection, the
        // overwrite limit or value 255, so they are not retried while they stay in the shape.
        stroke.TouchedDots.Clear();
        foreach (var d in newDots) stroke.TouchedDots.Add(d);

        if (!dirty.IsEmpty) ctx.NotifyPixelsChanged(stroke.Layer.Id, dirty);
    }

    private static void AddBrushDots(HashSet<PointI> target, PointI center, int size, int offset, int width, int height)
    {
        // Same square placement as ApplyBrushAt, but it only collects dots, clipped to the canvas.
        int left = center.X - offset;
        int top = center.Y - offset;
        for (int dy = 0; dy < size; dy++)
        {
            int y = top + dy;
            // キャンバス外のセルは集合に含めない。
            if (y < 0 || y >= height) continue;
            for (int dx = 0; dx < size; dx++)
            {
                int x = left + dx;
                if (x < 0 || x >= width) continue;
                target.Add(new PointI(x, y));
            }
        }
    }

    /// <summary>
    /// 軸移動の終点。縦横のうち移動量の大きいほうの軸にスナップさせる。
    /// 移動量が等しいときは横を優先する。
    /// </summary>
    private static PointI ResolveAxisEnd(PointI from, PointI to)
    {
        int dx = to.X - from.X;
        int dy = to.Y - from.Y;
        // Example: from (0,0) to (5,3) snaps to (5,0); a tie such as (3,3) goes to (3,0).
        return Math.Abs(dx) < Math.Abs(dy)
            ? new PointI(from.X, to.Y)
            : new PointI(to.X, from.Y);
    }

    /// <summary>
    /// 図形（楕円/円）の外接矩形を始点と現在点から求める。円はドット比を考慮し、
    /// 表示上の縦横が等しくなるよう大きいほうの辺に揃える。
    /// </summary>
    private static RectI ResolveBounds(ToolContext ctx, PointI from, PointI to, StrokeShapeMode mode)
    {
        // An ellipse uses the two points directly as opposite corners.
        if (mode != StrokeShapeMode.Circle) return RectFromPoints(from, to);

        // 始点を角に固定し、ドラッグ方向へ反対側の角を決める。
        var aspect = AspectMetrics.For(ctx.Project.DotAspect);
        int dotDx = to.X - from.X;
        int dotDy = to.Y - from.Y;
        // 表示上の長さの大きいほうを基準にする。
        double displayRadius = Math.Max(Math.Abs(dotDx) * aspect.DisplayScaleX, Math.Abs(dotDy) * aspect.DisplayScaleY);
        // The minimum of 1 means a drag of zero still yields a two-dot span on each axis.
        int requiredWidth = Math.Max(1, (int)Math.Round(displayRadius / aspect.DisplayScaleX, MidpointRounding.AwayFromZero));
        int requiredHeight = Math.Max(1, (int)Math.Round(displayRadius / aspect.DisplayScaleY, MidpointRounding.AwayFromZero));
        // A zero delta counts as positive, so the circle then grows right or down.
        int oppositeX = dotDx < 0 ? -1 : 1;
        int oppositeY = dotDy < 0 ? -1 : 1;
        var anchored = new PointI(
            from.X + oppositeX * requiredWidth,
            from.Y + oppositeY * requiredHeight);

        return RectFromPoints(from, anchored);
    }

    private static RectI RectFromPoints(PointI a, PointI b)
    {
        int left = Math.Min(a.X, b.X);
        int top = Math.Min(a.Y, b.Y);
        // Both corners are inclusive, hence the +1; (2,3) to (5,1) gives a 4 × 3 rectangle at
        // (2,1).
        int width = Math.Abs(b.X - a.X) + 1;
        int height = Math.Abs(b.Y - a.Y) + 1;
        return new RectI(left, top, width, height);
    }

    /// <summary><paramref name="center"/> に <paramref name="size"/> x <paramref name="size"/> の四角を打つ（上書き制限を適用）。</summary>
    private void ApplyBrushAt(ToolContext ctx, StrokeState stroke, PointI center, int size, bool restrict, byte target,
        ISelectionMask? selection)
    {
        int offset = (size - 1) / 2;
        int left = center.X - offset;
        int top = center.Y - offset;

        for (int dy = 0; dy < size; dy++)
        {
            int y = top + dy;
            if (y < 0 || y >= stroke.Height) continue;
            for (int dx = 0; dx < size; dx++)
            {
                int x = left + dx;
                if (x < 0 || x >= stroke.Width) continue;
                if (selection is not null && !selection.Contains(x, y)) continue;
                if (restrict && !IsOverwriteTarget(stroke.Shadow, x, y, target)) continue;

                var dot = new PointI(x, y);
                // A dot already covered in this stroke is skipped, so overlapping brush stamps
                // write each dot once; it is marked before the 255 check, so a skipped dot is also
                // not retried.
                if (!stroke.TouchedDots.Add(dot)) continue;

                byte raw = GetValue(ctx, dot);
                // 実効値が「未設定」なら何も書かない。
                if (SkipWriteWhenUnset && raw == 255) continue;
                // 値と作業ロールは独立。値が透明色でも作業ロールは選んだロール。
                stroke.Shadow.Write(x, y, raw, GetWork(ctx, dot));
            }
        }
    }

    /// <summary>
    /// 上書き対象の判定。原本の値がターゲットと一致し、かつ原本の作業ロールが 0 である必要がある。
    /// </summary>
    private static bool IsOverwriteTarget(StrokeShadowBuffer shadow, int x, int y, byte target)
    {
        // The comparison uses pre-stroke values, so dots painted earlier in the same stroke still
        // qualify by what they were before.
        return shadow.GetOriginalValue(x, y) == target
            && shadow.GetOriginalWork(x, y) == 0;
    }

    /// <summary>今回のストロークで触ったドットを原本に戻す。</summary>
    private static void RevertTouched(ToolContext ctx, StrokeState stroke)
    {
        // With nothing touched, no change notification is raised.
        if (stroke.TouchedDots.Count == 0) return;
        var dirty = RectI.Empty;
        foreach (var dot in stroke.TouchedDots)
        {
            byte original = stroke.Shadow.GetOriginalValue(dot.X, dot.Y);
            stroke.Shadow.Write(dot.X, dot.Y, original, stroke.Shadow.GetOriginalWork(dot.X, dot.Y));
            dirty = dirty.Union(new RectI(dot.X, dot.Y, 1, 1));
        }
        stroke.TouchedDots.Clear();
        ctx.NotifyPixelsChanged(stroke.Layer.Id, dirty);
    }

    private static bool TryGetActiveLayer(ToolContext ctx, out DotLayer layer, out StatusMessageId reason)
    {
        if (ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId) is not DotLayer dot)
        {
            layer = null!;
            reason = StatusMessageId.SelectDotLayer;
            return false;
        }
        if (!dot.IsVisible) { layer = null!; reason = StatusMessageId.LayerHiddenCannotDraw; return false; }
        if (dot.IsEffectivelyLocked) { layer = null!; reason = StatusMessageId.LayerLockedCannotDraw; return false; }
        layer = dot;
        // Callers read the reason only when false is returned.
        reason = StatusMessageId.SelectDotLayer;
        return true;
    }
}
