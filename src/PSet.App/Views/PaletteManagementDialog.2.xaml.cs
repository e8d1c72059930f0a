/*
 * Lists the palettes in the install and user folders and lets the user apply one to the project,
 * save a new blank palette or the project's palette into the user folder, or delete a listed file.
 * Each save or delete that succeeds ends with ReloadAsync, so the list matches what is on disk.
 * UpdateSelectionState runs after every reload and every selection change, keeping the shown-index
 * count and the Apply and Delete buttons in step with the selection. Applying passes snapshots of
 * the entries to PaletteViewModel.ReplaceAllEntries. Save names and paths come from
 * PaletteSaveNameDialog.Prompt.
 */
using System.IO;
using PSet.App.Bootstrap;
using PSet.App.ViewModels;
using PSet.Core.Commands;
using PSet.Core.Model;
using PSet.Core.Services;
using System.Windows;
using System.Windows.Controls;

namespace PSet.App.Views;

public partial class PaletteManagementDialog : Window
{
    private readonly IPaletteRepository _paletteRepository;
    private readonly Project _project;
    private readonly PaletteViewModel _paletteViewModel;
    private readonly IAppLogger _logger;
    private List<PaletteListItem> _items = [];

    /// <summary>パレット管理ダイアログを作る。</summary>
    public PaletteManagementDialog(
        IPaletteRepository paletteRepository,
        Project project,
        PaletteViewModel paletteViewModel,
        IAppLogger logger)
    {
        InitializeComponent();
        _paletteRepository = paletteRepository;
        _project = project;
        _paletteViewModel = paletteViewModel;
        _logger = logger;
        DestinationText.Text = $"保存先：{AppDataPaths.UserPalettes}";

        // The list is filled after the window has loaded. The task is discarded, so the
        // constructor does not wait for the read.
        Loaded += (_, _) => _ = ReloadAsync();
    }

    /// <summary>利用できるパレットを読み直して一覧に表示する。</summary>
    private async Task ReloadAsync()
    {
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        var result = await _paletteRepository.GetAllAsync([AppDataPaths.InstallPalettes, AppDataPaths.UserPalettes]);
        _items = result.Palettes.Select(p => new PaletteListItem(p)).ToList();
        PaletteListBox.ItemsSource = _items;
        PaletteListBox.DisplayMemberPath = nameof(PaletteListItem.Display);

        if (_items.Count > 0)
        {
            PaletteListBox.SelectedIndex = 0;
        }
        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Refreshes the count text and buttons for the new list, including the empty case where
        // nothing is selected.
        UpdateSelectionState();

        if (result.Warnings.Count > 0)
        {
            foreach (var warning in result.Warnings)
            {
                _logger.Warning($"[パレットの読込] {warning}");
            }
            MessageBox.Show(this, string.Join("\n", result.Warnings), "パレットの読込",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>選択しているパレットが変わったときに、表示できるインデックス数と操作の使用可否を更新する。</summary>
    private void PaletteListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectionState();
    }

    /// <summary>選択しているパレットの表示できるインデックス数と操作の使用可否を更新する。</summary>
    private void UpdateSelectionState()
    {
        // With no selection, the count is cleared and both Apply and Delete are disabled.
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            ShowCountText.Text = string.Empty;
            ApplyButton.IsEnabled = false;
            DeleteButton.IsEnabled = false;
            return;
        }
        // Counts only entries flagged ShowInPalette. For example, a palette of 16 entries with 4
        // flagged shows 4.
        var showCount = item.Saved.Palette.Entries.Count(e => e.ShowInPalette);
        ShowCountText.Text = $"表示インデックス数：{showCount}";
        ApplyButton.IsEnabled = true;
        // Built-in palettes can still be applied, but their Delete button stays disabled.
        DeleteButton.IsEnabled = !item.Saved.IsBuiltIn;
    }

    /// <summary>現在のパレットを選択しているパレットに差し替える。</summary>
    private void ApplyButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            return;
        }
        // Each entry is turned into a snapshot with PaletteEntrySnapshot.From and collected into
        // an array before the view model is called.
        var snapshots = item.Saved.Palette.Entries
                            .Select(PaletteEntrySnapshot.From)
                            .ToArray();
        // The palette's CanvasDefaultIndex goes along with the entries, and the text is the label
        // passed to ReplaceAllEntries.
        _paletteViewModel.ReplaceAllEntries(
            snapshots,
            item.Saved.Palette.CanvasDefaultIndex,
            "パレットの差し替え");
    }

    /// <summary>色が空のパレットを作り、保存ダイアログを開いて保存する。</summary>
    private async void CreateNewButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The blank palette's own name is offered as the file name.
        var palette = ProjectFactory.CreateBlankPalette();
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        // Prompt returns false when the user cancels. Otherwise the path points into the user
        // folder, and overwriting was already confirmed if the file existed.
        if (!PaletteSaveNameDialog.Prompt(this, palette.Name, out var path))
        {
            return;
        }
        try
        {
            await _paletteRepository.SaveAsync(palette, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are caught. After a failed save the method returns
            // without reloading.
            MessageBox.Show(this, $"パレットを保存できませんでした。\n{ex.Message}", "パレットを保存",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Reloads so the new file shows up in the list.
        await ReloadAsync();
    }

    /// <summary>編集中のパレットを、保存ダイアログを開いて保存する。</summary>
    private async void SaveCurrentButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Saves the project's current palette object, not an entry from the list.
        var palette = _project.Palette;
        // A null, empty or whitespace name falls back to "palette" as the suggested file name.
        var suggestedName = string.IsNullOrWhiteSpace(palette.Name) ? "palette" : palette.Name;
        if (!PaletteSaveNameDialog.Prompt(this, suggestedName, out var path))
        {
            return;
        }
        try
        {
            await _paletteRepository.SaveAsync(palette, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"パレットを保存できませんでした。\n{ex.Message}", "パレットを保存",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        await ReloadAsync();
    }

    /// <summary>選択しているパレットを削除する。</summary>
    private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            return;
        }

        // The name in the question is the bare file name, without the built-in suffix that the
        // list shows.
        var fileName = Path.GetFileNameWithoutExtension(item.Saved.Path);
        var answer = MessageBox.Show(this,
            $"パレット「{fileName}」を削除しますか？",
            "パレットの削除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Deletes the file directly by its path rather than through the repository. Built-in
            // palettes cannot reach this point through the button, because it is disabled for
            // them.
            File.Delete(item.Saved.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, $"削除できませんでした。\n{ex.Message}", "パレットの削除",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Reloads so the deleted file leaves the list and the selection state is recomputed.
        await ReloadAsync();
    }

    /// <summary>ダイアログを閉じる。</summary>
    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Closes without setting DialogResult. Changes already made through this dialog stay in
        // place.
        Close();
    }

    /// <summary>一覧に表示するパレットの項目。</summary>
    private sealed record PaletteListItem(SavedPalette Saved)
    {
        /// <summary>一覧に表示する名前を取得する。標準のパレットには（標準）を付ける。</summary>
        public string Display =>
            Saved.IsBuiltIn
                ? $"{Path.GetFileNameWithoutExtension(Saved.Path)}（標準）"
                : Path.GetFileNameWithoutExtension(Saved.Path);
    }
}
