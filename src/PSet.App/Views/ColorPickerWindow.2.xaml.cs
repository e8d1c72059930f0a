using System.Windows;
using System.Windows.Media;
using PSet.Core.Model;

namespace PSet.App.Views;

/// <summary>
/// A simple modal RGB color picker: three RGB sliders with a live preview.
/// </summary>
public partial class ColorPickerWindow : Window
{
    /// <summary>The picked color; only meaningful when the dialog result is true.</summary>
    public Rgb24 SelectedColor { get; private set; }

    public ColorPickerWindow(Rgb24 initial)
    {
        InitializeComponent();
        SelectedColor = initial;
        RedSlider.Value = initial.R;
        GreenSlider.Value = initial.G;
        BlueSlider.Value = initial.B;
        // Setting a slider to the value it already holds raises no ValueChanged, so for an
        // all-zero initial colour the preview would stay unfilled without this call.
        UpdatePreview();
    }

    /// <summary>
    /// Shows the picker as a modal dialog and returns the chosen color via <paramref name="result"/>.
    /// Returns true when OK was pressed, false when cancelled (result keeps the original value).
    /// </summary>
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

    private void Slider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // ValueChanged can fire while InitializeComponent is still loading the sliders, before
        // this field is assigned.
        if (PreviewRectangle is null)
        {
            return;
        }
        // The sliders snap to whole steps in 0..255, so these casts lose nothing.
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
