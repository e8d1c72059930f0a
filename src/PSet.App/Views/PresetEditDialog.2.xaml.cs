/*
 * A modal dialog that creates or edits a Preset: its name, canvas size, dot aspect, palette source
 * and guide grid spacing. The constructor fills the text fields and radio buttons from an existing
 * preset, and keeps that preset's Id or makes a new GUID. The palette options are loaded
 * asynchronously once the window has loaded, and the existing palette source is matched against
 * them. OK checks the fields in a fixed order, builds a new Preset into Result and closes the
 * dialog with true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PresetEditDialog : Window
{
    /// <summary>
    /// Keeping the existing Id means an edited preset comes back with the same Id, while an added
    /// one gets a fresh GUID.
    /// </summary>
    private readonly string _presetId;
    private List<PaletteSourceOption> _paletteOptions = [];

    /// <summary>
    /// Assigned only when OK passes every check, so it should be read only after ShowDialog has
    /// returned true.
    /// </summary>
    public Preset Result { get; private set; } = null!;

    public PresetEditDialog(IPaletteRepository paletteRepository, Preset? existing)
    {
        InitializeComponent();

        _presetId = existing?.Id ?? Guid.NewGuid().ToString();
        Title = existing is null ? "プリセットを追加" : "プリセットを編集";

        if (existing is not null)
        {
            NameTextBox.Text = existing.Name;
            WidthTextBox.Text = existing.CanvasWidth.ToString();
            HeightTextBox.Text = existing.CanvasHeight.ToString();
            (existing.DotAspect == DotAspect.Tall ? TallRadio : SquareRadio).IsChecked = true;
            GuideGridXTextBox.Text = existing.GuideGridX.ToString();
            GuideGridYTextBox.Text = existing.GuideGridY.ToString();
        }

        // The text fields are filled right away, but the palette list has to wait for the
        // repository, so it is loaded after Loaded.
        Loaded += (_, _) => _ = InitializeAsync(paletteRepository, existing?.Palette);
    }

    private async Task InitializeAsync(IPaletteRepository paletteRepository, PresetPaletteSource? existingSource)
    {
        _paletteOptions = await PaletteSourceOptionLoader.LoadAsync(paletteRepository);
        PaletteComboBox.ItemsSource = _paletteOptions;

        var selected = existingSource is null ? null : FindMatchingOption(existingSource);
        // If no option matches the existing source, or there is none, the first option is picked,
        // or nothing when the list is empty.
        PaletteComboBox.SelectedItem = selected ?? (_paletteOptions.Count > 0 ? _paletteOptions[0] : null);
        // Called directly to cover the case where setting SelectedItem raises no selection change,
        // such as an empty list.
        UpdatePalettePreview();
    }

    private PaletteSourceOption? FindMatchingOption(PresetPaletteSource source)
    {
        foreach (var option in _paletteOptions)
        {
            if (SourceEquals(option.Source, source))
            {
                return option;
            }
        }

        return null;
    }

    /// <summary>
    /// Only two file sources with exactly the same path string match. Any other kind of source
    /// never matches, so it falls back to the first option.
    /// </summary>
    private static bool SourceEquals(PresetPaletteSource a, PresetPaletteSource b)
    {
        return a is FilePaletteSource fa && b is FilePaletteSource fb && fa.Path == fb.Path;
    }

    private void PaletteComboBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdatePalettePreview();
    }

    private void UpdatePalettePreview()
    {
        // The old swatches are cleared first so they do not pile up, and with no selection the
        // preview stays empty.
        PalettePreview.Children.Clear();
        if (PaletteComboBox.SelectedItem is not PaletteSourceOption option)
        {
            return;
        }

        // Each palette entry gets one opaque 16 × 16 swatch, built from its red, green and blue
        // values.
        foreach (var entry in option.Palette.Entries)
        {
            var swatch = new System.Windows.Shapes.Rectangle
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(1),
                Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(entry.Color.R, entry.Color.G, entry.Color.B))
            };
            PalettePreview.Children.Add(swatch);
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "名前を入力してください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Width and height must parse as integers above zero. For example, "64" is accepted, while
        // "0", "-5" and "abc" are refused.
        if (!int.TryParse(WidthTextBox.Text, out var width) || width <= 0
            || !int.TryParse(HeightTextBox.Text, out var height) || height <= 0)
        {
            MessageBox.Show(this, "キャンバスサイズを正しく入力してください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The checks run in order (name, size, palette, grid). The first one that fails shows a
        // warning and returns, leaving the dialog open.
        var option = PaletteComboBox.SelectedItem as PaletteSourceOption;
        // The { } pattern also refuses an option whose Source is null.
        if (option is null || option.Source is not { } paletteSource)
        {
            MessageBox.Show(this, "パレットを選択してください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The grid spacing follows the same rule as the canvas size: both values must be integers
        // above zero.
        if (!int.TryParse(GuideGridXTextBox.Text, out var gridX) || gridX <= 0
            || !int.TryParse(GuideGridYTextBox.Text, out var gridY) || gridY <= 0)
        {
            MessageBox.Show(this, "補助グリッド間隔を正しく入力してください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A new Preset is built each time instead of changing the existing one.
        Result = new Preset
        {
            Id = _presetId,
            Name = name,
            CanvasWidth = width,
            CanvasHeight = height,
            DotAspect = TallRadio.IsChecked == true ? DotAspect.Tall : DotAspect.Square,
            Palette = paletteSource,
            GuideGridX = gridX,
            GuideGridY = gridY
        };
        DialogResult = true;
    }
}
