/*
 * Draws the edge of a selection as a moving dashed line over the canvas. The outline is a list of
 * segments in cell coordinates, scaled to layout units by CellWidth and CellHeight at render time.
 * A DispatcherTimer advances a dash offset every 80 ms and requests a redraw. The outline
 * property's change callback, together with Loaded and Unloaded, decides when that timer runs.
 * Each frame draws the same geometry twice, once in black and once in white, with dash phases half
 * a cycle apart.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PSet.Core.Geometry;

namespace PSet.App.Views;

/// <summary>
/// 選択範囲の外周を、動く点線で描くオーバーレイです。
/// </summary>
public sealed class SelectionOverlay : FrameworkElement
{
    /// <summary>
    /// The dash and the gap are each 4 long. With the 1-wide pen used below that is 4 units, so one
    /// full pattern is 8.
    /// </summary>
    private const double DashLength = 4;

    /// <summary>
    /// One shared empty list serves as the default, so the property is non-null unless null is set.
    /// OnRender treats null like an empty list when it reads Count.
    /// </summary>
    private static readonly IReadOnlyList<(PointI FirstCorner, PointI SecondCorner)> EmptyOutline
        = Array.Empty<(PointI, PointI)>();

    /// <summary>
    /// 80 ms gives 12.5 ticks per second.
    /// </summary>
    private static readonly TimeSpan AnimationInterval = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// AffectsRender redraws on every new outline; the callback starts or stops the animation.
    /// </summary>
    public static readonly DependencyProperty SelectionOutlineProperty =
        DependencyProperty.Register(
            nameof(SelectionOutline),
            typeof(IReadOnlyList<(PointI FirstCorner, PointI SecondCorner)>),
            typeof(SelectionOverlay),
            new FrameworkPropertyMetadata(EmptyOutline, FrameworkPropertyMetadataOptions.AffectsRender, OnSelectionOutlineChanged));

    /// <summary>
    /// Size of one cell in layout units. Both sizes default to 1, and changing either one
    /// re-renders.
    /// </summary>
    public static readonly DependencyProperty CellWidthProperty =
        DependencyProperty.Register(nameof(CellWidth), typeof(double), typeof(SelectionOverlay),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CellHeightProperty =
        DependencyProperty.Register(nameof(CellHeight), typeof(double), typeof(SelectionOverlay),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly DispatcherTimer _timer;

    /// <summary>
    /// 始点と終点を結ぶ境界線の列。
    /// </summary>
    public IReadOnlyList<(PointI FirstCorner, PointI SecondCorner)> SelectionOutline
    {
        get => (IReadOnlyList<(PointI FirstCorner, PointI SecondCorner)>)GetValue(SelectionOutlineProperty);
        set => SetValue(SelectionOutlineProperty, value);
    }

    public double CellWidth
    {
        get => (double)GetValue(CellWidthProperty);
        set => SetValue(CellWidthProperty, value);
    }

    public double CellHeight
    {
        get => (double)GetValue(CellHeightProperty);
        set => SetValue(CellHeightProperty, value);
    }

    public SelectionOverlay()
    {
        // The timer runs only while a non-empty outline is set; OnSelectionOutlineChanged starts
        // and stops it, and unloading stops it until the overlay is loaded again.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = AnimationInterval };
        _timer.Tick += OnTick;
        Loaded += (_, _) =>
        {
            if (SelectionOutline is { Count: > 0 })
            {
                _timer.Start();
            }
        };
        Unloaded += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// Stays in 0–7: it moves one step per tick and wraps at 8, the length of a dash plus its gap,
    /// so the pattern loops without a jump.
    /// </summary>
    private double _dashOffset;

    private void OnTick(object? sender, EventArgs e)
    {
        // 線が移動して見えるよう、点線の開始位置を少しずつずらして再描画する。
        _dashOffset = (_dashOffset + 1) % 8;
        // Only a redraw is requested; OnRender rebuilds the geometry and pens from the current
        // offset.
        InvalidateVisual();
    }

    private static void OnSelectionOutlineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var overlay = (SelectionOverlay)d;
        // Null, or a list with no entries, counts as no selection.
        bool hasSelection = e.NewValue is IReadOnlyList<(PointI, PointI)> outline && outline.Count > 0;
        if (hasSelection)
        {
            overlay._timer.Start();
        }
        else
        {
            overlay._timer.Stop();
            // Resetting the phase makes the next selection start from the same pattern.
            overlay._dashOffset = 0;
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        IReadOnlyList<(PointI FirstCorner, PointI SecondCorner)> outline = SelectionOutline;
        if (outline is null || outline.Count == 0)
        {
            return;
        }

        // 黒背景や白背景の上でも見えるよう、濃淡の2本の線を互い違いに重ねる。
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            foreach ((PointI firstCorner, PointI secondCorner) in outline)
            {
                // Corners are cell-grid points: with CellWidth 8 and CellHeight 4, corner (3, 2)
                // lands at (24, 8).
                var from = new Point(firstCorner.X * CellWidth, firstCorner.Y * CellHeight);
                var to = new Point(secondCorner.X * CellWidth, secondCorner.Y * CellHeight);
                // Each segment is its own open, unfilled figure, so segments are not joined into
                // one path.
                context.BeginFigure(from, isFilled: false, isClosed: false);
                context.LineTo(to, isStroked: true, isSmoothJoin: false);
            }
        }
        // Freezing makes the geometry read-only before both draw calls use it.
        geometry.Freeze();

        dc.DrawGeometry(null, CreatePen(Colors.Black, _dashOffset), geometry);
        // The white pen is shifted by one dash length: at offset 3 the black pen starts at 3 and
        // the white pen at 7, so the white dashes fill the black pen's gaps.
        dc.DrawGeometry(null, CreatePen(Colors.White, _dashOffset + DashLength), geometry);
    }

    private static Pen CreatePen(Color color, double dashOffset)
    {
        // The thickness is 1, so the dash, gap and offset values in DashStyle are in the same
        // units as DashLength.
        var pen = new Pen(new SolidColorBrush(color), 1)
        {
            DashStyle = new DashStyle(new[] { DashLength, DashLength }, dashOffset)
        };
        pen.Freeze();
        return pen;
    }
}
