/*
 * Shows the environment settings in a modal dialog and writes them back to an `AppSettings` object
 * only when the user confirms. The constructor copies each setting into its control, formatting
 * the numbers with the current culture. The OK handler parses and range-checks the three numeric
 * boxes and stores the results in fields. `Edit` calls `ApplyTo` only after `ShowDialog` returns
 * true, so a cancelled dialog leaves the settings untouched. The picked preview color lives in a
 * field, not in a control, so `ApplyTo` reads it from there.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Tools;
using Brushes = System.Windows.Media.Brushes;

namespace PSet.App.Views;

/// <summary>
/// 環境設定ダイアログ。
/// 実体値を直接編集代入せず、OK押下で <see cref="Edit"/> が <see cref="AppSettings"/> へ一括反映する。
/// </summary>
public partial class EnvironmentSettingsDialog : Window
{
    /// <summary>
    /// Working copy of the preview background color; it changes only through the color picker and
    /// reaches the settings in `ApplyTo`.
    /// </summary>
    private Rgb24 _previewBackgroundColor;
    /// <summary>
    /// These three fields are written only by a successful OK click, so `ApplyTo` must run only
    /// after the dialog returned true.
    /// </summary>
    private int _undoLimit;
    private int _defaultBrushSize;
    private int _defaultEraserSize;

    public EnvironmentSettingsDialog(AppSettings settings)
    {
        InitializeComponent();

        // Both this formatting and the `int.TryParse` overload used in the OK handler follow the
        // current culture, so the shown value parses back unchanged.
        UndoLimitTextBox.Text = settings.UndoLimit.ToString(CultureInfo.CurrentCulture);
        DefaultBrushSizeTextBox.Text = settings.DefaultBrushSize.ToString(CultureInfo.CurrentCulture);
        DefaultEraserSizeTextBox.Text = settings.DefaultEraserSize.ToString(CultureInfo.CurrentCulture);
        (settings.FillNeighborMode == FillNeighborhood.Eight ? Neighborhood8Radio : Neighborhood4Radio).IsChecked = true;
        ShowDotGridCheckBox.IsChecked = settings.ShowDotGridByDefault;
        (settings.PreviewBackground.Kind == PreviewBackgroundKind.SolidColor ? BackgroundSolidRadio : BackgroundCheckerRadio).IsChecked = true;
        _previewBackgroundColor = settings.PreviewBackground.Color;
        WarnOnLargeReferenceImagesCheckBox.IsChecked = settings.WarnOnLargeReferenceImages;

        UpdateBackgroundColorPreview();
    }

    /// <summary>ダイアログを表示し、OK なら <paramref name="settings"/> へ反映して true を返す。</summary>
    public static bool Edit(Window owner, AppSettings settings)
    {
        EnvironmentSettingsDialog dialog = new(settings) { Owner = owner };
        // `ShowDialog` returns a nullable bool; null is treated the same as cancel.
        if (!(dialog.ShowDialog() ?? false))
        {
            return false;
        }
        dialog.ApplyTo(settings);
        return true;
    }

    private void ApplyTo(AppSettings settings)
    {
        settings.UndoLimit = _undoLimit;
        settings.DefaultBrushSize = _defaultBrushSize;
        settings.DefaultEraserSize = _defaultEraserSize;
        // Any state other than the 8-neighbor radio being checked maps to four-neighbor fill.
        settings.FillNeighborMode = Neighborhood8Radio.IsChecked == true ? FillNeighborhood.Eight : FillNeighborhood.Four;
        settings.ShowDotGridByDefault = ShowDotGridCheckBox.IsChecked == true;
        settings.PreviewBackground.Kind = BackgroundSolidRadio.IsChecked == true
            ? PreviewBackgroundKind.SolidColor
            : PreviewBackgroundKind.Checker;
        settings.PreviewBackground.Color = _previewBackgroundColor;
        settings.WarnOnLargeReferenceImages = WarnOnLargeReferenceImagesCheckBox.IsChecked == true;
    }

    private void UpdateBackgroundColorPreview()
    {
        Rgb24 c = _previewBackgroundColor;
        BackgroundColorPreview.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
    }

    private void BackgroundColor_OnClick(object sender, RoutedEventArgs e)
    {
        // A cancelled pick returns false and keeps the previous color and preview.
        if (ColorPickerWindow.PickColor(this, _previewBackgroundColor, out Rgb24 color))
        {
            _previewBackgroundColor = color;
            UpdateBackgroundColorPreview();
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The checks run in order and stop at the first failure, keeping the dialog open; for
        // example, "0" for undo fails here, and "65" for brush fails the next check.
        if (!int.TryParse(UndoLimitTextBox.Text, out int undoLimit) || undoLimit < 1)
        {
            MessageBox.Show(this, "Undo保持段数を正しく入力してください（1以上）。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!int.TryParse(DefaultBrushSizeTextBox.Text, out int brushSize) || brushSize < 1 || brushSize > 64)
        {
            MessageBox.Show(this, "ブラシの既定サイズを正しく入力してください（1〜64）。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!int.TryParse(DefaultEraserSizeTextBox.Text, out int eraserSize) || eraserSize < 1 || eraserSize > 64)
        {
            MessageBox.Show(this, "消しゴムの既定サイズを正しく入力してください（1〜64）。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _undoLimit = undoLimit;
        _defaultBrushSize = brushSize;
        _defaultEraserSize = eraserSize;
        // Setting `DialogResult` closes the modal dialog, so `ShowDialog` in `Edit` returns true.
        DialogResult = true;
    }
}
