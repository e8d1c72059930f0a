/*
 * Lists the pattern libraries in the pattern folder and returns the path of the one the user
 * picks. Loading starts when the window is loaded: the repository reads the folder, each library
 * becomes a list entry named by its file name, and any warnings are logged and shown together. The
 * load button and a double-click both call Confirm, which closes the dialog with SelectedPath only
 * when an entry is selected.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using PSet.App.Resources;
using PSet.Core.Services;

namespace PSet.App.Views;

public partial class PatternLoadDialog : Window
{
    private readonly IPatternRepository _patternRepository;
    private readonly IAppLogger _logger;
    private List<PatternLibraryListItem> _items = new();

    public string SelectedPath { get; private set; } = null!;

    public PatternLoadDialog(IPatternRepository patternRepository, IAppLogger logger)
    {
        InitializeComponent();
        SourceText.Text = string.Format(Strings.Pat_Load_SourceFormat, Bootstrap.AppDataPaths.Patterns);
        _patternRepository = patternRepository;
        _logger = logger;
        Loaded += async (_, _) =>
        {
            try
            {
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                _logger.Warning("[パターンの読込] " + ex);
                EmptyText.Visibility = Visibility.Visible;
                LoadButton.IsEnabled = false;
                MessageBox.Show(
                    this,
                    ex.Message,
                    Strings.Pat_Load_WarningTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };
    }

    private async Task ReloadAsync()
    {
        // Creating the folder first lets the first run see an empty list instead of failing.
        Directory.CreateDirectory(Bootstrap.AppDataPaths.Patterns);
        // There is no ConfigureAwait here, so the rest of the method resumes on the UI thread,
        // where the controls are set.
        var result = await _patternRepository.GetAllAsync(Bootstrap.AppDataPaths.Patterns);
        _items = result.Libraries.Select(l => new PatternLibraryListItem(l)).ToList();
        PatternListBox.ItemsSource = _items;
        PatternListBox.DisplayMemberPath = nameof(PatternLibraryListItem.Display);
        if (_items.Count > 0)
        {
            PatternListBox.SelectedIndex = 0;
        }

        // With no libraries, the placeholder text shows and loading is disabled, so the dialog can
        // only be cancelled.
        EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LoadButton.IsEnabled = _items.Count > 0;

        if (result.Warnings.Count <= 0)
        {
            return;
        }

        foreach (var warning in result.Warnings)
        {
            _logger.Warning("[パターンの読込] " + warning);
        }

        MessageBox.Show(
            this,
            string.Join("\n", result.Warnings),
            Strings.Pat_Load_WarningTitle,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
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
