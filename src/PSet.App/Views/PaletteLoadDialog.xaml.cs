/*
 * Lets the user pick a saved palette from the install and user folders and returns it through
 * SelectedPalette. Once the window loads, ReloadAsync scans both folders and fills the list. The
 * Load button or a double-click calls Confirm, which closes the dialog with a true result.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PSet.App.Bootstrap;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PaletteLoadDialog : Window
{
    private readonly IPaletteRepository _paletteRepository;
    private readonly IAppLogger _logger;

    public PaletteLoadDialog(IPaletteRepository paletteRepository, IAppLogger logger)
    {
        InitializeComponent();
        SourceText.Text = string.Format(PSet.App.Resources.Strings.Pal_Load_SourceFormat, AppDataPaths.InstallPalettes, AppDataPaths.UserPalettes);
        _paletteRepository = paletteRepository;
        _logger = logger;
        this.LoadWhenLoaded(() => ReloadAsync());
    }

    /// <summary>OK で確定したときの読み込み元パレット（キャンセル時 null）</summary>
    public Palette? SelectedPalette { get; private set; }

    private List<PaletteListItem> _items = [];

    private async Task ReloadAsync()
    {
        // Creates the user folder if it is missing, so both folders exist before they are scanned.
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        var scan = await _paletteRepository.GetAllAsync([AppDataPaths.InstallPalettes, AppDataPaths.UserPalettes]);
        _items = [.. scan.Palettes.Select(p => new PaletteListItem(p))];

        PaletteListBox.ItemsSource = _items;
        PaletteListBox.DisplayMemberPath = nameof(PaletteListItem.Display);
        // Preselects the first palette so Load works at once.
        if (_items.Count > 0)
        {
            PaletteListBox.SelectedIndex = 0;
        }

        // An empty scan shows the empty text and disables Load.
        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LoadButton.IsEnabled = _items.Count > 0;

        // Each warning is logged on its own, then all of them are shown in one message, while the
        // palettes that were found stay listed.
        if (scan.Warnings.Count > 0)
        {
            foreach (var warning in scan.Warnings)
            {
                _logger.Warning($"[パレットの読込] {warning}");
            }
            MessageBox.Show(this, string.Join("\n", scan.Warnings), PSet.App.Resources.Strings.Pal_Load_WarningTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void LoadButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void PaletteListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirm();
    }

    private void Confirm()
    {
        // A double-click with nothing selected leaves the dialog open.
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            return;
        }
        // The palette is stored before DialogResult is set, because setting DialogResult closes
        // the modal dialog and the caller reads SelectedPalette afterwards.
        SelectedPalette = item.Saved.Palette;
        DialogResult = true;
    }

    private sealed record PaletteListItem(SavedPalette Saved)
    {
        /// <summary>
        /// Shows the file name without its extension, so a file at …/warm.json shows as warm.
        /// </summary>
        public string Display => Path.GetFileNameWithoutExtension(Saved.Path);
    }
}
