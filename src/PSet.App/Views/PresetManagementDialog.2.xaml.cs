/*
 * Lets the user maintain the preset collection passed in. A list box shows the collection's
 * Presets list, and selecting an entry fills a read-only detail panel. Adding and editing go
 * through PresetEditDialog, while duplicating, deleting, choosing the default and reordering are
 * done here on the collection itself. Each handler that changes something follows the same order:
 * change the collection in memory, await SaveAsync to write the whole collection to the presets
 * file, then reselect an entry or refresh the panel. The caller's collection object is changed in
 * place.
 */
using System.Windows;
using System.Windows.Controls;
using PSet.App.Bootstrap;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

/// <summary>
/// プリセットを管理するダイアログ。プリセットの一覧、追加、複製、編集（削除を含む）、
/// 既定プリセットの設定、表示順の変更ができます。
/// </summary>
public partial class PresetManagementDialog : System.Windows.Window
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

        // The list box shows the collection's own list, so the handlers below change
        // _presets.Presets, not the list box items.
        PresetListBox.ItemsSource = _presets.Presets;
        // Select the first preset so the panel has content. With an empty list nothing is selected
        // and the panel stays collapsed.
        if (_presets.Presets.Count > 0)
        {
            PresetListBox.SelectedIndex = 0;
        }

        // Called here so the panel state is right even when no selection was made above.
        UpdateDetailPanel();
    }

    private void PresetListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDetailPanel();
    }

    private void UpdateDetailPanel()
    {
        // When nothing is selected, for example after the last preset is deleted, the panel is
        // hidden rather than left showing old values.
        if (PresetListBox.SelectedItem is not Preset preset)
        {
            DetailPanel.Visibility = Visibility.Collapsed;
            return;
        }

        DetailPanel.Visibility = Visibility.Visible;
        DetailNameText.Text = preset.Name;
        DetailCanvasText.Text = $"{preset.CanvasWidth} × {preset.CanvasHeight} ドット";
        // Any DotAspect other than TallPixel gets the square label.
        DetailAspectText.Text = preset.DotAspect == PSet.Core.Model.DotAspect.TallPixel ? "縦長 1:2" : "正方形 1:1";
        DetailPaletteText.Text = DescribePaletteSource(preset.Palette);
        DetailGuideGridText.Text = $"{preset.GuideGridX} × {preset.GuideGridY} ドット";
        // Only the preset whose Id matches DefaultPresetId gets the label; every other preset gets
        // an empty string.
        DetailIsDefaultText.Text = preset.Id == _presets.DefaultPresetId ? "既定プリセット" : string.Empty;
    }

    /// <summary>
    /// The discard arm also matches null, so a null source shows "-".
    /// </summary>
    private static string DescribePaletteSource(PresetPaletteSource source) => source switch
    {
        FilePaletteSource file => "ファイル: " + file.Path,
        InlinePaletteSource => "埋め込み",
        _ => "-"
    };

    private async void AddButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Passing null opens the editor for a new preset. On OK its Result is appended to the end
        // of the list.
        var dialog = new PresetEditDialog(_paletteRepository, null) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        _presets.Presets.Add(dialog.Result);
        await SaveAsync();
        // Selecting the result after the save moves the detail panel to the new entry.
        PresetListBox.SelectedItem = dialog.Result;
    }

    private async void DuplicateButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }
        // A new Guid gives the copy its own Id for default tracking. Palette is a reference type,
        // so the copy shares the source's palette object.
        var copy = new Preset
        {
            Id = System.Guid.NewGuid().ToString(),
            Name = selected.Name + " のコピー",
            CanvasWidth = selected.CanvasWidth,
            CanvasHeight = selected.CanvasHeight,
            DotAspect = selected.DotAspect,
            Palette = selected.Palette,
            GuideGridX = selected.GuideGridX,
            GuideGridY = selected.GuideGridY
        };
        // The copy goes right after its source: a preset at index 2 yields a copy at index 3.
        int index = _presets.Presets.IndexOf(selected);
        _presets.Presets.Insert(index + 1, copy);
        await SaveAsync();
        PresetListBox.SelectedItem = copy;
    }

    private async void EditButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }
        var dialog = new PresetEditDialog(_paletteRepository, selected) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The result replaces the old object at the same index, so the list order is kept.
        int index = _presets.Presets.IndexOf(selected);
        _presets.Presets[index] = dialog.Result;
        await SaveAsync();
        PresetListBox.SelectedItem = dialog.Result;
    }

    private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }
        // Nothing is removed unless the user answers Yes.
        if (System.Windows.MessageBox.Show(this,
                "プリセット「" + selected.Name + "」を削除しますか？",
                "プリセットの削除",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        _presets.Presets.Remove(selected);
        // If the deleted preset was the default, that role passes to whatever preset is now first.
        // If the list is empty, the default is set to null, so it does not point at the removed
        // preset.
        if (_presets.DefaultPresetId == selected.Id)
        {
            _presets.DefaultPresetId = _presets.Presets.Count > 0 ? _presets.Presets[0].Id : null;
        }
        await SaveAsync();
        UpdateDetailPanel();
    }

    private async void SetDefaultButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }
        // Only the Id is stored. The panel refresh after the save shows the default label on this
        // entry.
        _presets.DefaultPresetId = selected.Id;
        await SaveAsync();
        UpdateDetailPanel();
    }

    private async void MoveUpButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }
        int index = _presets.Presets.IndexOf(selected);
        // index <= 0 covers both the first entry and an item not found in the list (-1).
        if (index <= 0)
        {
            return;
        }
        _presets.Presets.Move(index, index - 1);
        await SaveAsync();
        // Reselect so the moved item stays selected and shown in the panel.
        PresetListBox.SelectedItem = selected;
    }

    private async void MoveDownButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetListBox.SelectedItem is not Preset selected)
        {
            return;
        }
        int index = _presets.Presets.IndexOf(selected);
        // With 3 presets, index 2 is the last one (Count - 1 = 2), so nothing moves.
        if (index < 0 || index >= _presets.Presets.Count - 1)
        {
            return;
        }
        _presets.Presets.Move(index, index + 1);
        await SaveAsync();
        PresetListBox.SelectedItem = selected;
    }

    /// <summary>
    /// Writes the whole collection to the fixed presets file. Every change in this dialog is saved
    /// through here.
    /// </summary>
    private Task SaveAsync() =>
        _presetRepository.SaveAsync(_presets, AppDataPaths.PresetsFile);

    private void CloseButton_OnClick(object sender, RoutedEventArgs e) => Close();
}
