/*
 * Shows a pattern's preview and size and lets the user rename it. ShowDetail runs the dialog
 * modally. OK trims the name, rejects empty input and stores the name in PatternName; on cancel
 * the caller gets the pattern's current name back.
 */
using System.Windows;
using PSet.App.Resources;
using PSet.App.ViewModels;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.App.Views;

public partial class PatternDetailDialog : Window
{
    public string PatternName { get; private set; } = string.Empty;

    public PatternDetailDialog(Pattern pattern, DotAspect aspect, Palette palette)
    {
        InitializeComponent();
        NameTextBox.Text = pattern.Name;
        NameTextBox.SelectAll();
        PreviewImage.Source = PatternThumbnailRenderer.RenderPhysical(pattern, aspect, palette);
        SizeText.Text = string.Format(Strings.Pat_Common_SizeFormat, pattern.Width, pattern.Height);
    }

    public static bool ShowDetail(Window owner, Pattern pattern, DotAspect aspect, Palette palette, out string name)
    {
        var dialog = new PatternDetailDialog(pattern, aspect, palette)
        {
            Owner = owner,
        };
        // Focus is set once the window is loaded, so typing goes straight into the name box.
        dialog.Loaded += (_, _) => dialog.NameTextBox.Focus();
        var ok = dialog.ShowDialog() == true;
        // Returning the unchanged name on cancel lets callers assign it without checking the
        // result.
        name = ok ? dialog.PatternName : pattern.Name;
        return ok;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Strings.Pat_Common_NameRequired, Strings.Pat_Detail_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        PatternName = name;
        DialogResult = true;
    }
}
