/*
 * Asks for a palette file name inside the user palette folder and confirms before overwriting an
 * existing file. The dialog lists the existing palette files; picking one copies its name into the
 * text box, and double-clicking one also confirms it. Confirm trims and validates the name and
 * builds the full path. Prompt then checks whether that file exists, asks whether to overwrite it,
 * and reopens the dialog with the chosen name if the user declines.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using PSet.App.Bootstrap;
using PSet.App.Resources;

namespace PSet.App.Views;

public partial class PaletteSaveNameDialog : Window
{
    public string ResultPath { get; private set; } = string.Empty;

    public PaletteSaveNameDialog(string suggestedName)
    {
        InitializeComponent();
        DestinationText.Text = string.Format(Strings.Pal_Common_DestinationFormat, AppDataPaths.UserPalettes);
        NameTextBox.Text = suggestedName;
        NameTextBox.SelectAll();
        LoadExistingFiles();
    }

    private void LoadExistingFiles()
    {
        // Creating the folder first keeps enumeration from failing when no palette has been saved
        // yet.
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        var names = Directory.EnumerateFiles(AppDataPaths.UserPalettes, "*.psetpal")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        ExistingFilesListBox.ItemsSource = names;
    }

    private void ExistingFilesListBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ExistingFilesListBox.SelectedItem is not string name)
        {
            return;
        }

        NameTextBox.Text = name;
        NameTextBox.SelectAll();
    }

    /// <summary>
    /// Double-clicking skips the OK button, but Prompt still asks before overwriting the listed
    /// file.
    /// </summary>
    private void ExistingFilesListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ExistingFilesListBox.SelectedItem is not string name)
        {
            return;
        }

        NameTextBox.Text = name;
        Confirm();
    }

    public static bool Prompt(Window owner, string suggestedName, out string path)
    {
        var name = suggestedName;
        while (true)
        {
            // A new window is built on each pass, because a closed WPF window cannot be shown
            // again.
            var dialog = new PaletteSaveNameDialog(name)
            {
                Owner = owner,
            };
            if (dialog.ShowDialog() != true)
            {
                path = string.Empty;
                return false;
            }

            path = dialog.ResultPath;
            // Keeps the chosen name, so a declined overwrite reopens the dialog prefilled with it.
            name = Path.GetFileNameWithoutExtension(path);
            if (!File.Exists(path))
            {
                return true;
            }

            var overwrite = MessageBox.Show(
                owner,
                string.Format(Strings.Pal_Save_OverwriteFormat, Path.GetFileName(path)),
                Strings.Pal_Save_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (overwrite == MessageBoxResult.Yes)
            {
                return true;
            }
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void Confirm()
    {
        // The name is trimmed, so " Sky " becomes Sky and is saved as Sky.psetpal in the user
        // palette folder; whitespace-only input counts as empty.
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, Strings.Pal_Save_NameRequired, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, Strings.Pal_Save_InvalidChars, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ResultPath = Path.Combine(AppDataPaths.UserPalettes, name + ".psetpal");
        DialogResult = true;
    }
}
