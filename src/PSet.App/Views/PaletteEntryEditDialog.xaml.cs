/*
 * Edits one palette entry through RGB sliders, a hex text box, an alpha slider, two flags and a
 * note. Moving a slider rewrites the hex text and the preview. Hex text goes back to the sliders
 * only on Enter or when the box loses focus, and text that fails to parse is replaced by the
 * slider colour. Edit shows the dialog modally and returns the new snapshot, or the initial one if
 * the dialog is closed without OK.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PSet.App.Resources;
using PSet.Core.Commands;
using PSet.Core.Model;
using PSet.Formats.Conversion;

namespace PSet.App.Views;

public partial class PaletteEntryEditDialog : Window
{
    /// <summary>
    /// Holds the initial snapshot until OK replaces it.
    /// </summary>
    public PaletteEntrySnapshot Result { get; private set; }

    /// <summary>
    /// Set while code itself writes the hex text or the sliders; ApplyHexText returns early while
    /// it is true.
    /// </summary>
    private bool _suppressHexSync;

    public PaletteEntryEditDialog(int index, PaletteEntrySnapshot initial)
    {
        InitializeComponent();

        Result = initial;
        IndexText.Text = string.Format(Strings.Pal_EntryEdit_IndexFormat, index);
        LoadValue(initial);
    }

    public static bool Edit(Window owner, int index, PaletteEntrySnapshot initial, out PaletteEntrySnapshot result)
    {
        var dialog = new PaletteEntryEditDialog(index, initial)
        {
            Owner = owner,
        };

        // ShowDialog returns true only after OK sets DialogResult.
        if (dialog.ShowDialog() == true)
        {
            result = dialog.Result;
            return true;
        }

        result = initial;
        return false;
    }

    private void LoadValue(PaletteEntrySnapshot value)
    {
        RedSlider.Value = value.Color.R;
        GreenSlider.Value = value.Color.G;
        BlueSlider.Value = value.Color.B;
        AlphaSlider.Value = value.Alpha;
        TransparentCheckBox.IsChecked = value.IsTransparent;
        ShowInPaletteCheckBox.IsChecked = value.ShowInPalette;
        NoteTextBox.Text = value.Note;

        // Called directly because sliders that keep their value raise no ValueChanged; for black,
        // the sliders stay at 0 and the hex box would stay empty.
        SyncHexFromSliders();
        UpdatePreview();
    }

    private void ColorSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        SyncHexFromSliders();
        UpdatePreview();
    }

    private void SyncHexFromSliders()
    {
        // Slider ValueChanged can fire during InitializeComponent, before the hex box is created.
        if (HexTextBox is null)
        {
            return;
        }

        _suppressHexSync = true;
        var color = CurrentColor();
        HexTextBox.Text = color.ToString();
        _suppressHexSync = false;
    }

    private void HexTextBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyHexText();
        }
    }

    private void HexTextBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        ApplyHexText();
    }

    private void ApplyHexText()
    {
        if (_suppressHexSync)
        {
            return;
        }

        try
        {
            // Text that Parse rejects throws FormatException, and the catch block restores the hex
            // text from the sliders.
            var color = RgbColorText.Parse(HexTextBox.Text);
            _suppressHexSync = true;
            RedSlider.Value = color.R;
            GreenSlider.Value = color.G;
            BlueSlider.Value = color.B;
            _suppressHexSync = false;
            UpdatePreview();
        }
        catch (FormatException)
        {
            SyncHexFromSliders();
        }
    }

    /// <summary>
    /// The sliders snap to whole numbers from 0 to 255, so each cast keeps the exact value.
    /// </summary>
    private Rgb24 CurrentColor() => new(
        (byte)RedSlider.Value,
        (byte)GreenSlider.Value,
        (byte)BlueSlider.Value);

    private void UpdatePreview()
    {
        if (PreviewRectangle is null)
        {
            return;
        }

        var color = CurrentColor();
        PreviewRectangle.Fill = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Alpha and the transparent flag are stored separately from the RGB colour; the preview
        // shows only the RGB colour.
        Result = new PaletteEntrySnapshot(
            CurrentColor(),
            (byte)AlphaSlider.Value,
            TransparentCheckBox.IsChecked == true,
            ShowInPaletteCheckBox.IsChecked == true,
            NoteTextBox.Text);
        DialogResult = true;
    }
}
