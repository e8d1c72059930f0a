using System;
using System.Windows;
using System.Windows.Controls;
using PSet.Core.Imaging;
using PSet.Core.Services;

namespace PSet.App.Views;

/// <summary>
/// The "CRT effect..." screen: sliders for the four CRT image filter parameters
/// (<see cref="CrtFilterValues"/>) plus preset buttons. Every change is applied
/// to the settings right away and reported through the change callback;
/// <see cref="CrtFilterValues.Clamp"/> is applied to the slider values before
/// they are stored.
/// </summary>
public partial class CrtSettingsDialog : Window
{
    private readonly CrtFilterSettings _settings;
    private readonly Action _onChanged;
    private readonly CrtFilterValues _originalValues;
    private readonly bool _originalSmoothstep;
    private readonly int _originalScanlineNativeHeight;

    // The saved Weak/Medium/Strong presets as they were when the dialog
    // opened, so Cancel can put them back as well.
    private readonly CrtFilterValues _originalWeak;
    private readonly CrtFilterValues _originalMedium;
    private readonly CrtFilterValues _originalStrong;

    /// <summary>
    /// Starts true so that events raised while InitializeComponent and LoadFromSettings fill the
    /// controls neither write to the settings nor call the change callback.
    /// </summary>
    private bool _suppressUpdate = true;

    public CrtSettingsDialog(CrtFilterSettings settings, Action onChanged)
    {
        InitializeComponent();
        _settings = settings;
        _onChanged = onChanged;
        // These values are captured before anything in the dialog can change the settings, and
        // Cancel writes them back.
        _originalValues = settings.Values;
        _originalSmoothstep = settings.SmoothstepEnabled;
        _originalScanlineNativeHeight = settings.ScanlineNativeHeightOverride;
        _originalWeak = settings.GetPreset(CrtPreset.Weak);
        _originalMedium = settings.GetPreset(CrtPreset.Medium);
        _originalStrong = settings.GetPreset(CrtPreset.Strong);

        LoadFromSettings();
        // Cleared only after loading, so filling the controls reports nothing.
        _suppressUpdate = false;
    }

    /// <summary>
    /// Shows the dialog modally and returns true when OK was pressed. Cancel
    /// restores the settings/presets to what they were when the dialog
    /// opened; OK keeps the changes already applied live through
    /// <paramref name="onChanged"/>.
    /// </summary>
    public static bool Edit(Window owner, CrtFilterSettings settings, Action onChanged)
    {
        var dialog = new CrtSettingsDialog(settings, onChanged) { Owner = owner };
        bool accepted = dialog.ShowDialog() == true;
        if (!accepted)
        {
            dialog.CancelButton_OnClick(dialog, new RoutedEventArgs());
        }
        return accepted;
    }

    private void LoadFromSettings()
    {
        ScanlineSlider.Value = _settings.Values.ScanlineStrength;
        VignetteSlider.Value = _settings.Values.VignetteStrength;
        AberrationSlider.Value = _settings.Values.AberrationPx;
        CurvatureSlider.Value = _settings.Values.CurvatureAmount;
        SmoothstepCheckBox.IsChecked = _settings.SmoothstepEnabled;

        // An override of 0 means automatic height, so the box is disabled and left empty.
        bool auto = _settings.ScanlineNativeHeightOverride == 0;
        ScanlineAutoCheckBox.IsChecked = auto;
        ScanlineNativeHeightTextBox.IsEnabled = !auto;
        ScanlineNativeHeightTextBox.Text = auto
            ? string.Empty
            : _settings.ScanlineNativeHeightOverride.ToString();
    }

    private void ApplyValues()
    {
        if (_suppressUpdate)
        {
            return;
        }
        _settings.Values = new CrtFilterValues(
            ScanlineSlider.Value,
            VignetteSlider.Value,
            AberrationSlider.Value,
            CurvatureSlider.Value
        ).Clamp();
        _onChanged();
    }

    private void Parameter_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ApplyValues();
    }

    private void Smoothstep_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressUpdate)
        {
            return;
        }
        _settings.SmoothstepEnabled = SmoothstepCheckBox.IsChecked == true;
        _onChanged();
    }

    private void ScanlineAuto_OnChanged(object sender, RoutedEventArgs e)
    {
        bool auto = ScanlineAutoCheckBox.IsChecked == true;
        // Runs even while updates are suppressed, so the box's enabled state always follows the
        // checkbox.
        ScanlineNativeHeightTextBox.IsEnabled = !auto;
        if (_suppressUpdate)
        {
            return;
        }
        // Unchecking takes the height from the box; an empty or invalid box
        // yields 0, which means automatic.
        _settings.ScanlineNativeHeightOverride = auto ? 0 : ParseScanlineNativeHeight();
        _onChanged();
    }

    private void ScanlineNativeHeight_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // While automatic height is checked, typing in the box leaves the override alone.
        if (_suppressUpdate || ScanlineAutoCheckBox.IsChecked == true)
        {
            return;
        }
        _settings.ScanlineNativeHeightOverride = ParseScanlineNativeHeight();
        _onChanged();
    }

    private int ParseScanlineNativeHeight()
    {
        // Anything that isn't a whole number of at least 1 gives 0 (automatic). For example "abc",
        // "0" and "-3" give 0, and "240" gives 240.
        return int.TryParse(ScanlineNativeHeightTextBox.Text, out int height) && height >= 1
            ? height
            : 0;
    }

    private void Preset_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !Enum.TryParse<CrtPreset>(tag, out var preset))
        {
            return;
        }
        // A preset sets all four values at once, so the sliders are reloaded
        // with updates suppressed and the change is reported only once.
        _settings.Values = _settings.GetPreset(preset);
        _suppressUpdate = true;
        LoadFromSettings();
        _suppressUpdate = false;
        _onChanged();
    }

    private void SavePreset_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetTargetComboBox.SelectedItem is not ComboBoxItem { Tag: string tag } ||
            !Enum.TryParse<CrtPreset>(tag, out var preset))
        {
            return;
        }
        // Saves the stored values rather than the raw slider positions. The slot changes at once,
        // and only Cancel puts it back.
        _settings.SavePreset(preset, _settings.Values);
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The filter values themselves are already applied live.
        DialogResult = true;
    }

    /// <summary>
    /// IsCancel also fires this handler on Esc; after it runs, the dialog closes with a false
    /// result.
    /// </summary>
    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        _settings.Values = _originalValues;
        _settings.SmoothstepEnabled = _originalSmoothstep;
        _settings.ScanlineNativeHeightOverride = _originalScanlineNativeHeight;
        _settings.SavePreset(CrtPreset.Weak, _originalWeak);
        _settings.SavePreset(CrtPreset.Medium, _originalMedium);
        _settings.SavePreset(CrtPreset.Strong, _originalStrong);
        // Reported once, after every field is restored, so the view redraws with the state the
        // dialog opened with.
        _onChanged();
    }
}
