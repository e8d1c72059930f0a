/*
 * Lets the user pick a project's dot aspect with three radio buttons, showing the current aspect
 * and the PNG size the canvas would export at for the checked choice. Each radio check recomputes
 * that size from the canvas dimensions and the aspect's per-dot pixel counts. OK stores the
 * checked aspect, while cancelling leaves SelectedAspect at the project's existing value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PSet.App.Resources;
using PSet.Core.Model;

namespace PSet.App.Views;

/// <summary>
/// Modal to choose the project's dot aspect. The square / tall / wide15 radio sync
/// helpers live in <see cref="DotAspectRadios"/>.
/// </summary>
public partial class DotAspectDialog : Window
{
    private readonly CanvasInfo _canvas;

    public DotAspect SelectedAspect { get; private set; }

    public DotAspectDialog(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        InitializeComponent();
        _canvas = project.Canvas;
        SelectedAspect = project.DotAspect;

        CurrentAspectText.Text = string.Format(Strings.Dlg_DotAspect_CurrentFormat, DisplayNameOf(project.DotAspect));
        DotAspectRadios.Select(project.DotAspect, SquareRadio, TallRadio, Wide15Radio);
        UpdateOutputSizeText();
    }

    private static string DisplayNameOf(DotAspect aspect) => aspect switch
    {
        DotAspect.Tall => Strings.Aspect_Tall,
        DotAspect.Wide15 => Strings.Aspect_Wide15,
        _ => Strings.Aspect_Square,
    };

    private void AspectRadio_OnChecked(object sender, RoutedEventArgs e) => UpdateOutputSizeText();

    private void UpdateOutputSizeText()
    {
        // A Checked event can arrive while InitializeComponent is still running, before this text
        // block is assigned.
        if (OutputSizeText is null) return;
        var selected = DotAspectRadios.Selected(TallRadio, Wide15Radio);
        var metrics = Core.Geometry.AspectMetrics.For(selected);
        // For example, a 64-dot-wide canvas with a PixelPerDotX of 2 exports 128 pixels wide.
        int pngWidth = _canvas.Width * metrics.PixelPerDotX;
        int pngHeight = _canvas.Height * metrics.PixelPerDotY;
        OutputSizeText.Text = string.Format(Strings.Dlg_NewProject_OutputSizePng, pngWidth, pngHeight);
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        SelectedAspect = DotAspectRadios.Selected(TallRadio, Wide15Radio);
        DialogResult = true;
    }
}

internal static class DotAspectRadios
{
    public static DotAspect Selected(RadioButton tall, RadioButton wide15)
    {
        // Wide15 is tested before Tall, and Square is the fallback, so the square radio itself is
        // never read.
        if (wide15.IsChecked == true) return DotAspect.Wide15;
        if (tall.IsChecked == true) return DotAspect.Tall;
        return DotAspect.Square;
    }

    public static void Select(DotAspect aspect, RadioButton square, RadioButton tall, RadioButton wide15)
    {
        var target = aspect switch
        {
            DotAspect.Tall => tall,
            DotAspect.Wide15 => wide15,
            _ => square,
        };
        target.IsChecked = true;
    }
}
