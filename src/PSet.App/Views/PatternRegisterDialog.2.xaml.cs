/*
 * A modal dialog shown before a pattern is registered: it shows the raw captured pixels next to
 * the registration result, both drawn at physical size with the given dot aspect and palette, and
 * asks for a name. Register shows the dialog modally and returns the trimmed name only when the
 * user confirms it.
 */
using System.Windows;
using PSet.App.ViewModels;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.App.Views;

public partial class PatternRegisterDialog : Window
{
    public string PatternName { get; private set; } = string.Empty;

    public PatternRegisterDialog(byte[] rawPixels, int rawWidth, int rawHeight, PatternRegistrationResult result, DotAspect aspect, Palette palette, string suggestedName)
    {
        InitializeComponent();
        NameTextBox.Text = suggestedName;

        // The metrics give the physical pixels per dot for the aspect. For example, if
        // PixelPerDotX were 2 and PixelPerDotY 1, a raw size of 8 × 8 dots would read physical 16
        // × 8.
        var metrics = AspectMetrics.For(aspect);
        RawPreviewImage.Source = PatternThumbnailRenderer.RenderPhysical(rawPixels, rawWidth, rawHeight, aspect, palette);
        RawSizeText.Text = $"{rawWidth} × {rawHeight} ドット（物理 {rawWidth * metrics.PixelPerDotX} × {rawHeight * metrics.PixelPerDotY}）";
        PreviewImage.Source = PatternThumbnailRenderer.RenderPhysical(result.Pixels, result.Width, result.Height, aspect, palette);
        // The result size is given in dots only, with no physical figure.
        ResultSizeText.Text = $"{result.Width} × {result.Height} ドット";
    }

    public static bool Register(Window owner, byte[] rawPixels, int rawWidth, int rawHeight, PatternRegistrationResult result, DotAspect aspect, Palette palette, string suggestedName, out string name)
    {
        var dialog = new PatternRegisterDialog(rawPixels, rawWidth, rawHeight, result, aspect, palette, suggestedName) { Owner = owner };
        if (dialog.ShowDialog() == true)
        {
            name = dialog.PatternName;
            return true;
        }

        // Unlike the detail dialog, a cancel here yields an empty name, not the suggested one.
        name = string.Empty;
        return false;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces are trimmed, so a name made only of spaces counts as empty and is
        // refused.
        var value = NameTextBox.Text.Trim();
        if (value.Length == 0)
        {
            MessageBox.Show(this, "名前を入力してください。", "パターンを登録", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The trimmed name is stored before DialogResult closes the window, so Register reads the
        // final value.
        PatternName = value;
        DialogResult = true;
    }
}
