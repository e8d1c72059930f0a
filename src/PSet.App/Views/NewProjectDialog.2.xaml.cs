/*
 * Collects the settings for a new project (canvas size, dot aspect, guide spacing, palette) and
 * builds the project from them. When the window loads, it fills the palette list from the
 * repository with a "no palette" option first, and the preset list from the shared
 * PresetCollection. Then it selects a default preset, whose selection handler copies that preset's
 * values into the fields. The user can save the current fields as a new preset, which is appended
 * to that collection and written to disk. The caller shows the dialog and, once OK has validated
 * the fields, calls CreateProject, which reads them again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using PSet.App.Bootstrap;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class NewProjectDialog : Window
{
    /// <summary>
    /// The collection is shared with the caller. Saving a preset here adds to it in place before
    /// persisting it.
    /// </summary>
    private readonly IPresetRepository _presetRepository;
    private readonly PresetCollection _presets;
    private readonly AppSettings _appSettings;
    /// <summary>
    /// Starts empty and is replaced once loading finishes, so FindMatchingOption finds nothing
    /// until then.
    /// </summary>
    private List<PaletteSourceOption> _paletteOptions = new();

    public NewProjectDialog(IPaletteRepository paletteRepository, IPresetRepository presetRepository, PresetCollection presets, AppSettings appSettings)
    {
        InitializeComponent();
        _presetRepository = presetRepository;
        _presets = presets;
        _appSettings = appSettings;
        // Loading waits for the Loaded event so the combo boxes exist before their sources and
        // selections are set.
        Loaded += (_, _) => InitializeAsync(paletteRepository);
    }

    private async Task InitializeAsync(IPaletteRepository paletteRepository)
    {
        _paletteOptions = await PaletteSourceOptionLoader.LoadAsync(paletteRepository);
        // The blank option goes at index 0, so the list is never empty after this point and the
        // else branch below always selects it.
        _paletteOptions.Insert(0, CreateBlankPaletteOption());

        PaletteComboBox.ItemsSource = _paletteOptions;
        PresetComboBox.ItemsSource = _presets.Presets;

        var defaultPreset = ResolveDefaultPreset();
        if (defaultPreset is not null)
        {
            // Setting SelectedItem raises SelectionChanged, and PresetComboBox_OnSelectionChanged
            // fills the fields, palette, size text and preview. The else branch does the size and
            // preview updates itself because no preset drives them.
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
    /// Returns the preset whose Id equals DefaultPresetId. If there is none or no id is set, it
    /// returns the first preset; it returns null only when there are no presets.
    /// </summary>
    private Preset? ResolveDefaultPreset()
    {
        var id = _presets.DefaultPresetId;
        if (id is not null)
        {
            foreach (var preset in _presets.Presets)
            {
                if (preset.Id == id)
                {
                    return preset;
                }
            }
        }

        return _presets.Presets.Count > 0 ? _presets.Presets[0] : null;
    }

    private void PresetComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PresetComboBox.SelectedItem is not Preset preset)
        {
            return;
        }

        WidthTextBox.Text = preset.CanvasWidth.ToString();
        HeightTextBox.Text = preset.CanvasHeight.ToString();
        (preset.DotAspect == DotAspect.Tall ? TallRadio : SquareRadio).IsChecked = true;
        GuideGridXTextBox.Text = preset.GuideGridX.ToString();
        GuideGridYTextBox.Text = preset.GuideGridY.ToString();

        // Only a palette option with the same file path is reselected. A preset with any other
        // kind of source leaves the current palette choice as it is.
        var matched = FindMatchingOption(preset.Palette);
        if (matched is not null)
        {
            PaletteComboBox.SelectedItem = matched;
        }

        UpdateOutputSizeText();
        UpdatePalettePreview();
    }

    private static PaletteSourceOption CreateBlankPaletteOption()
    {
        return new PaletteSourceOption
        {
            DisplayName = "(パレットなし)",
            IsBlank = true,
            Palette = ProjectFactory.CreateBlankPalette(),
        };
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
    /// Two sources count as equal only when both are file sources with equal paths. Null, inline
    /// and any other kind always compare unequal.
    /// </summary>
    private static bool SourceEquals(PresetPaletteSource? a, PresetPaletteSource? b)
    {
        return a is FilePaletteSource file && b is FilePaletteSource otherFile && file.Path == otherFile.Path;
    }

    private void PaletteComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePalettePreview();
    }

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
                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(entry.Color.R, entry.Color.G, entry.Color.B)),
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
        // TextChanged and Checked can fire while InitializeComponent is still building the XAML,
        // before this element is assigned.
        if (OutputSizeText is null)
        {
            return;
        }

        if (!TryReadCanvasSize(out var width, out var height))
        {
            OutputSizeText.Text = "出力サイズ: －";
            return;
        }

        // Output pixels are dots times the aspect's pixel-per-dot factors. For example, a 32-dot
        // width gives 32 × PixelPerDotX pixels.
        var aspect = AspectMetrics.For(TallRadio.IsChecked == true ? DotAspect.Tall : DotAspect.Square);
        OutputSizeText.Text = $"出力サイズ: PNG {width * aspect.PixelPerDotX} × {height * aspect.PixelPerDotY} ピクセル";
    }

    /// <summary>
    /// Succeeds only when both fields parse as integers and both are positive. On failure the out
    /// values are still set (0 or the parsed number), so callers must check the result.
    /// </summary>
    private bool TryReadCanvasSize(out int width, out int height)
    {
        var widthParsed = int.TryParse(WidthTextBox.Text, out width);
        var heightParsed = int.TryParse(HeightTextBox.Text, out height);
        return widthParsed && heightParsed && width > 0 && height > 0;
    }

    private async void SavePresetButton_OnClick(object sender, RoutedEventArgs e)
    {
        var name = SavePresetNameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "プリセット名を入力してください。", "プリセットとして保存", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!TryBuildPreset(name, out var preset, out var error))
        {
            MessageBox.Show(this, error, "プリセットとして保存", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The null-forgiving operator holds because TryBuildPreset returned true. Selecting the
        // new preset afterwards reruns the selection handler, which writes the same values back
        // into the fields.
        _presets.Presets.Add(preset!);
        await _presetRepository.SaveAsync(_presets, AppDataPaths.PresetsFile);
        PresetComboBox.SelectedItem = preset;
        SavePresetNameTextBox.Clear();
    }

    private bool TryBuildPreset(string name, out Preset? preset, out string error)
    {
        preset = null;
        if (!TryReadCanvasSize(out var width, out var height))
        {
            error = "キャンバスサイズを正しく入力してください。";
            return false;
        }

        if (PaletteComboBox.SelectedItem is not PaletteSourceOption option)
        {
            error = "パレットを選択してください。";
            return false;
        }

        // The blank option's Source is null, so a preset must point at a palette file.
        var paletteSource = option.Source;
        if (paletteSource is null)
        {
            error = "(パレットなし)はプリセットとして保存できません。パレットファイルを選択してください。";
            return false;
        }

        if (!int.TryParse(GuideGridXTextBox.Text, out var guideX) || guideX <= 0
            || !int.TryParse(GuideGridYTextBox.Text, out var guideY) || guideY <= 0)
        {
            error = "補助グリッド間隔を正しく入力してください。";
            return false;
        }

        // Each saved preset gets a fresh GUID, so saving twice under the same name adds two
        // entries instead of replacing one.
        preset = new Preset
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            CanvasWidth = width,
            CanvasHeight = height,
            DotAspect = TallRadio.IsChecked == true ? DotAspect.Tall : DotAspect.Square,
            Palette = paletteSource,
            GuideGridX = guideX,
            GuideGridY = guideY,
        };

        error = string.Empty;
        return true;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // OK checks the canvas size, the guide spacing and the palette; CreateProject reads them
        // again.
        if (!TryReadCanvasSize(out _, out _))
        {
            MessageBox.Show(this, "キャンバスサイズを正しく入力してください。", "新規作成", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(GuideGridXTextBox.Text, out var guideX) || guideX <= 0
            || !int.TryParse(GuideGridYTextBox.Text, out var guideY) || guideY <= 0)
        {
            MessageBox.Show(this, "補助グリッド間隔を正しく入力してください。", "新規作成", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (PaletteComboBox.SelectedItem is not PaletteSourceOption)
        {
            MessageBox.Show(this, "パレットを選択してください。", "新規作成", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }

    /// <summary>
    /// Call this only after OK has set DialogResult: the parse results are ignored here, so
    /// unvalidated text would give zero sizes or spacing and the cast below would fail with no
    /// selected palette.
    /// </summary>
    public Project CreateProject()
    {
        TryReadCanvasSize(out var width, out var height);
        int.TryParse(GuideGridXTextBox.Text, out var guideX);
        int.TryParse(GuideGridYTextBox.Text, out var guideY);
        var option = (PaletteSourceOption)PaletteComboBox.SelectedItem;

        var preset = new Preset
        {
            Id = Guid.NewGuid().ToString(),
            Name = "新規作成",
            CanvasWidth = width,
            CanvasHeight = height,
            DotAspect = TallRadio.IsChecked == true ? DotAspect.Tall : DotAspect.Square,
            Palette = option.Source ?? new InlinePaletteSource { Palette = option.Palette },
            GuideGridX = guideX,
            GuideGridY = guideY,
        };

        return ProjectFactory.CreateProject(preset, option.Palette, _appSettings.ShowDotGridByDefault);
    }
}
