/*
 * A modal dialog for choosing the name of a .psetpat file in the app's patterns folder to save a
 * pattern to. It lists the existing file names in sorted order; selecting one copies it into the
 * name box, and a double-click confirms it at once. Confirm checks the name and builds the full
 * path. Prompt reopens the dialog in a loop until the user cancels, picks a name not yet used, or
 * agrees to overwrite. Declining the overwrite reopens the dialog with that name filled in.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PSet.App.Bootstrap;

namespace PSet.App.Views;

public partial class PatternSaveNameDialog : Window
{
    /// <summary>
    /// Stays empty until Confirm accepts a name.
    /// </summary>
    public string ResultPath { get; private set; } = string.Empty;

    public PatternSaveNameDialog(string suggestedName)
    {
        InitializeComponent();
        DestinationText.Text = "保存先：" + AppDataPaths.Patterns;

        NameTextBox.Text = suggestedName;
        NameTextBox.SelectAll();

        LoadExistingFiles();
    }

    private void LoadExistingFiles()
    {
        // The folder is created first because Directory.EnumerateFiles throws when the directory
        // does not exist.
        Directory.CreateDirectory(AppDataPaths.Patterns);
        // Names are shown without the extension and sorted with the current culture, ignoring
        // case, so "b" and "B" sort side by side.
        var names = Directory.EnumerateFiles(AppDataPaths.Patterns, "*.psetpat")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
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

    private void ExistingFilesListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ExistingFilesListBox.SelectedItem is not string name)
        {
            return;
        }

        NameTextBox.Text = name;
        // The double-click path skips SelectAll and goes straight to Confirm, so it gets the same
        // checks as the OK button.
        Confirm();
    }

    public static bool Prompt(Window owner, string suggestedName, out string path)
    {
        var currentName = suggestedName;
        // The loop ends only on cancel, on a path that does not exist yet, or on a Yes to
        // overwrite. Each pass needs a new dialog, because a WPF window that has closed cannot be
        // shown again.
        while (true)
        {
            var dialog = new PatternSaveNameDialog(currentName) { Owner = owner };
            if (dialog.ShowDialog() != true)
            {
                path = string.Empty;
                return false;
            }

            path = dialog.ResultPath;
            // For example, if the user typed "star", the path ends in "star.psetpat" and the next
            // dialog opens with "star".
            currentName = Path.GetFileNameWithoutExtension(path);

            if (!File.Exists(path))
            {
                return true;
            }

            // The owner is the parent window, because this dialog has already closed.
            var answer = MessageBox.Show(owner, $"「{Path.GetFileName(path)}」は既に存在します。上書きしますか？", "パターンを保存", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Yes)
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
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "名前を入力してください。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Refuses names that cannot be file names, for example one containing '/'.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, "名前にファイル名として使用できない文字が含まれています。", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // For example, "  star " is trimmed and becomes star.psetpat in the patterns folder.
        ResultPath = Path.Combine(AppDataPaths.Patterns, name + ".psetpat");
        DialogResult = true;
    }
}
