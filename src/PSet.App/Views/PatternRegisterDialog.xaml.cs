/*
 * Shows the pixels as captured beside the result of pattern registration and asks for a name. Each
 * image is previewed at physical size for the given aspect. Register runs the dialog modally and
 * returns the trimmed name only on OK; cancel yields an empty string.
 */
using System.Windows;
using PSet.App.Resources;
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
        var metrics = AspectMetrics.For(aspect);
        RawPreviewImage.Source = PatternThumbnailRenderer.RenderPhysical(rawPixels, rawWidth, rawHeight, aspect, palette);
        // The raw size lists both dots and physical pixels. For example, 16 by 8 dots with 2
        // pixels per dot across and 1 down reads as 32 by 8 pixels.
        RawSizeText.Text = string.Format(Strings.Pat_Register_RawSizeFormat, rawWidth, rawHeight, rawWidth * metrics.PixelPerDotX, rawHeight * metrics.PixelPerDotY);
        PreviewImage.Source = PatternThumbnailRenderer.RenderPhysical(result.Pixels, result.Width, result.Height, aspect, palette);
        // The result size shows only dots, in the same format the detail dialog uses.
        ResultSizeText.Text = string.Format(Strings.Pat_Common_SizeFormat, result.Width, result.Height);
    }

    public static bool Register(Window owner, byte[] rawPixels, int rawWidth, int rawHeight, PatternRegistrationResult result, DotAspect aspect, Palette palette, string suggestedName, out string name)
    {
        var dialog = new PatternRegisterDialog(rawPixels, rawWidth, rawHeight, result, aspect, palette, suggestedName)
        {
            Owner = owner,
        };
        var ok = dialog.ShowDialog() == true;
        name = ok ? dialog.PatternName : string.Empty;
        return ok;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Strings.Pat_Common_NameRequired, Strings.Pat_Register_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        PatternName = name;
        DialogResult = true;
    }
}
