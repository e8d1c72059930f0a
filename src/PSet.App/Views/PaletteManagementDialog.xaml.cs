/*
 * Manages saved palettes in the install and user folders. ReloadAsync scans both folders into the
 * list; it runs after the window loads and again after each successful save or delete.
 * UpdateSelectionState keeps the shown-colour count and the Apply and Delete buttons in step with
 * the selection. Create and Save write user palettes through the repository under a name asked for
 * by PaletteSaveNameDialog. Apply replaces the open project's palette entries through the view
 * model, and Delete removes the selected file after a confirmation.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PSet.App.Bootstrap;
using PSet.App.ViewModels;
using PSet.Core.Commands;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PaletteManagementDialog : Window
{
    private readonly IPaletteRepository _paletteRepository;
    private readonly Project _project;
    private readonly PaletteViewModel _paletteViewModel;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Rebuilt on every reload and used as the list box source.
    /// </summary>
    private List<PaletteListItem> _items = [];

    public PaletteManagementDialog(IPaletteRepository paletteRepository, Project project, PaletteViewModel paletteViewModel, IAppLogger logger)
    {
        InitializeComponent();
        _paletteRepository = paletteRepository;
        _project = project;
        _paletteViewModel = paletteViewModel;
        _logger = logger;

        DestinationText.Text = string.Format(PSet.App.Resources.Strings.Pal_Common_DestinationFormat, AppDataPaths.UserPalettes);

        this.LoadWhenLoaded(() => ReloadAsync());
    }

    private async Task ReloadAsync()
    {
        // Creates the user folder if it is missing, before both folders are scanned.
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        var scan = await _paletteRepository.GetAllAsync([AppDataPaths.InstallPalettes, AppDataPaths.UserPalettes]);
        _items = [.. scan.Palettes.Select(p => new PaletteListItem(p))];

        PaletteListBox.ItemsSource = _items;
        PaletteListBox.DisplayMemberPath = nameof(PaletteListItem.Display);
        if (_items.Count > 0)
        {
            PaletteListBox.SelectedIndex = 0;
        }

        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Called directly so the count text and buttons are right even when no selection change
        // fires, as on a load that finds no palettes.
        UpdateSelectionState();

        if (scan.Warnings.Count > 0)
        {
            foreach (var warning in scan.Warnings)
            {
                _logger.Warning($"[パレットの読込] {warning}");
            }
            MessageBox.Show(this, string.Join("\n", scan.Warnings), PSet.App.Resources.Strings.Pal_Load_WarningTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void PaletteListBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateSelectionState();
    }

    private void UpdateSelectionState()
    {
        // With nothing selected, the count is cleared and Apply and Delete are disabled.
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            ShowCountText.Text = string.Empty;
            ApplyButton.IsEnabled = false;
            DeleteButton.IsEnabled = false;
            return;
        }
        // Counts only entries with ShowInPalette set, so 16 entries with 12 of them shown gives
        // 12.
        var showCount = item.Saved.Palette.Entries.Count(e => e.ShowInPalette);
        ShowCountText.Text = string.Format(PSet.App.Resources.Strings.Pal_Management_ShowCountFormat, showCount);
        ApplyButton.IsEnabled = true;
        // Built-in palettes can be applied but not deleted.
        DeleteButton.IsEnabled = !item.Saved.IsBuiltIn;
    }

    private void ApplyButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            return;
        }
        // Entries are turned into snapshots and passed with the saved palette's canvas default
        // index; the dialog stays open after applying.
        var snapshots = item.Saved.Palette.Entries.Select(PaletteEntrySnapshot.From).ToArray();
        _paletteViewModel.ReplaceAllEntries(snapshots, item.Saved.Palette.CanvasDefaultIndex, "パレットの差し替え");
    }

    private async void CreateNewButton_OnClick(object sender, RoutedEventArgs e)
    {
        // 新規作成は空白パレットを作って保存するだけで、現在のタブには影響しない
        var palette = ProjectFactory.CreateBlankPalette();
        // Creates the user folder if it is missing, before the save.
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        // Cancelling the name prompt saves nothing.
        if (!PaletteSaveNameDialog.Prompt(this, palette.Name, out var saveName))
        {
            return;
        }
        // Only I/O and access errors are caught and shown, and the list is then not reloaded; any
        // other exception leaves this async void handler.
        try
        {
            await _paletteRepository.SaveAsync(palette, saveName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, string.Format(PSet.App.Resources.Strings.Pal_Management_SaveFailedFormat, ex.Message), PSet.App.Resources.Strings.Pal_Save_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Reloads so the new file appears in the list.
        await ReloadAsync();
    }

    private async void SaveCurrentButton_OnClick(object sender, RoutedEventArgs e)
    {
        var palette = _project.Palette;
        // A blank or whitespace name suggests palette instead.
        var suggestedName = string.IsNullOrWhiteSpace(palette.Name) ? "palette" : palette.Name;
        if (!PaletteSaveNameDialog.Prompt(this, suggestedName, out var saveName))
        {
            return;
        }
        try
        {
            await _paletteRepository.SaveAsync(palette, saveName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, string.Format(PSet.App.Resources.Strings.Pal_Management_SaveFailedFormat, ex.Message), PSet.App.Resources.Strings.Pal_Save_Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        await ReloadAsync();
    }

    private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            return;
        }
        var confirm = MessageBox.Show(
            this,
            string.Format(PSet.App.Resources.Strings.Pal_Management_DeleteConfirmFormat, Path.GetFileNameWithoutExtension(item.Saved.Path)),
            PSet.App.Resources.Strings.Pal_Management_DeleteTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Removes the file at the palette's path directly; Delete is only enabled for palettes
            // that are not built-in.
            File.Delete(item.Saved.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, string.Format(PSet.App.Resources.Strings.Pal_Management_DeleteFailedFormat, ex.Message), PSet.App.Resources.Strings.Pal_Management_DeleteTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Reloads so the deleted palette leaves the list and the selection goes back to the first
        // item.
        await ReloadAsync();
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private sealed record PaletteListItem(SavedPalette Saved)
    {
        /// <summary>
        /// Built-in palettes get a suffix after the file name so they can be told apart from user
        /// ones.
        /// </summary>
        public string Display => Saved.IsBuiltIn
            ? Path.GetFileNameWithoutExtension(Saved.Path) + PSet.App.Resources.Strings.Pal_BuiltInSuffix
            : Path.GetFileNameWithoutExtension(Saved.Path);
    }
}
