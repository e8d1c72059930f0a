/*
 * Edits one palette entry: its RGB colour, alpha, transparent flag, palette visibility and note.
 * Result is returned to the caller only when OK is pressed. The RGB sliders and a hex text box
 * mirror each other. Moving a slider rewrites the hex text, and a hex value is applied on Enter or
 * lost focus; the _suppressHexSync flag keeps the two from feeding back into each other.
 */
using System.Windows;
using System.Windows.Controls;
using PSet.Core.Commands;
using PSet.Core.Model;
using PSet.Formats.Conversion;

namespace PSet.App.Views;

public partial class PaletteEntryEditDialog : Window
{
    /// <summary>
    /// Set while code writes HexTextBox or the sliders, so ApplyHexText ignores changes that come
    /// from those writes.
    /// </summary>
    private bool _suppressHexSync;

    /// <summary>
    /// Starts as the initial value, so a cancelled dialog still returns the unchanged entry.
    /// </summary>
    public PaletteEntrySnapshot Result { get; private set; }

    public PaletteEntryEditDialog(int index, PaletteEntrySnapshot initial)
    {
        InitializeComponent();
        Result = initial;
        IndexText.Text = $"インデックス {index}";
        LoadValue(initial);
    }

    /// <summary>
    /// Returns true with the edited snapshot only when the dialog closes through OK. Otherwise
    /// result is the untouched initial value.
    /// </summary>
    public static bool Edit(Window owner, int index, PaletteEntrySnapshot initial, out PaletteEntrySnapshot result)
    {
        var dialog = new PaletteEntryEditDialog(index, initial)
        {
            Owner = owner,
        };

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

        // Called explicitly because ValueChanged does not fire when a slider already holds the
        // loaded value.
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
        // Slider ValueChanged can fire during InitializeComponent, before the hex box exists.
        if (HexTextBox is null)
        {
            return;
        }

        _suppressHexSync = true;
        var color = CurrentColor();
        HexTextBox.Text = color.ToString();
        _suppressHexSync = false;
    }

    private void HexTextBox_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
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
            // Setting the sliders raises ColorSlider_OnValueChanged, which rewrites the hex box
            // from the slider values. Text that fails to parse is replaced the same way in the
            // catch.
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

    private Rgb24 CurrentColor()
    {
        // Casting to byte drops the fraction of the slider value, so 127.9 becomes 127.
        return new Rgb24((byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
    }

    private void UpdatePreview()
    {
        if (PreviewRectangle is null)
        {
            return;
        }

        var color = CurrentColor();
        PreviewRectangle.Fill = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Alpha is truncated to a byte the same way as the RGB channels.
        Result = new PaletteEntrySnapshot(
            CurrentColor(),
            (byte)AlphaSlider.Value,
            TransparentCheckBox.IsChecked == true,
            ShowInPaletteCheckBox.IsChecked == true,
            NoteTextBox.Text);
        DialogResult = true;
    }
}
