/*
 * Draws grid lines over a canvas of CanvasWidthDots by CanvasHeightDots cells, each CellWidth by
 * CellHeight layout units. Any property change re-renders the element. OnRender draws a faint line
 * at each cell boundary and an opaque line every GuideGridX and GuideGridY cells, both through
 * DrawLines with a frozen pen.
 */
using System.Windows;
using System.Windows.Media;

namespace PSet.App.Views;

/// <summary>
/// キャンバス上にドット単位のグリッド線とガイドグリッド線を描くオーバーレイ。
/// </summary>
public sealed class GridOverlay : FrameworkElement
{
    /// <summary>
    /// Size of one dot in layout units. The default of 1 only matters once the dot counts are set,
    /// since with 0 dots nothing is drawn.
    /// </summary>
    public static readonly DependencyProperty CellWidthProperty =
        DependencyProperty.Register(nameof(CellWidth), typeof(double), typeof(GridOverlay),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CellHeightProperty =
        DependencyProperty.Register(nameof(CellHeight), typeof(double), typeof(GridOverlay),
            new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CanvasWidthDotsProperty =
        DependencyProperty.Register(nameof(CanvasWidthDots), typeof(int), typeof(GridOverlay),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CanvasHeightDotsProperty =
        DependencyProperty.Register(nameof(CanvasHeightDots), typeof(int), typeof(GridOverlay),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Guide spacing in dots per axis. Values below 1 are treated as 1 when drawing.
    /// </summary>
    public static readonly DependencyProperty GuideGridXProperty =
        DependencyProperty.Register(nameof(GuideGridX), typeof(int), typeof(GridOverlay),
            new FrameworkPropertyMetadata(8, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GuideGridYProperty =
        DependencyProperty.Register(nameof(GuideGridY), typeof(int), typeof(GridOverlay),
            new FrameworkPropertyMetadata(8, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowDotGridProperty =
        DependencyProperty.Register(nameof(ShowDotGrid), typeof(bool), typeof(GridOverlay),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowGuideGridProperty =
        DependencyProperty.Register(nameof(ShowGuideGrid), typeof(bool), typeof(GridOverlay),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridColorProperty =
        DependencyProperty.Register(nameof(GridColor), typeof(Color), typeof(GridOverlay),
            new FrameworkPropertyMetadata(Color.FromRgb(74, 132, 255), FrameworkPropertyMetadataOptions.AffectsRender));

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

    public int CanvasWidthDots
    {
        get => (int)GetValue(CanvasWidthDotsProperty);
        set => SetValue(CanvasWidthDotsProperty, value);
    }

    public int CanvasHeightDots
    {
        get => (int)GetValue(CanvasHeightDotsProperty);
        set => SetValue(CanvasHeightDotsProperty, value);
    }

    public int GuideGridX
    {
        get => (int)GetValue(GuideGridXProperty);
        set => SetValue(GuideGridXProperty, value);
    }

    public int GuideGridY
    {
        get => (int)GetValue(GuideGridYProperty);
        set => SetValue(GuideGridYProperty, value);
    }

    public bool ShowDotGrid
    {
        get => (bool)GetValue(ShowDotGridProperty);
        set => SetValue(ShowDotGridProperty, value);
    }

    public bool ShowGuideGrid
    {
        get => (bool)GetValue(ShowGuideGridProperty);
        set => SetValue(ShowGuideGridProperty, value);
    }

    public Color GridColor
    {
        get => (Color)GetValue(GridColorProperty);
        set => SetValue(GridColorProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Nothing is drawn for an empty canvas or when both grids are off.
        if (CanvasWidthDots <= 0 || CanvasHeightDots <= 0 || (!ShowDotGrid && !ShowGuideGrid))
        {
            return;
        }

        // Lines span the full canvas extent; for example, 32 dots of width 3 give 96 units.
        var totalWidth = CanvasWidthDots * CellWidth;
        var totalHeight = CanvasHeightDots * CellHeight;

        if (ShowDotGrid)
        {
            // Alpha 140 of 255 makes the per-dot lines fainter than the guide lines, which use
            // GridColor as given.
            var dotPen = CreatePen(Color.FromArgb(140, GridColor.R, GridColor.G, GridColor.B));
            DrawLines(dc, CellWidth, CellHeight, CanvasWidthDots, CanvasHeightDots, totalWidth, totalHeight, dotPen);
        }

        if (ShowGuideGrid)
        {
            // Clamping to 1 prevents a division by zero below. Line counts include a trailing
            // partial guide cell, so 32 dots at step 8 give 4 and 30 dots also give 4.
            var guideStepX = Math.Max(1, GuideGridX);
            var guideStepY = Math.Max(1, GuideGridY);
            var guidePen = CreatePen(GridColor);
            DrawLines(dc, CellWidth * guideStepX, CellHeight * guideStepY,
                (CanvasWidthDots + guideStepX - 1) / guideStepX, (CanvasHeightDots + guideStepY - 1) / guideStepY,
                totalWidth, totalHeight, guidePen);
        }
    }

    /// <summary>
    /// Draws interior lines only: i starts at 1 and stops before the count, so the outer edges are
    /// never drawn. With stepX 24 and countX 4, vertical lines land at x = 24.5, 48.5 and 72.5.
    /// </summary>
    private static void DrawLines(DrawingContext dc, double stepX, double stepY, int countX, int countY,
        double totalWidth, double totalHeight, Pen pen)
    {
        // 1px の線を指定した整数座標ぴったりに描くと、半ピクセルずれてアンチエイリアスで滲んで
        // 見えるので、0.5 シフトしてピクセルの中央に乗せる。
        for (var i = 1; i < countX; i++)
        {
            // Rounding snaps fractional steps to whole units before the half shift. For example, a
            // step of 2.6 at i = 3 gives 7.8, which rounds to 8 and becomes 8.5.
            var x = Math.Round(i * stepX) + 0.5;
            dc.DrawLine(pen, new Point(x, 0), new Point(x, totalHeight));
        }
        for (var i = 1; i < countY; i++)
        {
            var y = Math.Round(i * stepY) + 0.5;
            dc.DrawLine(pen, new Point(0, y), new Point(totalWidth, y));
        }
    }

    private static Pen CreatePen(Color color)
    {
        // A 1-unit-wide pen, frozen so WPF can treat it as immutable and skip change tracking
        // while rendering.
        var pen = new Pen(new SolidColorBrush(color), 1);
        pen.Freeze();
        return pen;
    }
}
