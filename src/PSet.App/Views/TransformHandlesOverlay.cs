/*
 * Draws a white one-pixel outline around an integer rectangle given in cell units, scaled to
 * pixels by CellWidth and CellHeight. It adds eight small white squares with black outlines at the
 * corners and edge midpoints. Changing any of the three properties re-renders, and a null Bounds
 * draws nothing.
 */
using System.Windows;
using System.Windows.Media;
using PSet.Core.Geometry;

namespace PSet.App.Views;

/// <summary>Hollow rectangle with corner and edge handle ticks over a transform edit area.</summary>
public sealed class TransformHandlesOverlay : FrameworkElement
{
    /// <summary>
    /// The pens are frozen, which makes these shared static instances unmodifiable so they need no
    /// change tracking.
    /// </summary>
    private static readonly Pen BorderPen = CreateFrozenPen(Brushes.White);
    private static readonly Pen HandlePen = CreateFrozenPen(Brushes.Black);

    /// <summary>
    /// The side length of a handle square in device-independent pixels, the same whatever the cell
    /// size.
    /// </summary>
    private const double HandleSize = 7;

    public static readonly DependencyProperty BoundsProperty =
        DependencyProperty.Register(
            nameof(Bounds),
            typeof(RectI?),
            typeof(TransformHandlesOverlay),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default of 1.0 means unscaled Bounds coordinates are drawn directly as
    /// device-independent pixels.
    /// </summary>
    public static readonly DependencyProperty CellWidthProperty =
        DependencyProperty.Register(
            nameof(CellWidth),
            typeof(double),
            typeof(TransformHandlesOverlay),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CellHeightProperty =
        DependencyProperty.Register(
            nameof(CellHeight),
            typeof(double),
            typeof(TransformHandlesOverlay),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public RectI? Bounds
    {
        get => (RectI?)GetValue(BoundsProperty);
        set => SetValue(BoundsProperty, value);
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

    protected override void OnRender(DrawingContext dc)
    {
        if (Bounds is not { } rect)
        {
            return;
        }

        // For example, Left 2, Right 6 and CellWidth 10 give left 20, right 60 and centerX 40.
        var left = rect.Left * CellWidth;
        var top = rect.Top * CellHeight;
        var right = rect.Right * CellWidth;
        var bottom = rect.Bottom * CellHeight;
        var centerX = (left + right) / 2;
        var centerY = (top + bottom) / 2;

        dc.DrawRectangle(null, BorderPen, new Rect(left, top, right - left, bottom - top));

        // Handles are drawn after the outline so they sit on top of it, in the order top row,
        // middle sides, bottom row.
        DrawHandle(dc, left, top);
        DrawHandle(dc, centerX, top);
        DrawHandle(dc, right, top);
        DrawHandle(dc, left, centerY);
        DrawHandle(dc, right, centerY);
        DrawHandle(dc, left, bottom);
        DrawHandle(dc, centerX, bottom);
        DrawHandle(dc, right, bottom);
    }

    private static void DrawHandle(DrawingContext dc, double x, double y)
    {
        // Squares are centred on the point: x 40 with a size of 7 spans 36.5 to 43.5.
        var rect = new Rect(x - HandleSize / 2, y - HandleSize / 2, HandleSize, HandleSize);
        dc.DrawRectangle(Brushes.White, HandlePen, rect);
    }

    private static Pen CreateFrozenPen(Brush brush)
    {
        var pen = new Pen(brush, 1);
        pen.Freeze();
        return pen;
    }
}
