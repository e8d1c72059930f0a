/*
 * A modal dialog that lists the saved pattern libraries in the app's patterns folder and returns
 * the path of the one chosen. Once the window has loaded, ReloadAsync asks the repository for
 * every library and shows each by its file name. It selects the first entry, switches between the
 * empty message and the Load button, and both logs and shows any warnings. The Load button and a
 * double-click both go through Confirm, which records SelectedPath and closes the dialog with
 * true.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PSet.App.Bootstrap;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PatternLoadDialog : Window
{
    private readonly IPatternRepository _patternRepository;
    private readonly IAppLogger _logger;
    private List<PatternLibraryListItem> _items = [];

    /// <summary>
    /// Stays null unless Confirm found a selected item.
    /// </summary>
    public string? SelectedPath { get; private set; }

    public PatternLoadDialog(IPatternRepository patternRepository, IAppLogger logger)
    {
        InitializeComponent();

        SourceText.Text = "読込元：" + AppDataPaths.Patterns;

        _patternRepository = patternRepository;
        _logger = logger;

        // Runs after Loaded so the window is already visible while the repository is queried; the
        // returned task is discarded, not awaited.
        Loaded += (_, _) => _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Creates the folder first so that a first run with no folder yet still has a directory to
        // read.
        Directory.CreateDirectory(AppDataPaths.Patterns);

        var result = await _patternRepository.GetAllAsync(AppDataPaths.Patterns);
        _items = result.Libraries.Select(l => new PatternLibraryListItem(l)).ToList();
        PatternListBox.ItemsSource = _items;
        // Each item shows its Display text, so a library saved as a path ending in name.ext is
        // listed as name.
        PatternListBox.DisplayMemberPath = "Display";

        if (_items.Count > 0)
        {
            PatternListBox.SelectedIndex = 0;
        }

        // The empty message and the Load button are switched together, so exactly one of them is
        // usable.
        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LoadButton.IsEnabled = _items.Count > 0;

        if (result.Warnings.Count > 0)
        {
            foreach (var warning in result.Warnings)
            {
                _logger.Warning($"[パターンの読込] {warning}");
            }

            MessageBox.Show(this, string.Join("\n", result.Warnings), "パターンの読込", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void LoadButton_OnClick(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void PatternListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Confirm();
    }

    private void Confirm()
    {
        // A double-click on an empty area, or with nothing selected, leaves SelectedItem null and
        // does nothing.
        if (PatternListBox.SelectedItem is not PatternLibraryListItem item)
        {
            return;
        }

        SelectedPath = item.Saved.Path;
        DialogResult = true;
    }

    private sealed record PatternLibraryListItem(SavedPatternLibrary Saved)
    {
        public string Display => Path.GetFileNameWithoutExtension(Saved.Path);
    }
}
