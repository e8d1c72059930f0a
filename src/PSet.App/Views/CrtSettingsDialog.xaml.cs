/*
 * Edits a shared CRT filter settings object live: every slider, checkbox and text change writes
 * straight into it and calls the onChanged callback so the caller can redraw. The constructor
 * snapshots the current values, flags and all three presets. Closing without OK (Cancel, Esc or
 * the title bar) writes those snapshots back, presets included, and then calls onChanged once
 * more. A suppression flag, set during construction and preset loading, stops control updates
 * made by code from writing back or firing onChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class CrtSettingsDialog : Window
{
    private readonly CrtFilterSettings _settings;
    private readonly Action _onChanged;
    private readonly PSet.Core.Imaging.CrtFilterValues _originalValues;
    private readonly bool _originalSmoothstep;
    private readonly int _originalScanlineNativeHeight;
    private readonly PSet.Core.Imaging.CrtFilterValues _originalWeak;
    private readonly PSet.Core.Imaging.CrtFilterValues _originalMedium;
    private readonly PSet.Core.Imaging.CrtFilterValues _originalStrong;
    /// <summary>
    /// Starts true so that LoadFromSettings in the constructor, which sets every control, does not
    /// trigger ApplyValues or the other handlers.
    /// </summary>
    private bool _suppressUpdate = true;

    public CrtSettingsDialog(CrtFilterSettings settings, Action onChanged)
    {
        InitializeComponent();
        _settings = settings;
        _onChanged = onChanged;
        // Snapshot the original values so cancel can restore them, including any
        // preset the user changed and saved before cancelling out.
        _originalValues = settings.Values;
        _originalSmoothstep = settings.SmoothstepEnabled;
        _originalScanlineNativeHeight = settings.ScanlineNativeHeightOverride;
        _originalWeak = settings.GetPreset(CrtPreset.Weak);
        _originalMedium = settings.GetPreset(CrtPreset.Medium);
        _originalStrong = settings.GetPreset(CrtPreset.Strong);
        LoadFromSettings();
        _suppressUpdate = false;
    }

    public static bool Edit(Window owner, CrtFilterSettings settings, Action onChanged)
    {
        var dialog = new CrtSettingsDialog(settings, onChanged) { Owner = owner };
        bool accepted = dialog.ShowDialog() == true;
        if (!accepted)
        {
            dialog.RestoreOpeningValues();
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
        // An override of 0 means auto mode, so the box is cleared and disabled rather than showing
        // 0.
        bool auto = _settings.ScanlineNativeHeightOverride == CrtFilterSettings.AutoScanlineNativeHeight;
        ScanlineAutoCheckBox.IsChecked = auto;
        ScanlineNativeHeightTextBox.IsEnabled = !auto;
        ScanlineNativeHeightTextBox.Text = auto
            ? string.Empty
            : _settings.ScanlineNativeHeightOverride.ToString();
    }

    private void ApplyValues()
    {
        if (_suppressUpdate) return;
        // Values are clamped before they are stored, so the stored values can differ from what the
        // sliders show.
        _settings.Values = new PSet.Core.Imaging.CrtFilterValues(
            ScanlineSlider.Value,
            VignetteSlider.Value,
            AberrationSlider.Value,
            CurvatureSlider.Value).Clamp();
        _onChanged();
    }

    private void Parameter_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => ApplyValues();

    private void Smoothstep_OnChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressUpdate) return;
        _settings.SmoothstepEnabled = SmoothstepCheckBox.IsChecked == true;
        _onChanged();
    }

    private void ScanlineAuto_OnChanged(object sender, RoutedEventArgs e)
    {
        bool auto = ScanlineAutoCheckBox.IsChecked == true;
        // The text box's enabled state follows the checkbox even while updates are suppressed;
        // only the write into the settings is skipped.
        ScanlineNativeHeightTextBox.IsEnabled = !auto;
        if (_suppressUpdate) return;
        if (auto)
        {
            _settings.ScanlineNativeHeightOverride = CrtFilterSettings.AutoScanlineNativeHeight;
        }
        else
        {
            _settings.ScanlineNativeHeightOverride = ParseScanlineNativeHeight();
        }
        _onChanged();
    }

    private void ScanlineNativeHeight_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // While auto is checked, typed text is ignored and the override stays 0.
        if (_suppressUpdate || ScanlineAutoCheckBox.IsChecked == true) return;
        _settings.ScanlineNativeHeightOverride = ParseScanlineNativeHeight();
        _onChanged();
    }

    private int ParseScanlineNativeHeight()
    {
        // Unparseable or non-positive input falls back to auto mode instead of
        // feeding a bogus override into the engine.
        return int.TryParse(ScanlineNativeHeightTextBox.Text, out var value) && value >= 1
            ? value
            : CrtFilterSettings.AutoScanlineNativeHeight;
    }

    private void Preset_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string tag) return;
        if (!Enum.TryParse<CrtPreset>(tag, out var preset)) return;
        _settings.Values = _settings.GetPreset(preset);
        // Without suppression, the first slider assignment would rebuild Values from three sliders
        // still holding old numbers. LoadFromSettings would then read that mixed result for the
        // remaining sliders and lose most of the preset. Suppression lets all controls load first
        // and fires onChanged only once.
        _suppressUpdate = true;
        LoadFromSettings();
        _suppressUpdate = false;
        _onChanged();
    }

    private void SavePreset_OnClick(object sender, RoutedEventArgs e)
    {
        if (PresetTargetComboBox.SelectedItem is not ComboBoxItem item || item.Tag is not string tag) return;
        if (!Enum.TryParse<CrtPreset>(tag, out var preset)) return;
        // Overwrites the chosen preset slot with the current values immediately; Cancel still
        // restores the slot from the snapshot.
        _settings.SavePreset(preset, _settings.Values);
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;

    private void RestoreOpeningValues()
    {
        _settings.Values = _originalValues;
        _settings.SmoothstepEnabled = _originalSmoothstep;
        _settings.ScanlineNativeHeightOverride = _originalScanlineNativeHeight;
        _settings.SavePreset(CrtPreset.Weak, _originalWeak);
        _settings.SavePreset(CrtPreset.Medium, _originalMedium);
        _settings.SavePreset(CrtPreset.Strong, _originalStrong);
        _onChanged();
    }
}
