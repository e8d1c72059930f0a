/*
 * Shows a modal window that loads an app settings object into its controls and writes the user's
 * changes back only if the dialog is confirmed. The constructor fills the controls and two colour
 * fields, and the colour buttons replace those fields through a picker. The OK handler validates
 * the three numeric boxes and stores them in fields before closing. Edit then calls ApplyTo, which
 * copies control state and those fields into the same settings object, and reports whether the
 * language changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PSet.App.Resources;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Tools;

namespace PSet.App.Views;

public partial class EnvironmentSettingsDialog : Window
{
    /// <summary>
    /// These indexes must match the order of the language ComboBoxItems in the XAML: Auto,
    /// Japanese, English.
    /// </summary>
    private const int LanguageIndexAuto = 0;
    private const int LanguageIndexJapanese = 1;
    private const int LanguageIndexEnglish = 2;

    /// <summary>
    /// The colours live in fields rather than controls because only the preview borders show them,
    /// and the picker handlers replace them.
    /// </summary>
    private Rgb24 _previewBackgroundColor;
    private Rgb24 _canvasBackgroundColor;
    /// <summary>
    /// These three stay zero until OkButton_OnClick passes validation, so ApplyTo depends on
    /// running only after a successful OK.
    /// </summary>
    private int _undoLimit;
    private int _defaultBrushSize;
    private int _defaultEraserSize;
    /// <summary>
    /// The language is captured before the user edits anything so Edit can compare it after the
    /// settings are written back.
    /// </summary>
    private readonly AppLanguage _originalLanguage;

    public EnvironmentSettingsDialog(AppSettings settings)
    {
        InitializeComponent();
        _originalLanguage = settings.Language;

        LanguageComboBox.SelectedIndex = LanguageToIndex(settings.Language);
        UndoLimitTextBox.Text = settings.UndoLimit.ToString();
        DefaultBrushSizeTextBox.Text = settings.DefaultBrushSize.ToString();
        DefaultEraserSizeTextBox.Text = settings.DefaultEraserSize.ToString();
        // Any mode other than Eight selects the 4-neighbourhood radio, and likewise any background
        // kind other than Color shows the checkerboard.
        if (settings.FillNeighborMode == FillNeighborhood.Eight)
        {
            Neighborhood8Radio.IsChecked = true;
        }
        else
        {
            Neighborhood4Radio.IsChecked = true;
        }

        ShowDotGridCheckBox.IsChecked = settings.ShowDotGridByDefault;
        if (settings.PreviewBackground.Kind == PreviewBackgroundKind.Color)
        {
            BackgroundSolidRadio.IsChecked = true;
        }
        else
        {
            BackgroundCheckerRadio.IsChecked = true;
        }

        _previewBackgroundColor = settings.PreviewBackground.Color;
        if (settings.CanvasBackground.Kind == PreviewBackgroundKind.Color)
        {
            CanvasBackgroundSolidRadio.IsChecked = true;
        }
        else
        {
            CanvasBackgroundCheckerRadio.IsChecked = true;
        }

        _canvasBackgroundColor = settings.CanvasBackground.Color;

        WarnOnLargeReferenceImagesCheckBox.IsChecked = settings.WarnOnLargeReferenceImages;
        // Both previews are painted once here from the loaded colours, and after that only the
        // colour handlers repaint them.
        UpdateBackgroundColorPreview();
        UpdateCanvasBackgroundColorPreview();
    }

    public static bool Edit(Window owner, AppSettings settings, out bool languageChanged)
    {
        languageChanged = false;
        var dialog = new EnvironmentSettingsDialog(settings)
        {
            Owner = owner
        };
        // ShowDialog returns a nullable bool, so Cancel or closing the window (false or null)
        // leaves settings untouched and languageChanged false.
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        dialog.ApplyTo(settings);
        // For example, loading Auto and keeping Auto gives false even when other settings changed.
        languageChanged = settings.Language != dialog._originalLanguage;
        return true;
    }

    private static int LanguageToIndex(AppLanguage language)
    {
        // Unknown enum values fall back to the Auto index, and IndexToLanguage maps -1 (no
        // selection) to Auto as well.
        return language switch
        {
            AppLanguage.Japanese => LanguageIndexJapanese,
            AppLanguage.English => LanguageIndexEnglish,
            _ => LanguageIndexAuto
        };
    }

    private static AppLanguage IndexToLanguage(int index)
    {
        return index switch
        {
            LanguageIndexJapanese => AppLanguage.Japanese,
            LanguageIndexEnglish => AppLanguage.English,
            _ => AppLanguage.Automatic
        };
    }

    private void ApplyTo(AppSettings settings)
    {
        settings.Language = IndexToLanguage(LanguageComboBox.SelectedIndex);
        settings.UndoLimit = _undoLimit;
        settings.DefaultBrushSize = _defaultBrushSize;
        settings.DefaultEraserSize = _defaultEraserSize;
        // An unchecked radio button yields Four here and Checkerboard below, so a missing selection
        // resolves to those defaults.
        settings.FillNeighborMode = Neighborhood8Radio.IsChecked == true ? FillNeighborhood.Eight : FillNeighborhood.Four;
        settings.ShowDotGridByDefault = ShowDotGridCheckBox.IsChecked == true;
        settings.PreviewBackground.Kind = BackgroundSolidRadio.IsChecked == true ? PreviewBackgroundKind.Color : PreviewBackgroundKind.Checkerboard;
        settings.PreviewBackground.Color = _previewBackgroundColor;
        settings.CanvasBackground.Kind = CanvasBackgroundSolidRadio.IsChecked == true ? PreviewBackgroundKind.Color : PreviewBackgroundKind.Checkerboard;
        settings.CanvasBackground.Color = _canvasBackgroundColor;
        settings.WarnOnLargeReferenceImages = WarnOnLargeReferenceImagesCheckBox.IsChecked == true;
    }

    private void UpdateBackgroundColorPreview()
    {
        var color = _previewBackgroundColor;
        // Color.FromRgb sets alpha to 255, so the preview is always opaque.
        BackgroundColorPreview.Background = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
    }

    private void BackgroundColor_OnClick(object sender, RoutedEventArgs e)
    {
        // If the picker is cancelled, the field and its preview keep the previous colour.
        if (ColorPickerWindow.PickColor(this, _previewBackgroundColor, out var color))
        {
            _previewBackgroundColor = color;
            UpdateBackgroundColorPreview();
        }
    }

    private void UpdateCanvasBackgroundColorPreview()
    {
        var color = _canvasBackgroundColor;
        CanvasBackgroundColorPreview.Background = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
    }

    private void CanvasBackgroundColor_OnClick(object sender, RoutedEventArgs e)
    {
        if (ColorPickerWindow.PickColor(this, _canvasBackgroundColor, out var color))
        {
            _canvasBackgroundColor = color;
            UpdateCanvasBackgroundColorPreview();
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Non-numeric or overflowing text fails TryParse, and the undo limit has no upper bound.
        // For example, "0" is rejected, "64" passes for the brush and "65" fails.
        if (!int.TryParse(UndoLimitTextBox.Text, out var undoLimit) || undoLimit < 1)
        {
            MessageBox.Show(this, Strings.Dlg_Env_InvalidUndoLimit, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(DefaultBrushSizeTextBox.Text, out var brushSize) || brushSize < 1 || brushSize > 64)
        {
            MessageBox.Show(this, Strings.Dlg_Env_InvalidBrushSize, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(DefaultEraserSizeTextBox.Text, out var eraserSize) || eraserSize < 1 || eraserSize > 64)
        {
            MessageBox.Show(this, Strings.Dlg_Env_InvalidEraserSize, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The fields are assigned only after all three checks pass, and setting DialogResult
        // closes the modal window with true.
        _undoLimit = undoLimit;
        _defaultBrushSize = brushSize;
        _defaultEraserSize = eraserSize;
        DialogResult = true;
    }
}
