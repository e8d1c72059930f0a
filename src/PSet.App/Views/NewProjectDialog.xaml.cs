/*
 * Builds a new project from canvas size, dot aspect, palette and guide spacing, and can also
 * append the current settings to the saved presets. After the window loads, palette options are
 * loaded asynchronously and a blank option is placed first. Picking a preset fills every field and
 * selects the palette option with the same file path. Size and aspect edits refresh the output
 * pixel size label, and palette changes redraw the swatch preview. OK checks only the size and the
 * palette selection; the caller then calls CreateProject, which reads the fields again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PSet.App.Bootstrap;
using PSet.App.Resources;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class NewProjectDialog : Window
{
    private readonly IPresetRepository _presetRepository;
    /// <summary>
    /// Shared preset collection: saving appends to it and then writes the whole collection back
    /// through the repository.
    /// </summary>
    private readonly PresetCollection _presets;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Empty until InitializeAsync finishes, so palette lookups before then find nothing.
    /// </summary>
    private List<PaletteSourceOption> _paletteOptions = [];

    public NewProjectDialog(IPaletteRepository paletteRepository, IPresetRepository presetRepository, PresetCollection presets, AppSettings appSettings)
    {
        InitializeComponent();

        _presetRepository = presetRepository;
        _presets = presets;
        _appSettings = appSettings;

        // Loading waits for Loaded, when the named controls exist; the handler returns at the
        // first await, so the options appear after the window does.
        this.LoadWhenLoaded(() => InitializeAsync(paletteRepository));
    }

    private async Task InitializeAsync(IPaletteRepository paletteRepository)
    {
        _paletteOptions = await PaletteSourceOptionLoader.LoadAsync(paletteRepository);

        // 手動定義（空のパレット）をパレット候補の先頭に注入する。
        _paletteOptions.Insert(0, CreateBlankPaletteOption());

        PaletteComboBox.ItemsSource = _paletteOptions;
        PresetComboBox.ItemsSource = _presets.Presets;

        // Selecting a preset runs PresetComboBox_OnSelectionChanged, which fills the fields and
        // refreshes both labels. Only when there is no preset does this method select the blank
        // option and refresh the labels itself.
        var defaultPreset = ResolveDefaultPreset();
        if (defaultPreset is not null)
        {
            PresetComboBox.SelectedItem = defaultPreset;
        }
        else if (_paletteOptions.Count > 0)
        {
            PaletteComboBox.SelectedIndex = 0;
            UpdateOutputSizeText();
            UpdatePalettePreview();
        }
    }

    /// <summary>
    /// Returns the preset whose Id equals DefaultPresetId. If no Id is set or none matches, it
    /// returns the first preset, or null when the collection is empty.
    /// </summary>
    private Preset? ResolveDefaultPreset()
    {
        var defaultId = _presets.DefaultPresetId;
        if (defaultId is not null)
        {
            foreach (var preset in _presets.Presets)
            {
                if (preset.Id == defaultId)
                {
                    return preset;
                }
            }
        }

        return _presets.Presets.Count > 0 ? _presets.Presets[0] : null;
    }

    private void PresetComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is null when the selection is cleared; the fields then keep their values.
        if (PresetComboBox.SelectedItem is not Preset preset)
        {
            return;
        }

        WidthTextBox.Text = preset.CanvasWidth.ToString();
        HeightTextBox.Text = preset.CanvasHeight.ToString();
        DotAspectRadios.Select(preset.DotAspect, SquareRadio, TallRadio, Wide15Radio);
        GuideGridXTextBox.Text = preset.GuideGridX.ToString();
        GuideGridYTextBox.Text = preset.GuideGridY.ToString();

        // プリセットが指す永続パレットに一致するエントリを選択する。
        var matched = FindMatchingOption(preset.Palette);
        // When nothing matches, for example for a preset whose palette file is not among the
        // loaded options, the current palette selection is kept.
        if (matched is not null)
        {
            PaletteComboBox.SelectedItem = matched;
        }

        UpdateOutputSizeText();
        UpdatePalettePreview();
    }

    private static PaletteSourceOption CreateBlankPaletteOption() => new()
    {
        DisplayName = Strings.Dlg_NewProject_NoPalette,
        IsBlank = true,
        Palette = ProjectFactory.CreateBlankPalette(),
    };

    /// <summary>
    /// Returns the first matching option in list order, so the blank option at index 0 is checked
    /// first but never matches.
    /// </summary>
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
    /// Only two file sources can be equal, compared by exact, case-sensitive path string. Any other
    /// source type, or a null source such as the blank option's, never matches.
    /// </summary>
    private static bool SourceEquals(PresetPaletteSource a, PresetPaletteSource b)
    {
        return a is FilePaletteSource fileA && b is FilePaletteSource fileB && fileA.Path == fileB.Path;
    }

    private void PaletteComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePalettePreview();
    }

    /// <summary>
    /// Clears the preview, then adds one 16x16 swatch for each entry shown in the palette. Swatches
    /// are filled from RGB alone, so alpha is not previewed.
    /// </summary>
    private void UpdatePalettePreview()
    {
        PalettePreview.Children.Clear();
        if (PaletteComboBox.SelectedItem is not PaletteSourceOption option)
        {
            return;
        }

        foreach (var entry in option.Palette.Entries)
        {
            if (!entry.ShowInPalette)
            {
                continue;
            }

            PalettePreview.Children.Add(new Rectangle
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(1),
                Fill = new SolidColorBrush(Color.FromRgb(entry.Color.R, entry.Color.G, entry.Color.B)),
            });
        }
    }

    private void SizeField_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateOutputSizeText();
    }

    private void AspectRadio_OnChecked(object sender, RoutedEventArgs e)
    {
        UpdateOutputSizeText();
    }

    private void UpdateOutputSizeText()
    {
        // XAMLの初期化前に発火する可能性があるため単独で判定する。
        if (OutputSizeText is null)
        {
            return;
        }

        // Text such as "abc", "0" or a blank field shows the no-size text instead of a computed
        // size.
        if (!TryReadCanvasSize(out var width, out var height))
        {
            OutputSizeText.Text = Strings.Dlg_Common_OutputSizeNone;
            return;
        }

        // The output is the canvas size scaled by the per-dot pixel counts of the selected aspect;
        // for example, a metric of 2 by 1 turns a 32 x 16 canvas into 64 x 16.
        var metrics = AspectMetrics.For(DotAspectRadios.Selected(TallRadio, Wide15Radio));
        OutputSizeText.Text = string.Format(
            Strings.Dlg_NewProject_OutputSizePng,
            width * metrics.PixelPerDotX,
            height * metrics.PixelPerDotY);
    }

    private bool TryReadCanvasSize(out int width, out int height)
    {
        // The non-short-circuit & runs both TryParse calls, so both out values are always
        // assigned; && then requires both to be positive.
        return int.TryParse(WidthTextBox.Text, out width) & int.TryParse(HeightTextBox.Text, out height) && width > 0 && height > 0;
    }

    private async void SavePresetButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Whitespace-only names trim to empty and are rejected. An existing name is accepted,
        // since each preset gets a fresh Guid as its Id.
        var name = SavePresetNameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Strings.Dlg_NewProject_EnterPresetName, Strings.Dlg_NewProject_SaveAsPresetTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryBuildPreset(name, out var preset, out var error))
        {
            MessageBox.Show(this, error, Strings.Dlg_NewProject_SaveAsPresetTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _presets.Presets.Add(preset);
        // The new preset is added in memory first, then the whole collection is written to the
        // presets file.
        await _presetRepository.SaveAsync(_presets, AppDataPaths.PresetsFile);

        // Selecting the saved preset runs PresetComboBox_OnSelectionChanged, which writes the same
        // values back into the fields.
        PresetComboBox.SelectedItem = preset;
        SavePresetNameTextBox.Clear();
    }

    /// <summary>
    /// プリセットコレクションに保存する <see cref="Preset"/> を画面状態から組み立てる。
    /// 現状の選択（ファイルパレット／手動定義）を <see cref="PresetPaletteSource"/> に変換する。
    /// </summary>
    private bool TryBuildPreset(string name, out Preset preset, out string error)
    {
        // Assigned only to satisfy the out parameter; callers use preset only when the method
        // returns true.
        preset = null!;

        if (!TryReadCanvasSize(out var width, out var height))
        {
            error = Strings.Dlg_Common_InvalidCanvasSize;
            return false;
        }

        if (PaletteComboBox.SelectedItem is not PaletteSourceOption selectedOption)
        {
            error = Strings.Dlg_NewProject_SelectPalette;
            return false;
        }

        var paletteSource = selectedOption.Source;
        if (paletteSource is null)
        {
            // 手動定義（空）はプリセット保存に永続ファイルを持たないため、保存対象にしない。
            error = Strings.Dlg_NewProject_NoPaletteCannotSave;
            return false;
        }

        // Both intervals must parse and be at least 1; because || stops at the first failure,
        // gridY is read only when gridX is valid.
        if (!int.TryParse(GuideGridXTextBox.Text, out var gridX) || gridX <= 0 || !int.TryParse(GuideGridYTextBox.Text, out var gridY) || gridY <= 0)
        {
            error = Strings.Dlg_NewProject_InvalidGuideGrid;
            return false;
        }

        preset = new Preset
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            CanvasWidth = width,
            CanvasHeight = height,
            DotAspect = DotAspectRadios.Selected(TallRadio, Wide15Radio),
            Palette = paletteSource,
            GuideGridX = gridX,
            GuideGridY = gridY,
        };

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Size, guide grid and palette selection are checked here; CreateProject relies on all
    /// three having passed.
    /// </summary>
    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!TryReadCanvasSize(out _, out _))
        {
            MessageBox.Show(this, Strings.Dlg_Common_InvalidCanvasSize, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(GuideGridXTextBox.Text, out var gridX) || gridX <= 0 || !int.TryParse(GuideGridYTextBox.Text, out var gridY) || gridY <= 0)
        {
            MessageBox.Show(this, Strings.Dlg_NewProject_InvalidGuideGrid, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (PaletteComboBox.SelectedItem is not PaletteSourceOption)
        {
            MessageBox.Show(this, Strings.Dlg_NewProject_SelectPalette, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }

    /// <summary>
    /// Call this only after the dialog closed with OK, because it assumes a valid size and guide
    /// grid and a selected palette option (the cast uses !).
    /// </summary>
    public Project CreateProject()
    {
        TryReadCanvasSize(out var width, out var height);
        int.TryParse(GuideGridXTextBox.Text, out var gridX);
        int.TryParse(GuideGridYTextBox.Text, out var gridY);
        var selectedOption = (PaletteSourceOption)PaletteComboBox.SelectedItem!;

        // A preset that exists only in memory describes the project. The blank option has no
        // source, so its in-memory palette is wrapped in an InlinePaletteSource instead.
        var preset = new Preset
        {
            Id = Guid.NewGuid().ToString(),
            Name = Strings.Dlg_NewProject_NewProjectName,
            CanvasWidth = width,
            CanvasHeight = height,
            DotAspect = DotAspectRadios.Selected(TallRadio, Wide15Radio),
            Palette = selectedOption.Source ?? new InlinePaletteSource { Palette = selectedOption.Palette },
            GuideGridX = gridX,
            GuideGridY = gridY,
        };

        // The already loaded palette is passed alongside the preset, together with the user's
        // default dot-grid visibility.
        return ProjectFactory.CreateProject(preset, selectedOption.Palette, _appSettings.ShowDotGridByDefault);
    }
}
