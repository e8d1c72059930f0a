/*
 * Asks for the name under which a palette is saved in the user palette folder and returns the full
 * path. Prompt shows the dialog in a loop: if the chosen file already exists and the user declines
 * to overwrite, the dialog opens again with the last name entered. Cancelling returns false with
 * an empty path. Inside the dialog, existing file names are listed; selecting one copies it into
 * the text box, and double-clicking one confirms it. Confirm trims the name, rejects an empty name
 * or invalid file-name characters, and adds the .psetpal extension.
 */
using System.IO;
using PSet.App.Bootstrap;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PSet.App.Views;

public partial class PaletteSaveNameDialog : Window
{
    /// <summary>パレットを保存する名前を決めるダイアログを作る。</summary>
    public PaletteSaveNameDialog(string suggestedName)
    {
        InitializeComponent();
        DestinationText.Text = $"保存先：{AppDataPaths.UserPalettes}";
        NameTextBox.Text = suggestedName;
        // With the suggested text selected, typing replaces it.
        NameTextBox.SelectAll();
        LoadExistingFiles();
    }

    /// <summary>名前を決めるパレット保存用ダイアログを表示し、決まったファイルのパスを取得する。</summary>
    public static bool Prompt(Window owner, string suggestedName, out string path)
    {
        var currentName = suggestedName;
        while (true)
        {
            // A new window is made for each round, because a WPF window cannot be shown again once
            // it has closed.
            var dialog = new PaletteSaveNameDialog(currentName) { Owner = owner };
            if (dialog.ShowDialog() != true)
            {
                path = string.Empty;
                return false;
            }
            path = dialog.ResultPath;
            // The name is kept for the next round. For example, a path ending in sky.psetpal puts
            // "sky" back in the text box.
            currentName = Path.GetFileNameWithoutExtension(path);

            // A file that does not exist yet needs no confirmation.
            if (!File.Exists(path))
            {
                return true;
            }
            var answer = MessageBox.Show(owner,
                $"「{Path.GetFileName(path)}」は既に存在します。上書きしますか？",
                "パレットを保存",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Answering No falls through, and the loop opens the dialog again.
            if (answer == MessageBoxResult.Yes)
            {
                return true;
            }
        }
    }

    /// <summary>選択済みファイルのパスを取得する。</summary>
    public string ResultPath { get; private set; } = string.Empty;

    /// <summary>既存ファイルのリストを読み込む。</summary>
    private void LoadExistingFiles()
    {
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        // Lists only .psetpal files, without their extensions, sorted by the current culture and
        // ignoring case. OfType<string> drops any null names.
        var names = Directory.EnumerateFiles(AppDataPaths.UserPalettes, "*.psetpal")
                             .Select(Path.GetFileNameWithoutExtension)
                             .OfType<string>()
                             .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                             .ToList();
        ExistingFilesListBox.ItemsSource = names;
    }

    /// <summary>リストボックスから選択された項目は、保存するファイル名入力欄に埋める。</summary>
    private void ExistingFilesListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes that clear the selection leave the text box as it is.
        if (ExistingFilesListBox.SelectedItem is not string selectedName)
        {
            return;
        }
        NameTextBox.Text = selectedName;
        NameTextBox.SelectAll();
    }

    /// <summary>リストボックス内のファイル名をダブルクリックした場合は、その名前で保存する。</summary>
    private void ExistingFilesListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ExistingFilesListBox.SelectedItem is not string selectedName)
        {
            return;
        }
        // Confirm still checks the name, although any listed name already exists as a file.
        NameTextBox.Text = selectedName;
        Confirm();
    }

    /// <summary>保存するファイル名を確定してダイアログを閉じる。</summary>
    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    /// <summary>入力された名前を保存ファイル名に変換してダイアログを閉じる。</summary>
    private void Confirm()
    {
        // Surrounding spaces are removed, so "  sky " becomes "sky", and a name of only spaces
        // counts as empty.
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "名前を入力してください。", Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Rejects names with characters such as a path separator, so the result cannot leave the
        // user folder.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, "名前にファイル名として使用できない文字が含まれています。", Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // For example, "sky" becomes sky.psetpal inside the user palette folder. Whether the file
        // already exists is checked by Prompt, not here.
        ResultPath = Path.Combine(AppDataPaths.UserPalettes, $"{name}.psetpal");
        DialogResult = true;
    }
}
