/*
 * Manages the shared PresetCollection passed in. The list shows its presets, the right panel shows
 * details of the selected one, and the buttons reorder, add, duplicate, edit or delete presets or
 * mark the default. Each change alters the passed collection in place, then writes the whole
 * collection to the presets file and restores the selection. Adding and editing go through
 * PresetEditDialog. UpdateDetailPanel rebuilds the detail text from the current selection and
 * hides the panel when nothing is selected.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PSet.App.Bootstrap;
using PSet.App.Resources;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PresetManagementDialog : Window
{
    private readonly IPaletteRepository _paletteRepository;
    private readonly IPresetRepository _presetRepository;
    private readonly PresetCollection _presets;

    public PresetManagementDialog(
        IPaletteRepository paletteRepository,
        IPresetRepository presetRepository,
        PresetCollection presets)
    {
        InitializeComponent();
        _paletteRepository = paletteRepository;
        _presetRepository = presetRepository;
        _presets = presets;

        // The list reads straight from the shared collection, so the changes below also change
        // what the caller holds.
        PresetListBox.ItemsSource = _presets.Presets;
        if (_presets.Presets.Count > 0)
        {
            PresetListBox.SelectedIndex = 0;
        }

        UpdateDetailPanel();
    }

    private void PresetListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDetailPanel();

    private void UpdateDetailPanel()
    {
        if (PresetListBox.SelectedItem is not Preset preset)
        {
            DetailPanel.Visibility = Visibility.Collapsed;
            return;
        }

        DetailPanel.Visibility = Visibility.Visible;
        DetailNameText.Text = preset.Name;
        DetailCanvasText.Text = string.Format(Strings.Pre_Common_SizeFormat, preset.CanvasWidth, preset.CanvasHeight);
        DetailAspectText.Text = preset.DotAspect switch
        {
            Core.Model.DotAspect.Tall => Strings.Pre_Common_AspectTall,
            Core.Model.DotAspect.Wide15 => Strings.Pre_Common_AspectWide15,
            _ => Strings.Pre_Common_AspectSquare,
        };
        DetailPaletteText.Text = DescribePaletteSource(preset.Palette);
        DetailGuideGridText.Text = string.Format(Strings.Pre_Common_SizeFormat, preset.GuideGridX, preset.GuideGridY);
        // The default label appears only when this preset's Id equals DefaultPresetId.
        DetailIsDefaultText.Text = preset.Id == _presets.DefaultPresetId ? Strings.Pre_Management_DefaultPreset : string.Empty;
    }

    /// <summary>
    /// File sources show their path, inline sources show a fixed text, and anything else, null
    /// included, shows a dash.
    /// </summary>
    private static string DescribePaletteSource(PresetPaletteSource source) => source switch
    {
        FilePaletteSource file => string.Format(Strings.Pre_Management_PaletteFileFormat, file.Path),
        InlinePaletteSource => Strings.Pre_Management_PaletteInline,
        _ => "-",
    };

    private async void AddButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new PresetEditDialog(_paletteRepository, null) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Result is set whenever ShowDialog returned true, because the edit dialog assigns it
        // before setting DialogResult.
        _presets.Presets.Add(dialog.Result!);
        await SaveAsync();
        PresetListBox.SelectedItem = dialog.Result;
    }

    private async void DuplicateButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset source)
        {
            return;
        }

        // The copy gets a new Id so it never takes over the source's default status, and it is
        // inserted right after the source.
        var copy = new Preset
        {
            Id = Guid.NewGuid().ToString(),
            Name = string.Format(Strings.Pre_Management_CopyNameFormat, source.Name),
            CanvasWidth = source.CanvasWidth,
            CanvasHeight = source.CanvasHeight,
            DotAspect = source.DotAspect,
            Palette = source.Palette,
            GuideGridX = source.GuideGridX,
            GuideGridY = source.GuideGridY
        };

        var index = _presets.Presets.IndexOf(source);
        _presets.Presets.Insert(index + 1, copy);
        await SaveAsync();
        PresetListBox.SelectedItem = copy;
    }

    private async void EditButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset current)
        {
            return;
        }

        var dialog = new PresetEditDialog(_paletteRepository, current) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var index = _presets.Presets.IndexOf(current);
        // The edited preset keeps the same Id, so replacing it at the same index keeps both its
        // position and its default status.
        _presets.Presets[index] = dialog.Result!;
        await SaveAsync();
        PresetListBox.SelectedItem = dialog.Result;
    }

    private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset current)
        {
            return;
        }

        var confirm = MessageBox.Show(
            this,
            string.Format(Strings.Pre_Management_DeleteConfirmFormat, current.Name),
            Strings.Pre_Management_DeleteTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        _presets.Presets.Remove(current);
        // Deleting the default passes that role to the first remaining preset, or clears it when
        // the list is now empty.
        if (_presets.DefaultPresetId == current.Id)
        {
            _presets.DefaultPresetId = _presets.Presets.Count > 0 ? _presets.Presets[0].Id : null;
        }

        await SaveAsync();
        UpdateDetailPanel();
    }

    private async void SetDefaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset current)
        {
            return;
        }

        _presets.DefaultPresetId = current.Id;
        await SaveAsync();
        // Changing the default does not change the selection, so the panel is refreshed here to
        // show the default label.
        UpdateDetailPanel();
    }

    private async void MoveUpButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }

        var index = _presets.Presets.IndexOf(selected);
        // Covers both the first item and a preset that is not found (index -1).
        if (index <= 0)
        {
            return;
        }

        _presets.Presets.Move(index, index - 1);
        await SaveAsync();
        // Selected again so the moved preset stays selected after Move.
        PresetListBox.SelectedItem = selected;
    }

    private async void MoveDownButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }

        var index = _presets.Presets.IndexOf(selected);
        // For example, with three presets, index 2 is the last one and the move is skipped.
        if (index < 0 || index >= _presets.Presets.Count - 1)
        {
            return;
        }

        _presets.Presets.Move(index, index + 1);
        await SaveAsync();
        PresetListBox.SelectedItem = selected;
    }

    /// <summary>
    /// Saves the whole collection each time, not just the changed preset.
    /// </summary>
    private Task SaveAsync() => _presetRepository.SaveAsync(_presets, AppDataPaths.PresetsFile);

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
