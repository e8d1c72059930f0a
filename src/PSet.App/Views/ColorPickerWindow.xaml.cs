/*
 * Shows a modal colour dialog whose three sliders drive a live preview swatch; PickColor opens it
 * and returns the slider colour only when OK closed it, otherwise it hands back the caller's
 * initial colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PSet.Core.Model;

namespace PSet.App.Views;

public partial class ColorPickerWindow : Window
{
    public Rgb24 SelectedColor { get; private set; }

    public ColorPickerWindow(Rgb24 initial)
    {
        InitializeComponent();
        SelectedColor = initial;
        RedSlider.Value = initial.R;
        GreenSlider.Value = initial.G;
        BlueSlider.Value = initial.B;
        UpdatePreview();
    }

    public static bool PickColor(Window owner, Rgb24 initial, out Rgb24 result)
    {
        var dialog = new ColorPickerWindow(initial) { Owner = owner };
        if (dialog.ShowDialog() == true)
        {
            result = dialog.SelectedColor;
            return true;
        }
        result = initial;
        return false;
    }

    private void Slider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Guards against a slider event that arrives before the preview rectangle field is set,
        // which can happen while InitializeComponent is still building the window.
        if (PreviewRectangle is null) return;
        // Casting truncates fractional slider values, so 200.7 becomes 200.
        var r = (byte)RedSlider.Value;
        var g = (byte)GreenSlider.Value;
        var b = (byte)BlueSlider.Value;
        PreviewRectangle.Fill = new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        SelectedColor = new Rgb24((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
        DialogResult = true;
    }
}
