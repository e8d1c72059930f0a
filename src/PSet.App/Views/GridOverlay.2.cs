/*
 * Draws a grid of thin lines over a dot canvas of CanvasWidthDots × CanvasHeightDots cells, each
 * CellWidth × CellHeight units. It draws a fine line between every dot, a guide line every
 * GuideGridX/GuideGridY dots, or both. Every property is registered with AffectsRender, so
 * changing any of them makes WPF call OnRender again. OnRender works out the canvas extent and a
 * pen for each layer, then hands both layers to DrawLines, which draws only the lines inside the
 * canvas and leaves out its outer edges.
 */
using System.Windows;
using System.Windows.Media;

namespace PSet.App.Views;

public sealed class GridOverlay : FrameworkElement
{
    /// <summary>
    /// Size of one dot in layout units. The default of 1.0 makes the grid one unit per dot until a
    /// binding scales it.
    /// </summary>
    public static readonly DependencyProperty CellWidthProperty =
        DependencyProperty.Register(nameof(CellWidth), typeof(double), typeof(GridOverlay), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CellHeightProperty =
        DependencyProperty.Register(nameof(CellHeight), typeof(double), typeof(GridOverlay), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Canvas size counted in dots, not units. The default of 0 draws nothing until both values are
    /// set.
    /// </summary>
    public static readonly DependencyProperty CanvasWidthDotsProperty =
        DependencyProperty.Register(nameof(CanvasWidthDots), typeof(int), typeof(GridOverlay), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CanvasHeightDotsProperty =
        DependencyProperty.Register(nameof(CanvasHeightDots), typeof(int), typeof(GridOverlay), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Guide spacing counted in dots. OnRender clamps values below 1 up to 1, so 0 or a negative
    /// value gives a line after every dot instead of a division by zero.
    /// </summary>
    public static readonly DependencyProperty GuideGridXProperty =
        DependencyProperty.Register(nameof(GuideGridX), typeof(int), typeof(GridOverlay), new FrameworkPropertyMetadata(8, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GuideGridYProperty =
        DependencyProperty.Register(nameof(GuideGridY), typeof(int), typeof(GridOverlay), new FrameworkPropertyMetadata(8, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowDotGridProperty =
        DependencyProperty.Register(nameof(ShowDotGrid), typeof(bool), typeof(GridOverlay), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowGuideGridProperty =
        DependencyProperty.Register(nameof(ShowGuideGrid), typeof(bool), typeof(GridOverlay), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridColorProperty =
        DependencyProperty.Register(nameof(GridColor), typeof(Color), typeof(GridOverlay), new FrameworkPropertyMetadata(Color.FromRgb(0x4A, 0x84, 0xFF), FrameworkPropertyMetadataOptions.AffectsRender));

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
        // Nothing to draw on an empty canvas or when both layers are off. This also keeps the
        // divisions below from running on zero-sized input.
        if (CanvasWidthDots <= 0 || CanvasHeightDots <= 0 || (!ShowDotGrid && !ShowGuideGrid))
        {
            return;
        }

        // Full canvas extent. Every line runs this length, so lines stop at the canvas edge even
        // if the element is laid out larger.
        var totalWidth = CanvasWidthDots * CellWidth;
        var totalHeight = CanvasHeightDots * CellHeight;
        var source = GridColor;

        if (ShowDotGrid)
        {
            // Same hue as the guide lines but with alpha 140 of 255, so the per-dot lines look
            // fainter than the guides drawn over them.
            var dotPen = CreatePen(Color.FromArgb(140, source.R, source.G, source.B));
            DrawLines(dc, CellWidth, CellHeight, CanvasWidthDots, CanvasHeightDots, totalWidth, totalHeight, dotPen);
        }

        if (ShowGuideGrid)
        {
            // The counts are ceiling divisions. For example, 20 dots with guide 8 gives (20+7)/8 =
            // 3 blocks, so lines at dots 8 and 16. With 16 dots it gives 2 blocks, so a single
            // line at 8, and no line falls on the edge.
            var guideX = Math.Max(1, GuideGridX);
            var guideY = Math.Max(1, GuideGridY);
            var guidePen = CreatePen(source);
            DrawLines(dc, CellWidth * guideX, CellHeight * guideY, (CanvasWidthDots + guideX - 1) / guideX, (CanvasHeightDots + guideY - 1) / guideY, totalWidth, totalHeight, guidePen);
        }
    }

    private static void DrawLines(DrawingContext dc, double stepX, double stepY, int countX, int countY, double totalWidth, double totalHeight, Pen pen)
    {
        for (var i = 1; i < countX; i++)
        {
            // Rounding to a whole unit and adding 0.5 centres the 1-unit pen on a pixel, so an
            // unscaled line fills one pixel column instead of blurring across two. Math.Round
            // rounds halves to even: stepX 2.5 at i=1 gives 2 + 0.5 = 2.5.
            var x = Math.Round(i * stepX) + 0.5;
            dc.DrawLine(pen, new Point(x, 0), new Point(x, totalHeight));
        }

        for (var j = 1; j < countY; j++)
        {
            var y = Math.Round(j * stepY) + 0.5;
            dc.DrawLine(pen, new Point(0, y), new Point(totalWidth, y));
        }
    }

    private static Pen CreatePen(Color color)
    {
        var pen = new Pen(new SolidColorBrush(color), 1.0);
        // A frozen pen is immutable, so WPF can use it in the render data without tracking
        // changes.
        pen.Freeze();
        return pen;
    }
}
