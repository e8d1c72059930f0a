/*
 * Edits one canvas preset, or creates one when no existing preset is given, and hands back a new
 * Preset in Result. The constructor fills the text fields from the existing preset. Palette
 * choices load asynchronously once the window is shown, then the saved palette is selected again
 * and previewed as colour swatches. OK checks the name, canvas size, palette and guide grid in
 * that order; the first failure shows a warning and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PSet.App.Resources;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PresetEditDialog : Window
{
    private readonly string _presetId;
    private List<PaletteSourceOption> _paletteOptions = new();

    public Preset? Result { get; private set; }

    public PresetEditDialog(IPaletteRepository paletteRepository, Preset? existing)
    {
        InitializeComponent();
        // Editing keeps the existing Id, so the caller can replace the preset in place and a
        // default set by Id still points at it; a new preset gets a fresh GUID.
        _presetId = existing?.Id ?? Guid.NewGuid().ToString();
        Title = existing is null ? Strings.Pre_Edit_AddTitle : Strings.Pre_Edit_Title;

        if (existing is not null)
        {
            NameTextBox.Text = existing.Name;
            WidthTextBox.Text = existing.CanvasWidth.ToString();
            HeightTextBox.Text = existing.CanvasHeight.ToString();
            DotAspectRadios.Select(existing.DotAspect, SquareRadio, TallRadio, Wide15Radio);
            GuideGridXTextBox.Text = existing.GuideGridX.ToString();
            GuideGridYTextBox.Text = existing.GuideGridY.ToString();
        }

        // Palette options are filled only after Loaded. Until then the combo box is empty, and OK
        // reports that a palette is required.
        this.LoadWhenLoaded(() => InitializeAsync(paletteRepository, existing?.Palette));
    }

    private async System.Threading.Tasks.Task InitializeAsync(IPaletteRepository paletteRepository, PresetPaletteSource? existingSource)
    {
        _paletteOptions = await PaletteSourceOptionLoader.LoadAsync(paletteRepository);
        PaletteComboBox.ItemsSource = _paletteOptions;

        var selection = existingSource is null ? null : FindMatchingOption(existingSource);
        // Falls back to the first option when there is no saved source or no match, and to no
        // selection when the list is empty.
        PaletteComboBox.SelectedItem = selection ?? (_paletteOptions.Count > 0 ? _paletteOptions[0] : null);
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
    /// Only file sources match, by exact path; any other pair counts as unequal, so such a saved
    /// source falls back to the first option.
    /// </summary>
    private static bool SourceEquals(PresetPaletteSource a, PresetPaletteSource b)
        => a is FilePaletteSource sa && b is FilePaletteSource sb && sa.Path == sb.Path;

    private void PaletteComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePalettePreview();

    private void UpdatePalettePreview()
    {
        // Cleared first so that switching palettes replaces the swatches instead of adding to
        // them.
        PalettePreview.Children.Clear();
        if (PaletteComboBox.SelectedItem is not PaletteSourceOption option)
        {
            return;
        }

        foreach (var entry in option.Palette.Entries)
        {
            // One 16×16 swatch per palette entry, drawn opaque from its RGB values.
            PalettePreview.Children.Add(new Rectangle
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(1),
                Fill = new SolidColorBrush(Color.FromRgb(entry.Color.R, entry.Color.G, entry.Color.B))
            });
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Strings.Pre_Edit_NameRequired, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Zero, negative or non-numeric text is rejected; for example, width "32" with height "0"
        // shows the canvas size warning.
        if (!int.TryParse(WidthTextBox.Text, out var width) || width <= 0
            || !int.TryParse(HeightTextBox.Text, out var height) || height <= 0)
        {
            MessageBox.Show(this, Strings.Pre_Edit_CanvasSizeInvalid, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An option whose Source is null cannot be saved.
        if (PaletteComboBox.SelectedItem is not PaletteSourceOption option || option.Source is null)
        {
            MessageBox.Show(this, Strings.Pre_Edit_PaletteRequired, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(GuideGridXTextBox.Text, out var guideGridX) || guideGridX <= 0
            || !int.TryParse(GuideGridYTextBox.Text, out var guideGridY) || guideGridY <= 0)
        {
            MessageBox.Show(this, Strings.Pre_Edit_GuideGridInvalid, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result = new Preset
        {
            Id = _presetId,
            Name = name,
            CanvasWidth = width,
            CanvasHeight = height,
            DotAspect = DotAspectRadios.Selected(TallRadio, Wide15Radio),
            Palette = option.Source,
            GuideGridX = guideGridX,
            GuideGridY = guideGridY
        };
        DialogResult = true;
    }
}
