/*
 * A modal dialog that shows a pattern's rendered preview and its size in dots, and lets the user
 * edit the pattern's name. ShowDetail builds the dialog, shows it modally and hands back the
 * trimmed name only when the user confirms it.
 */
using System.Windows;
using PSet.App.ViewModels;
using PSet.Core.Model;

namespace PSet.App.Views;

public partial class PatternDetailDialog : Window
{
    /// <summary>
    /// Set only by OkButton_OnClick, after trimming and a non-empty check, so it stays empty when
    /// the dialog is cancelled.
    /// </summary>
    public string PatternName { get; private set; } = string.Empty;

    public PatternDetailDialog(Pattern pattern, DotAspect aspect, Palette palette)
    {
        InitializeComponent();
        NameTextBox.Text = pattern.Name;
        // Selecting the whole name means typing replaces it instead of adding to it.
        NameTextBox.SelectAll();
        PreviewImage.Source = PatternThumbnailRenderer.RenderPhysical(pattern, aspect, palette);
        SizeText.Text = $"{pattern.Width} × {pattern.Height} ドット";
    }

    public static bool ShowDetail(Window owner, Pattern pattern, DotAspect aspect, Palette palette, out string name)
    {
        var dialog = new PatternDetailDialog(pattern, aspect, palette) { Owner = owner };
        // Focus is moved on Loaded because a control in a window that is not shown yet cannot take
        // keyboard focus.
        dialog.Loaded += (_, _) =>
        {
            dialog.NameTextBox.Focus();
        };
        if (dialog.ShowDialog() == true)
        {
            name = dialog.PatternName;
            return true;
        }

        // On cancel the out value falls back to the pattern's current name, so callers can use it
        // whatever the result; false tells them nothing changed.
        name = pattern.Name;
        return false;
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        var value = NameTextBox.Text.Trim();
        if (value.Length == 0)
        {
            MessageBox.Show(this, "名前を入力してください。", "パターンの詳細", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        PatternName = value;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
