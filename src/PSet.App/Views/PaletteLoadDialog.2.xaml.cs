/*
 * Lets the user pick one palette from those found in the install and user palette folders and
 * hands it back to the caller through SelectedPalette. When the window has loaded, ReloadAsync
 * fills the list from the repository. The load button and a double-click on the list both go
 * through Confirm, which stores the chosen palette and sets DialogResult so the window closes. Any
 * warnings the repository reports are logged and then shown together in one message box.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using PSet.App.Bootstrap;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PaletteLoadDialog : Window
{
    private readonly IPaletteRepository _paletteRepository;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Replaced as a whole on every reload; it starts as an empty list so it is never null before
    /// Loaded fires.
    /// </summary>
    private List<PaletteListItem> _items = [];

    /// <summary>読み込むパレットを選択するダイアログを作る。</summary>
    public PaletteLoadDialog(IPaletteRepository paletteRepository, IAppLogger logger)
    {
        InitializeComponent();
        SourceText.Text = $"読込元：{AppDataPaths.InstallPalettes}\n　　　　{AppDataPaths.UserPalettes}";
        _paletteRepository = paletteRepository;
        _logger = logger;

        // The list is filled only after the window has loaded. The returned task is discarded, so
        // the constructor does not wait for it.
        Loaded += (_, _) => _ = ReloadAsync();
    }

    /// <summary>読み込みを確定することで選ばれたパレットを取得する。</summary>
    public Palette? SelectedPalette { get; private set; }

    /// <summary>利用できるパレットを読み直して一覧に表示する。</summary>
    private async Task ReloadAsync()
    {
        // Makes sure the user palette folder exists before it is handed to the repository.
        Directory.CreateDirectory(AppDataPaths.UserPalettes);
        var result = await _paletteRepository.GetAllAsync([AppDataPaths.InstallPalettes, AppDataPaths.UserPalettes]);
        // One list item per palette, kept in the order the repository returned them.
        _items = result.Palettes.Select(p => new PaletteListItem(p)).ToList();
        PaletteListBox.ItemsSource = _items;
        PaletteListBox.DisplayMemberPath = nameof(PaletteListItem.Display);

        if (_items.Count > 0)
        {
            // Preselecting the first item lets the load button confirm straight away.
            PaletteListBox.SelectedIndex = 0;
        }
        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With an empty list there is nothing to confirm, so the load button stays disabled.
        LoadButton.IsEnabled = _items.Count > 0;

        if (result.Warnings.Count > 0)
        {
            foreach (var warning in result.Warnings)
            {
                _logger.Warning($"[パレットの読込] {warning}");
            }
            // All warnings are shown in one box, one per line, after the list has already been
            // filled.
            MessageBox.Show(this, string.Join("\n", result.Warnings), "パレットの読込",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>選んでいるパレットを確定して閉じる。</summary>
    private void LoadButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    /// <summary>項目をダブルクリックした場合は、そのパレットを確定して閉じる。</summary>
    private void PaletteListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirm();
    }

    /// <summary>選んでいるパレットを確定して閉じる。</summary>
    private void Confirm()
    {
        // A double-click while no item is selected reaches here too; it returns without closing
        // the window.
        if (PaletteListBox.SelectedItem is not PaletteListItem item)
        {
            return;
        }
        SelectedPalette = item.Saved.Palette;
        // For a window shown with ShowDialog, setting DialogResult closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    /// <summary>一覧に表示するパレットの項目。</summary>
    private sealed record PaletteListItem(SavedPalette Saved)
    {
        /// <summary>一覧に表示する名前を取得する。</summary>
        public string Display =>
            Path.GetFileNameWithoutExtension(Saved.Path);
    }
}
