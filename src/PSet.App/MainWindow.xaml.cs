/*
 * Main-window code that holds one open document at a time and handles the file, export, edit and
 * panel commands around it. LoadDocument replaces the per-document service provider: it rebinds
 * the canvas, status bar, preview and timeline to the new view models, moves event subscriptions
 * from the old session and playback state to the new ones, and disposes the old objects last. The
 * new, open and save flows each check or confirm first, then update the document or the current
 * path, and the title is rebuilt whenever the path or session content changes. Export, save and
 * flip refuse to run while a floating selection exists. Closing is cancelled once, asks about
 * unsaved changes, writes layout and tool settings, and then closes again for real.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PSet.App.Bootstrap;
using PSet.App.Services;
using PSet.App.ViewModels;
using PSet.App.Views;
using PSet.Core;
using PSet.Core.Export;
using PSet.Core.Imaging;
using PSet.Core.Presets;
using PSet.Core.Profiles;
using PSet.Core.Services;
using PSet.Core.Tools;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;
using PSet.Formats.Files;
using System.IO;
using PSet.App.Resources;
using Application = System.Windows.Application;
using IOException = System.IO.IOException;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace PSet.App;

public partial class MainWindow
{
    private readonly IImageDecoder _imageDecoder;
    private readonly IImageEncoder _imageEncoder;
    private readonly DocumentServiceFactory _documentFactory;
    private readonly IProfileRepository _profileRepository;
    private readonly IPaletteRepository _paletteRepository;
    private readonly IPatternRepository _patternRepository;
    private readonly IPresetRepository _presetRepository;
    private readonly ExporterRegistry _exporterRegistry;
    private readonly PresetCollection _presets;
    private readonly ISettingsRepository _settingsRepository;
    private readonly AppSettings _appSettings;
    private readonly ILayoutRepository _layoutRepository;
    private readonly ToolRegistry _toolRegistry;
    private readonly IAppLogger _logger;
    private PreviewWindowLayout _previewLayout = new();
    private TimelineWindowLayout _timelineLayout = new();
    private bool _isLayerPanelVisible = true;
    private bool _isPalettePanelVisible = true;
    private bool _isPatternPanelVisible = true;
    private double _lastPaletteHeight = 240;
    private double _lastPatternHeight = 200;
    private bool _preTabLayerVisible = true;
    private bool _preTabPaletteVisible = true;
    private bool _preTabPatternVisible = true;
    /// <summary>
    /// Height the docked timeline row gets when it is shown; UndockTimeline refreshes it from the
    /// row's real height so a user resize is kept.
    /// </summary>
    private double _timelineDockHeight = DefaultTimelineDockHeight;
    private FloatingPanelLayouts _floatingPanelLayouts = new();
    /// <summary>
    /// Open floating panel windows keyed by panel; they are closed together with the main window on
    /// exit.
    /// </summary>
    private readonly Dictionary<DockedPanel, FloatingPanelWindow> _floatingPanels = new();

    /// <summary>
    /// Service provider for the current document; null until the first LoadDocument, and disposed
    /// when the next document replaces it.
    /// </summary>
    private Microsoft.Extensions.DependencyInjection.ServiceProvider? _documentProvider;
    /// <summary>
    /// These three are assigned only in LoadDocument, so any handler that uses them (UpdateTitle
    /// included) would throw if it ran before the first document was loaded.
    /// </summary>
    private PlaybackState _playback = null!;
    private DocumentSession _session = null!;
    private MainWindowViewModel _viewModel = null!;
    private Point _layerDragStartPoint;
    private LayerNodeViewModel? _layerDragCandidate;
    private TextBox? _activeNameEditBox;
    private string? _currentFilePath;
    private PreviewWindow? _previewWindow;
    private TimelineWindow? _timelineWindow;
    /// <summary>
    /// Set only after the close has been confirmed and settings saved, so the second Close call
    /// passes through the Closing handler.
    /// </summary>
    private bool _isReallyClosing;
    /// <summary>
    /// Temporary-eraser state; LoadDocument resets all three so a new document never returns to a
    /// tool chosen under the previous one.
    /// </summary>
    private string? _temporaryEraserReturnToolId;
    private bool _temporaryEraserDidStroke;
    private bool _isToolStrokeInProgress;
    private bool _temporaryEraserPendingReturn;
    /// <summary>
    /// The minimum applies only while the docked row is visible; SetTimelineDockVisible sets it to
    /// 0 when collapsed.
    /// </summary>
    private const double DefaultTimelineDockHeight = 240;
    private const double MinTimelineDockHeight = 140;
    private const double LayerPanelMinHeight = 200;
    private const double PalettePanelMinHeight = 120;
    private const double PatternPanelMinHeight = 120;
    private const double MinWindowWidth = 400;
    private const double MinWindowHeight = 300;
    private const double FolderEdgeMargin = 0.15;
    private const int LargeReferenceImageThresholdPx = 4000;
    private const int BgraBytesPerPixel = 4;
    private const int IndexBytesPerPixel = 1;

    public MainWindow(
        IImageDecoder imageDecoder,
        IImageEncoder imageEncoder,
        DocumentServiceFactory documentFactory,
        IProfileRepository profileRepository,
        IPaletteRepository paletteRepository,
        IPatternRepository patternRepository,
        IPresetRepository presetRepository,
        ExporterRegistry exporterRegistry,
        PresetCollection presets,
        ISettingsRepository settingsRepository,
        AppSettings appSettings,
        ILayoutRepository layoutRepository,
        ToolRegistry toolRegistry,
        IAppLogger logger)
    {
        InitializeComponent();
        // handledEventsToo: true makes these drag handlers run even when child elements of the
        // list have already marked the drag events handled.
        LayerList.AddHandler(DragDrop.DragOverEvent, new DragEventHandler(LayerList_OnDragOver), handledEventsToo: true);
        LayerList.AddHandler(DragDrop.DragLeaveEvent, new DragEventHandler(LayerList_OnDragLeave), handledEventsToo: true);
        LayerList.AddHandler(DragDrop.DropEvent, new DragEventHandler(LayerList_OnDrop), handledEventsToo: true);
        _imageDecoder = imageDecoder;
        _imageEncoder = imageEncoder;
        _documentFactory = documentFactory;
        _profileRepository = profileRepository;
        _paletteRepository = paletteRepository;
        _patternRepository = patternRepository;
        _presetRepository = presetRepository;
        _exporterRegistry = exporterRegistry;
        _presets = presets;
        _settingsRepository = settingsRepository;
        _appSettings = appSettings;
        _layoutRepository = layoutRepository;
        _toolRegistry = toolRegistry;
        _logger = logger;
        // These window and canvas subscriptions last for the window's lifetime; everything tied to
        // one document is wired in LoadDocument instead.
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        Deactivated += OnWindowDeactivated;
        ContentRendered += MainWindow_OnContentRendered;
        CanvasViewElement.StrokeStarted += OnCanvasStrokeStarted;
        CanvasViewElement.StrokeEnded += OnCanvasStrokeEnded;
        CanvasViewElement.SpaceTapped += OnCanvasSpaceTapped;
    }

    private void MainWindow_OnContentRendered(object? sender, EventArgs e)
    {
        // One-shot handler: it unsubscribes itself so centring runs only once, after the first
        // render has laid out the viewport.
        ContentRendered -= MainWindow_OnContentRendered;
        CanvasViewElement.CenterCanvasInViewport();
    }

    /// <summary>
    /// Keyboard shortcuts of the main window; keys typed into a text box are left to it. Holding E
    /// switches to the eraser for as long as it is held once a stroke was made with it; a tap
    /// without a stroke keeps the eraser.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox || _documentProvider is null)
        {
            return;
        }
        var toolbox = _viewModel.Toolbox;
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;
        bool ctrl = (modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        bool shift = (modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
        bool alt = (modifiers & System.Windows.Input.ModifierKeys.Alt) != 0;
        toolbox.ActiveTool.OnModifiersChanged(toolbox.Context, ToModifiers(modifiers));
        e.Handled = true;
        switch (key)
        {
            case System.Windows.Input.Key.Z when ctrl && shift:
            case System.Windows.Input.Key.Y when ctrl: toolbox.Context.Undo.Redo(); break;
            case System.Windows.Input.Key.Z when ctrl: toolbox.Context.Undo.Undo(); break;
            case System.Windows.Input.Key.X when ctrl: CutSelectionToClipboard(); break;
            case System.Windows.Input.Key.C when ctrl: CopySelectionToClipboard(); break;
            case System.Windows.Input.Key.V when ctrl: PasteFromClipboard(); break;
            case System.Windows.Input.Key.Delete: DeleteSelection(); break;
            case System.Windows.Input.Key.S when ctrl && shift: _ = SaveProjectAsAsync(); break;
            case System.Windows.Input.Key.S when ctrl: _ = SaveProjectAsync(); break;
            case System.Windows.Input.Key.O when ctrl: _ = OpenProjectAsync(); break;
            case System.Windows.Input.Key.N when ctrl && shift: _viewModel.Layers.AddDotLayer(); break;
            case System.Windows.Input.Key.N when ctrl: _ = NewProjectAsync(); break;
            case System.Windows.Input.Key.J when ctrl: _viewModel.Layers.DuplicateActive(); break;
            case System.Windows.Input.Key.E when ctrl: _viewModel.Layers.MergeDownActive(); break;
            case System.Windows.Input.Key.G when ctrl && alt: _viewModel.Layers.ToggleClippingActive(); break;
            case System.Windows.Input.Key.G when ctrl: _viewModel.Layers.GroupSelectedIntoFolder(); break;
            case System.Windows.Input.Key.F2 when shift: _viewModel.Layers.AddFlattenedLayer(); break;
            case System.Windows.Input.Key.Enter: toolbox.ActiveTool.OnCommit(toolbox.Context); CanvasViewElement.RefreshTransformHandlesOverlay(); break;
            case System.Windows.Input.Key.Escape: toolbox.ActiveTool.OnCancel(toolbox.Context); CanvasViewElement.RefreshTransformHandlesOverlay(); break;
            case System.Windows.Input.Key.E when !ctrl && !alt:
                if (!e.IsRepeat && toolbox.ActiveTool.Id != "eraser" && !_isToolStrokeInProgress)
                {
                    _temporaryEraserReturnToolId = toolbox.ActiveTool.Id;
                    _temporaryEraserDidStroke = false;
                    _temporaryEraserPendingReturn = false;
                    toolbox.SelectTool("eraser");
                }
                break;
            case System.Windows.Input.Key.B when !ctrl && !alt: toolbox.SelectTool("brush"); break;
            case System.Windows.Input.Key.G when !alt: toolbox.SelectTool("fill"); break;
            case System.Windows.Input.Key.I when !ctrl && !alt: toolbox.SelectTool("eyedropper"); break;
            case System.Windows.Input.Key.M when !ctrl && !alt: toolbox.SelectTool("select"); break;
            case System.Windows.Input.Key.W when !ctrl && !alt: toolbox.SelectTool("magicWand"); break;
            case System.Windows.Input.Key.V when !alt: toolbox.SelectTool("move"); break;
            case System.Windows.Input.Key.T when ctrl && !alt: toolbox.SelectTool("transform"); CanvasViewElement.RefreshTransformHandlesOverlay(); break;
            case System.Windows.Input.Key.H when !ctrl && !alt: toolbox.SelectTool("hand"); break;
            case System.Windows.Input.Key.S when !ctrl && !alt: toolbox.SelectTool("patternStamp"); break;
            case System.Windows.Input.Key.Tab when !ctrl && !alt: ToggleAllPanels(); break;
            default: e.Handled = false; break;
        }
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (_documentProvider is null)
        {
            return;
        }
        _viewModel.Toolbox.ActiveTool.OnModifiersChanged(_viewModel.Toolbox.Context, ToModifiers(System.Windows.Input.Keyboard.Modifiers));
        if (e.Key == System.Windows.Input.Key.E && _temporaryEraserReturnToolId is not null)
        {
            if (!_temporaryEraserDidStroke)
            {
                // A tap keeps the eraser as the chosen tool.
                _temporaryEraserReturnToolId = null;
            }
            else if (_isToolStrokeInProgress)
            {
                _temporaryEraserPendingReturn = true;
            }
            else
            {
                ReturnFromTemporaryEraser();
            }
        }
    }

    /// <summary>Keys released while another window has focus never reach this one, so held state is dropped here.</summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        if (_documentProvider is null)
        {
            return;
        }
        _viewModel.Toolbox.ActiveTool.OnModifiersChanged(_viewModel.Toolbox.Context, ToolModifiers.None);
        if (_temporaryEraserReturnToolId is not null && !_isToolStrokeInProgress)
        {
            ReturnFromTemporaryEraser();
        }
    }

    private void OnCanvasStrokeStarted()
    {
        _isToolStrokeInProgress = true;
        if (_temporaryEraserReturnToolId is not null)
        {
            _temporaryEraserDidStroke = true;
        }
    }

    private void OnCanvasStrokeEnded()
    {
        _isToolStrokeInProgress = false;
        if (_temporaryEraserPendingReturn)
        {
            ReturnFromTemporaryEraser();
        }
    }

    /// <summary>A Space tap without panning selects the hand tool, as holding Space pans for the moment.</summary>
    private void OnCanvasSpaceTapped() => _viewModel.Toolbox.SelectTool("hand");

    private void ReturnFromTemporaryEraser()
    {
        var returnTo = _temporaryEraserReturnToolId;
        _temporaryEraserReturnToolId = null;
        _temporaryEraserDidStroke = false;
        _temporaryEraserPendingReturn = false;
        if (returnTo is not null)
        {
            _viewModel.Toolbox.SelectTool(returnTo);
        }
    }

    private static ToolModifiers ToModifiers(System.Windows.Input.ModifierKeys keys) =>
        ((keys & System.Windows.Input.ModifierKeys.Shift) != 0 ? ToolModifiers.Shift : ToolModifiers.None)
        | ((keys & System.Windows.Input.ModifierKeys.Control) != 0 ? ToolModifiers.Ctrl : ToolModifiers.None)
        | ((keys & System.Windows.Input.ModifierKeys.Alt) != 0 ? ToolModifiers.Alt : ToolModifiers.None);

    /// <summary>
    /// The order matters: old tool and floating state are shut down first, then the new services
    /// are bound, handlers are moved, and only at the end are the old view models and provider
    /// disposed.
    /// </summary>
    public void LoadDocument(Microsoft.Extensions.DependencyInjection.ServiceProvider documentProvider)
    {
        _temporaryEraserReturnToolId = null;
        _temporaryEraserDidStroke = false;
        _temporaryEraserPendingReturn = false;
        var previousProvider = _documentProvider;
        // Before the first load _viewModel is still null, so the old view model is taken only when
        // a previous provider exists.
        var previousViewModel = previousProvider is null ? null : _viewModel;
        // The outgoing tool is told it is deactivating while its context is still alive.
        previousViewModel?.Toolbox.ActiveTool.OnDeactivating(previousViewModel.Toolbox.Context);
        // 新しい文書を上に置く前に旧状態の浮動を破棄する、これがないと
        // コミット/キャンセルできない取り残しストロークが残る
        if (previousViewModel?.Toolbox.Context.Floating.IsFloating == true)
        {
            previousViewModel.Toolbox.Context.Floating.Cancel();
        }
        _documentProvider = documentProvider;
        _viewModel = documentProvider.GetRequiredService<MainWindowViewModel>();
        // The handler is moved so the old playback state no longer calls into this window after it
        // is replaced.
        if (_playback is not null)
        {
            _playback.Changed -= OnPlaybackChanged;
        }
        _playback = documentProvider.GetRequiredService<PlaybackState>();
        _playback.Changed += OnPlaybackChanged;
        // _session is null on the first load, so there is nothing to unsubscribe then.
        if (_session is not null)
        {
            UnsubscribeSessionEventsForTitle(_session);
        }
        _session = documentProvider.GetRequiredService<DocumentSession>();
        SubscribeSessionEventsForTitle(_session);
        DataContext = _viewModel;
        CanvasViewElement.DataContext = _viewModel.Canvas;
        CanvasViewElement.StatusBar = _viewModel.StatusBar;
        CanvasViewElement.Toolbox = _viewModel.Toolbox;
        if (previousViewModel is not null)
        {
            // Removing the handler from the old toolbox stops guidance updates from a discarded
            // document.
            previousViewModel.Toolbox.PropertyChanged -= OnToolboxPropertyChangedForGuidance;
        }
        // Guidance is set once directly because the handler below reacts only to later ActiveTool
        // changes.
        _viewModel.StatusBar.UpdateToolGuidance(_viewModel.Toolbox.ActiveTool);
        _viewModel.Toolbox.PropertyChanged += OnToolboxPropertyChangedForGuidance;
        CanvasViewElement.CenterCanvasInViewport();
        // 新しい文書で表示中ウィンドウがあればViewModelへ再バインドする
        _previewWindow?.Rebind(_viewModel.Preview);
        _timelineWindow?.Rebind(_viewModel.Timeline);
        // Floated panel windows do not inherit this window's DataContext, so they are pointed at
        // the new view model too.
        foreach (var floatingWindow in _floatingPanels.Values)
        {
            floatingWindow.DataContext = _viewModel;
        }
        // Disposal comes after the open windows have been rebound to the new view models, and the
        // provider goes last, after the view models it created.
        previousViewModel?.Canvas.Dispose();
        previousViewModel?.Preview.Dispose();
        previousViewModel?.Timeline.Dispose();
        previousProvider?.Dispose();
        // The title is rebuilt from the new project's dirty flag and status-bar sizes.
        UpdateTitle();
    }

    private void FooterFrameFirst_OnClick(object sender, RoutedEventArgs e) => _viewModel.Timeline.MoveToFirstFrame();
    private void FooterFramePrevious_OnClick(object sender, RoutedEventArgs e) => _viewModel.Timeline.MoveToPreviousFrame();
    private void FooterFrameNext_OnClick(object sender, RoutedEventArgs e) => _viewModel.Timeline.MoveToNextFrame();
    private void FooterFrameLast_OnClick(object sender, RoutedEventArgs e) => _viewModel.Timeline.MoveToLastFrame();

    private void OnToolboxPropertyChangedForGuidance(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the active tool affects the guidance text; every other toolbox property
        // change is ignored.
        if (e.PropertyName != nameof(ToolboxViewModel.ActiveTool))
        {
            return;
        }
        if (sender is ToolboxViewModel toolbox)
        {
            _viewModel.StatusBar.UpdateToolGuidance(toolbox.ActiveTool);
        }
    }

    /// <summary>
    /// Keep this list identical to the one in UnsubscribeSessionEventsForTitle, or a replaced
    /// session keeps updating the title.
    /// </summary>
    private void SubscribeSessionEventsForTitle(DocumentSession session)
    {
        session.PixelsChanged += OnSessionChangedForTitle;
        session.StructureChanged += UpdateTitle;
        session.PaletteChanged += UpdateTitle;
        session.CanvasChanged += UpdateTitle;
    }

    private void UnsubscribeSessionEventsForTitle(DocumentSession session)
    {
        session.PixelsChanged -= OnSessionChangedForTitle;
        session.StructureChanged -= UpdateTitle;
        session.PaletteChanged -= UpdateTitle;
        session.CanvasChanged -= UpdateTitle;
    }

    /// <summary>
    /// Adapter for PixelsChanged, whose layer id and dirty rectangle the title does not need.
    /// </summary>
    private void OnSessionChangedForTitle(Guid layerId, PSet.Core.Geometry.RectI dirtyRect)
    {
        UpdateTitle();
    }

    private void UpdateTitle()
    {
        // Example: for a path ending in hero.pset with unsaved changes, the first format argument
        // is "hero.pset*"; with no path it is the untitled text.
        var fileName = _currentFilePath is not null ? System.IO.Path.GetFileName(_currentFilePath) : Strings.Main_Untitled;
        var dirty = _viewModel.Toolbox.Context.Project.IsDirty;
        Title = string.Format(
            Strings.Main_TitleFormat,
            fileName + (dirty ? "*" : ""),
            _viewModel.StatusBar.CanvasInfoText,
            _viewModel.StatusBar.OutputSizeText);
    }

    private void SetCurrentFilePath(string? path)
    {
        _currentFilePath = path;
        UpdateTitle();
    }

    private async Task NewProjectAsync()
    {
        // Declining the discard prompt or cancelling the dialog leaves the current document
        // untouched.
        if (!await ConfirmProceedDiscardingChangesAsync().ConfigureAwait(true))
        {
            return;
        }
        var dialog = new NewProjectDialog(_paletteRepository, _presetRepository, _presets, _appSettings)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var project = dialog.CreateProject();
        LoadDocument(_documentFactory.Create(project));
        // A null path sends the next Save to Save As.
        SetCurrentFilePath(null);
    }

    /// <summary>
    /// ConfigureAwait(true) keeps the continuation on the UI thread, which the dialogs and window
    /// updates need.
    /// </summary>
    private async void NewProject_OnClick(object sender, RoutedEventArgs e) => await NewProjectAsync().ConfigureAwait(true);

    private void ManagePresets_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new PresetManagementDialog(_paletteRepository, _presetRepository, _presets)
        {
            Owner = this,
        };
        dialog.ShowDialog();
    }

    private void ExportProject()
    {
        var context = _viewModel.Toolbox.Context;
        // Export is refused while a selection is floating, with a status message instead of the
        // dialog.
        if (context.Floating.IsFloating)
        {
            _viewModel.StatusBar.ShowText(Strings.Main_Status_CommitFloatingBeforeExport);
            return;
        }
        var dialog = new ExportDialog(context.Project, _profileRepository, _exporterRegistry, _logger, _appSettings)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // A count of 0 or 1 uses the single-file message; for example, 12 exported frames use the
        // frames message with 12 as its first argument.
        _viewModel.StatusBar.ShowText(
            dialog.ExportedFileCount <= 1
                ? string.Format(Strings.Main_Status_Exported, dialog.ExportedPath, dialog.ExportedWidth, dialog.ExportedHeight)
                : string.Format(
                    Strings.Main_Status_ExportedFrames,
                    dialog.ExportedFileCount, dialog.ExportedPath, dialog.ExportedWidth, dialog.ExportedHeight));
    }
    private void ExportProject_OnClick(object sender, RoutedEventArgs e) => ExportProject();

    private async Task<bool> OpenProjectAsync()
    {
        if (!await ConfirmProceedDiscardingChangesAsync().ConfigureAwait(true))
        {
            return false;
        }
        var dialog = new OpenFileDialog
        {
            Filter = string.Format(Strings.Main_Filter_Project, ".pset"),
            Title = Strings.Menu_File_Open,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return false;
        }
        // Returns false when the prompt is declined, the dialog is cancelled or the load fails.
        return await LoadProjectFromPathAsync(dialog.FileName).ConfigureAwait(true);
    }

    private async void OpenProject_OnClick(object sender, RoutedEventArgs e) => await OpenProjectAsync().ConfigureAwait(true);

    /// <summary>
    /// Two failure paths (IO or access exceptions, and an unsuccessful load result) both show an
    /// error and remove the path from the recent list; other exception types propagate. Warnings do
    /// not stop the load and are logged and shown after the document is in place.
    /// </summary>
    private async Task<bool> LoadProjectFromPathAsync(string path)
    {
        ProjectLoadResult result;
        try
        {
            result = await PsetProjectFile.LoadAsync(path, _imageDecoder).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error($"プロジェクトを開けませんでした：{path}", ex);
            MessageBox.Show(this, string.Format(Strings.Main_OpenFailed, ex.Message), Strings.Menu_File_Open, MessageBoxButton.OK, MessageBoxImage.Error);
            await RemoveRecentFileAndPersistAsync(path).ConfigureAwait(true);
            return false;
        }
        if (!result.Succeeded)
        {
            _logger.Error($"プロジェクトを開けませんでした：{path}（{result.FailureMessage}）", null);
            MessageBox.Show(this, result.FailureMessage!, Strings.Menu_File_Open, MessageBoxButton.OK, MessageBoxImage.Error);
            await RemoveRecentFileAndPersistAsync(path).ConfigureAwait(true);
            return false;
        }
        // A successful result is taken to carry a project, hence the null-forgiving operator.
        LoadDocument(_documentFactory.Create(result.Project!));
        SetCurrentFilePath(path);
        // The recent-files list is updated only after the document has loaded.
        await AddRecentFileAndPersistAsync(path).ConfigureAwait(true);
        if (result.Warnings.Count > 0)
        {
            foreach (var warning in result.Warnings)
            {
                _logger.Warning($"[プロジェクトの読込：{path}] {warning}");
            }
            MessageBox.Show(this, string.Join("\n", result.Warnings), Strings.Main_LoadWarningTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return true;
    }

    private async Task<bool> SaveProjectAsync()
    {
        // With a known path the save goes straight to it; otherwise the user picks a path through
        // Save As.
        return _currentFilePath is { } path
            ? await SaveProjectToPathAsync(path).ConfigureAwait(true)
            : await SaveProjectAsAsync().ConfigureAwait(true);
    }

    private async void SaveProject_OnClick(object sender, RoutedEventArgs e) => await SaveProjectAsync().ConfigureAwait(true);

    private async Task<bool> SaveProjectAsAsync()
    {
        var dialog = new SaveFileDialog
        {
            Filter = string.Format(Strings.Main_Filter_Project, ".pset"),
            DefaultExt = ".pset",
            FileName = _currentFilePath is not null ? System.IO.Path.GetFileName(_currentFilePath) : "untitled.pset",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return false;
        }
        return await SaveProjectToPathAsync(dialog.FileName).ConfigureAwait(true);
    }

    private async void SaveProjectAs_OnClick(object sender, RoutedEventArgs e) => await SaveProjectAsAsync().ConfigureAwait(true);

    private async Task<bool> SaveProjectToPathAsync(string path)
    {
        var context = _viewModel.Toolbox.Context;
        if (context.Floating.IsFloating)
        {
            // 保存はまだフローティング昇格履歴を記録組み立てに含めないので、浮動状態の
            // 保存は先に浮動をコミットしてから入れなければ未コミットストロークが消えうる
            _viewModel.StatusBar.ShowText(Strings.Main_Status_CommitFloatingBeforeSave);
            return false;
        }
        try
        {
            await PsetProjectFile.SaveAsync(context.Project, path, ApplicationInfo, _imageEncoder).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, string.Format(Strings.Main_SaveFailed, ex.Message), Strings.Menu_File_Save, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        // The dirty flag is cleared only after SaveAsync returns without an exception, so a failed
        // save leaves the document marked as changed.
        context.Project.IsDirty = false;
        // Setting the path also rebuilds the title, which drops the asterisk.
        SetCurrentFilePath(path);
        await AddRecentFileAndPersistAsync(path).ConfigureAwait(true);
        _viewModel.StatusBar.ShowText(string.Format(Strings.Main_Status_Saved, path));
        return true;
    }

    private void ExitApplication_OnClick(object sender, RoutedEventArgs e) => Close();

    private async void MainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        // 確認済みの終了で再度確認を促さない
        if (_isReallyClosing)
        {
            return;
        }
        // Cancel must be set before the first await: the async void handler returns to WPF at that
        // await, and WPF reads Cancel then. If the user declines, the window therefore stays open.
        e.Cancel = true;
        if (!await ConfirmProceedDiscardingChangesAsync().ConfigureAwait(true))
        {
            return;
        }
        // Tool state is copied into the app settings before they are saved so it is written with
        // them.
        await _layoutRepository.SaveAsync(CaptureLayout(), AppDataPaths.LayoutFile).ConfigureAwait(true);
        _appSettings.ToolState = CaptureToolState();
        await _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile).ConfigureAwait(true);
        // The flag is set before ForceClose and Close so the Closing call that Close triggers
        // returns at the early check.
        _isReallyClosing = true;
        _previewWindow?.ForceClose();
        _timelineWindow?.ForceClose();
        CloseFloatingPanels();
        Close();
    }

    /// <summary>
    /// Each tool is looked up by id. A missing tool or an options object of another type leaves
    /// that section at its ToolStateSettings defaults. The pattern stamp stores no PixelPerfect
    /// value, and the fill content is stored as its ToString text.
    /// </summary>
    private ToolStateSettings CaptureToolState()
    {
        var state = new ToolStateSettings();
        if (_toolRegistry.FindById("brush")?.Options is PaintToolOptions brush)
        {
            state.Brush.Size = brush.Size;
            state.Brush.RestrictOverwrite = brush.RestrictOverwrite;
            state.Brush.OverwriteTargetIndex = brush.OverwriteTargetIndex;
            state.Brush.PixelPerfect = brush.PixelPerfect;
        }
        if (_toolRegistry.FindById("eraser")?.Options is PaintToolOptions eraser)
        {
            state.Eraser.Size = eraser.Size;
            state.Eraser.RestrictOverwrite = eraser.RestrictOverwrite;
            state.Eraser.OverwriteTargetIndex = eraser.OverwriteTargetIndex;
            state.Eraser.PixelPerfect = eraser.PixelPerfect;
        }
        if (_toolRegistry.FindById("patternStamp")?.Options is PaintToolOptions pattern)
        {
            state.PatternStamp.Size = pattern.Size;
            state.PatternStamp.RestrictOverwrite = pattern.RestrictOverwrite;
            state.PatternStamp.OverwriteTargetIndex = pattern.OverwriteTargetIndex;
        }
        if (_toolRegistry.FindById("fill")?.Options is FillToolOptions fill)
        {
            state.Fill.Contiguous = fill.IsContiguous;
            state.Fill.Neighborhood = fill.Neighborhood;
            state.Fill.SampleAllLayers = fill.SampleAllLayers;
            state.Fill.Content = fill.Content.ToString();
        }
        if (_toolRegistry.FindById("eyedropper")?.Options is EyedropperToolOptions eyedropper)
        {
            state.Eyedropper.Source = eyedropper.Source;
        }
        return state;
    }

    /// <summary>
    /// The window is created on first use and is hidden rather than closed, so later toggles reuse
    /// it.
    /// </summary>
    private void TogglePreviewWindow()
    {
        var window = GetOrCreatePreviewWindow();
        if (window.IsVisible)
        {
            window.Hide();
        }
        else
        {
            window.Show();
            window.Activate();
        }
    }

    private void TogglePreviewWindow_OnClick(object sender, RoutedEventArgs e) => TogglePreviewWindow();

    private void ToggleTimelineWindow()
    {
        var timeline = GetOrCreateTimelineWindow();

        // When the timeline content sits in the dock, toggling shows or collapses the dock row
        // instead of the window.
        if (timeline.IsContentDocked)
        {
            SetTimelineDockVisible(TimelineDockSlot.Visibility != System.Windows.Visibility.Visible);
        }
        else if (timeline.IsVisible)
        {
            timeline.Hide();
        }
        else
        {
            timeline.Show();
            timeline.Activate();
        }
    }

    private bool IsTimelineDocked => _timelineWindow?.IsContentDocked == true;

    /// <summary>
    /// Moves the timeline content between its own window and the dock slot, and shows the window
    /// only while it holds the content.
    /// </summary>
    private void ToggleTimelineDock()
    {
        var timeline = GetOrCreateTimelineWindow();
        if (timeline.IsContentDocked)
        {
            UndockTimeline(timeline);
            timeline.Show();
            timeline.Activate();
        }
        else
        {
            DockTimeline(timeline);
            timeline.Hide();
        }
    }

    private void DockTimeline(TimelineWindow timeline)
    {
        // TakeContent hands the window's content over to the dock slot, which opens at the
        // remembered height.
        TimelineDockSlot.Child = timeline.TakeContent();
        SetTimelineDockVisible(true);
    }

    private void UndockTimeline(TimelineWindow timeline)
    {
        // Does nothing when the slot does not hold a FrameworkElement.
        if (TimelineDockSlot.Child is not FrameworkElement content)
        {
            return;
        }
        // A collapsed row reports 0, which would overwrite the remembered height, so only a
        // positive height is stored.
        if (TimelineDockRow.ActualHeight > 0)
        {
            _timelineDockHeight = TimelineDockRow.ActualHeight;
        }
        // The slot is cleared before ReturnContent because a WPF element can have only one parent.
        TimelineDockSlot.Child = null;
        timeline.ReturnContent(content);
        SetTimelineDockVisible(false);
    }

    private void SetTimelineDockVisible(bool visible)
    {
        TimelineDockSlot.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        TimelineDockSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The row heights and MinHeight are also set to 0 when the dock is hidden; otherwise the
        // 140 minimum would keep an empty row open.
        TimelineDockRow.Height = visible ? new GridLength(_timelineDockHeight) : new GridLength(0);
        TimelineDockRow.MinHeight = visible ? MinTimelineDockHeight : 0;
        TimelineDockSplitterRow.Height = visible ? GridLength.Auto : new GridLength(0);
        // The menu check means the timeline is visible in either place; the toolbar toggle mirrors
        // it.
        TimelineMenuItem.IsChecked = visible || _timelineWindow?.IsVisible == true;
        TimelineToggle.IsChecked = TimelineMenuItem.IsChecked;
    }

    private void ToggleTimelineWindow_OnClick(object sender, RoutedEventArgs e) => ToggleTimelineWindow();

    private void LayerMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        // The submenu is rebuilt each time it opens so its items match the layer that is active at
        // that moment.
        LayerMenuItem.Items.Clear();
        foreach (var item in BuildLayerMenuItems(_viewModel.Layers.ActiveNode))
        {
            LayerMenuItem.Items.Add(item);
        }
    }

    private void Undo_OnClick(object sender, RoutedEventArgs e)
        => _viewModel.Toolbox.Context.Undo.Undo();

    private void Redo_OnClick(object sender, RoutedEventArgs e)
        => _viewModel.Toolbox.Context.Undo.Redo();

    private void Cut_OnClick(object sender, RoutedEventArgs e)
        => CutSelectionToClipboard();

    private void Copy_OnClick(object sender, RoutedEventArgs e)
        => CopySelectionToClipboard();

    private void Paste_OnClick(object sender, RoutedEventArgs e)
        => PasteFromClipboard();

    private void Delete_OnClick(object sender, RoutedEventArgs e)
        => DeleteSelection();

    private void FlipHorizontal_OnClick(object sender, RoutedEventArgs e)
        => FlipSelectedLayers(PSet.Core.Editing.FlipDirection.Horizontal);

    private void FlipVertical_OnClick(object sender, RoutedEventArgs e)
        => FlipSelectedLayers(PSet.Core.Editing.FlipDirection.Vertical);

    private void FlipSelectedLayers(PSet.Core.Editing.FlipDirection direction)
    {
        // Flipping is refused while a selection is floating.
        if (_viewModel.Toolbox.Context.Floating.IsFloating)
        {
            _viewModel.StatusBar.ShowText(Strings.Main_Status_CommitFloatingBeforeFlip);
            return;
        }
        // FlipSelected returns false when it flipped nothing, which is reported in the status bar.
        if (!_viewModel.Layers.FlipSelected(direction))
        {
            _viewModel.StatusBar.ShowText(Strings.Main_Status_FlipNoTarget);
        }
    }

    private void FreeTransform_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Toolbox.SelectTool("transform");
        // The handle overlay is refreshed right after the switch so the transform handles appear
        // without waiting for the next canvas input.
        CanvasViewElement.RefreshTransformHandlesOverlay();
    }
}
