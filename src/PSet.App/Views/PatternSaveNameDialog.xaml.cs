/*
 * Asks for a pattern file name and turns it into a full path under the patterns folder with the
 * .psetpat extension. The constructor fills the name box and lists existing pattern names. Picking
 * a listed name copies it into the box, and a double-click also confirms. Confirm checks the
 * trimmed name and closes the dialog with ResultPath set. Prompt runs the dialog in a loop that
 * asks before overwriting an existing file and reopens the dialog when the user refuses.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PSet.App.Bootstrap;
using PSet.App.Resources;

namespace PSet.App.Views;

public partial class PatternSaveNameDialog : Window
{
    /// <summary>
    /// Full path of the confirmed file; it stays empty until Confirm succeeds.
    /// </summary>
    public string ResultPath { get; private set; } = string.Empty;

    public PatternSaveNameDialog(string suggestedName)
    {
        InitializeComponent();
        DestinationText.Text = string.Format(Strings.Pat_Save_DestinationFormat, AppDataPaths.Patterns);
        NameTextBox.Text = suggestedName;
        NameTextBox.SelectAll();
        LoadExistingFiles();
    }

    private void LoadExistingFiles()
    {
        // The folder is created first so that EnumerateFiles does not throw when no pattern has
        // been saved yet.
        Directory.CreateDirectory(AppDataPaths.Patterns);
        // Names are shown without their extension and sorted ignoring case under the current
        // culture.
        var names = Directory.EnumerateFiles(AppDataPaths.Patterns, "*.psetpat")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderBy(static name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        ExistingFilesListBox.ItemsSource = names;
    }

    private void ExistingFilesListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ExistingFilesListBox.SelectedItem is not string name)
        {
            return;
        }

        NameTextBox.Text = name;
        NameTextBox.SelectAll();
    }

    private void ExistingFilesListBox_OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ExistingFilesListBox.SelectedItem is not string name)
        {
            return;
        }

        NameTextBox.Text = name;
        Confirm();
    }

    /// <summary>
    /// Returns false with an empty path on cancel, and true when the file is new or the overwrite
    /// is accepted. Answering No reopens the dialog with the last typed name, so the loop ends only
    /// on cancel, a new name or Yes.
    /// </summary>
    public static bool Prompt(Window owner, string suggestedName, out string path)
    {
        var current = suggestedName;
        while (true)
        {
            var dialog = new PatternSaveNameDialog(current) { Owner = owner };
            if (dialog.ShowDialog() != true)
            {
                path = string.Empty;
                return false;
            }

            path = dialog.ResultPath;
            current = Path.GetFileNameWithoutExtension(path);

            if (!File.Exists(path))
            {
                return true;
            }

            var result = MessageBox.Show(
                owner,
                string.Format(Strings.Pat_Save_OverwriteFormat, Path.GetFileName(path)),
                Strings.Pat_Save_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                return true;
            }
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e) => Confirm();

    private void Confirm()
    {
        // Surrounding spaces are dropped, so "  cat " becomes Patterns/cat.psetpat.
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Strings.Pat_Common_NameRequired, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, Strings.Pat_Save_InvalidChars, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ResultPath = Path.Combine(AppDataPaths.Patterns, name + ".psetpat");
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
