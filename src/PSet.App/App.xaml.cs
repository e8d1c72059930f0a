/*
 * Starts the WPF app. It sets up logging, then loads profiles, presets, settings and layout from
 * the data folder, and registers those loaded objects as DI singletons along with the image
 * codecs, tools and exporters. It then builds an initial project from the startup preset and shows
 * the main window with the saved layout. Because the preset collection and settings object are
 * registered as instances, every service shares and sees the same objects. Any startup failure,
 * and any later unhandled dispatcher exception, is logged, shown in a message box and ends the app
 * with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PSet.Core.Export;
using PSet.Core.Imaging;
using PSet.Core.Presets;
using PSet.Core.Profiles;
using PSet.Core.Services;
using PSet.Core.Tools;
using PSet.App.Bootstrap;
using PSet.App.Imaging;
using PSet.App.Logging;
using PSet.Formats.Files;

namespace PSet.App;

/// <summary>
/// WPF アプリケーションのエントリポイント。
/// DI コンテナの構築、DataFolder からの永続化データ読み込み、
/// 起動用プリセット → 初期プロジェクト生成 → メイン画面表示までを担う。
/// ロジック（保存・一致判定）は Core、ファイル I/O は Formats に委譲する。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Created together with the App object, so it exists before OnStartup runs. The same instance
    /// is later registered as IAppLogger.
    /// </summary>
    private readonly IAppLogger _logger = new SerilogAppLogger();
    /// <summary>
    /// Assigned only once startup reaches BuildServiceProvider, so it can still be null in OnExit
    /// if startup failed earlier.
    /// </summary>
    private ServiceProvider _serviceProvider = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Logging is set up before anything else, so every later failure, including those seen by
        // the dispatcher handler, can be written to the log.
        LoggingBootstrap.Initialize();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        _logger.Info("起動を開始します。");

        try
        {
            // Both the install and user profile folders are passed, in that order. Load warnings
            // are only logged and do not stop startup.
            var profileRepository = await FileProfileRepository.LoadAsync(
                new[] { AppDataPaths.InstallProfiles, AppDataPaths.UserProfiles });
            LogWarnings("プロファイル", profileRepository.Warnings);

            var paletteRepository = new FilePaletteRepository();
            var patternRepository = new FilePatternRepository();
            var presetRepository = new FilePresetRepository();
            var settingsRepository = new FileSettingsRepository();
            var layoutRepository = new FileLayoutRepository();

            var presetResult = await presetRepository.LoadAsync(AppDataPaths.PresetsFile);
            var presets = presetResult.Presets;
            LogWarnings("プリセット", presetResult.Warnings);
            // Must run before ConfigureServices and CreateInitialProjectAsync, so the shared
            // collection and the startup lookup always have at least one preset.
            EnsureDefaultPresetIfEmpty(presets);

            var appSettings = await settingsRepository.LoadAsync(AppDataPaths.SettingsFile);
            // The saved UI language applies from here on; Automatic keeps the system culture.
            if (appSettings.Language != AppLanguage.Automatic)
            {
                // Japanese maps to "ja" and every other non-Automatic value maps to "en". Both the
                // resource culture and the default UI culture are set before any window is
                // created.
                var culture = new System.Globalization.CultureInfo(appSettings.Language == AppLanguage.Japanese ? "ja" : "en");
                PSet.App.Resources.Strings.Culture = culture;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            var layoutSettings = await layoutRepository.LoadAsync(AppDataPaths.LayoutFile);

            var services = new ServiceCollection();
            ConfigureServices(services, profileRepository, paletteRepository, patternRepository,
                presetRepository, presets, settingsRepository, appSettings, layoutRepository, _logger);
            // Built only after all persisted data is loaded, so every singleton resolved from here
            // receives the loaded instances.
            _serviceProvider = services.BuildServiceProvider();

            // Uses the palette repository directly rather than resolving it from the container, so
            // the project exists before any document services are created.
            var project = await CreateInitialProjectAsync(paletteRepository, presets, appSettings, _logger);
            var documentFactory = _serviceProvider.GetRequiredService<DocumentServiceFactory>();
            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            // The document is loaded and the layout applied before Show. The preview, timeline and
            // floating panels are restored only after the main window is shown.
            mainWindow.LoadDocument(documentFactory.Create(project));
            mainWindow.ApplyLayout(layoutSettings);
            mainWindow.Show();
            mainWindow.RestorePreviewWindowIfNeeded(layoutSettings.PreviewWindow);
            mainWindow.RestoreTimelineWindowIfNeeded(layoutSettings.TimelineWindow);
            mainWindow.RestoreFloatingPanelsIfNeeded();
            _logger.Info("起動が完了しました。");
        }
        catch (Exception ex)
        {
            _logger.Error("起動処理に失敗しました。", ex);
            MessageBox.Show($"起動に失敗しました。\n{ex.Message}\n\n詳細はログファイル（%APPDATA%\\pSet\\logs）を確認してください。",
                "pSet", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    private void LogWarnings(string category, IReadOnlyList<string> warnings)
    {
        foreach (var warning in warnings)
        {
            _logger.Warning($"[{category}] {warning}");
        }
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled suppresses the default WPF crash, and the app then logs it
        // and shuts itself down.
        e.Handled = true;
        _logger.Error("予期しないエラーが発生しました。", e.Exception);
        MessageBox.Show(
            $"予期しないエラーが発生しました。アプリを終了します。\n{e.Exception.Message}\n\n詳細はログファイル（%APPDATA%\\pSet\\logs）を確認してください。",
            "pSet", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(-1);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _logger.Info("終了します。");
        // Null-conditional because startup may have failed before the provider was built.
        // Disposing the provider disposes the disposable singletons it created.
        _serviceProvider?.Dispose();
        LoggingBootstrap.Shutdown();
        base.OnExit(e);
    }

    /// <summary>presets.json にプリセットが 1 件も無い場合は、
    /// 既定のプリセットを 1 件追加して DefaultPresetId にする。</summary>
    private static void EnsureDefaultPresetIfEmpty(PresetCollection presets)
    {
        // A non-empty collection is left as it is, even when DefaultPresetId matches no preset.
        // ResolveDefaultPreset falls back to the first preset in that case.
        if (presets.Presets.Count > 0)
            return;

        var preset = ProjectFactory.CreateDefaultPreset();
        presets.Presets.Add(preset);
        presets.DefaultPresetId = preset.Id;
    }

    /// <summary>DefaultPresetId のプリセットから、対応するパレットを解決して初期プロジェクトを作る。</summary>
    private static async Task<Core.Model.Project> CreateInitialProjectAsync(
        IPaletteRepository paletteRepository, PresetCollection presets, AppSettings appSettings, IAppLogger logger)
    {
        // Throws only for an empty collection, which EnsureDefaultPresetIfEmpty rules out on the
        // startup path.
        var preset = ResolveDefaultPreset(presets)
            ?? throw new InvalidOperationException("起動用のプリセットを決定できませんでした。presets.json が存在しないか空です。");

        Core.Model.Palette paletteModel;
        try
        {
            paletteModel = await ProjectFactory.ResolvePaletteAsync(preset.Palette, paletteRepository);
        }
        catch (Exception ex) when (ex is
            System.Text.Json.JsonException or FormatException or ArgumentException or IOException)
        {
            // 物理ファイル不整合（パレットファイル欠損・不正形式）はログへ残し起動を継続する。
            logger.Warning($"起動用プリセット '{preset.Name}' のパレットを解決できませんでした。空のパレットで起動します（{ex.Message}）。");
            // Any exception type not listed in the filter is not caught here; it reaches the catch
            // in OnStartup and stops startup.
            paletteModel = ProjectFactory.CreateBlankPalette();
        }

        return ProjectFactory.CreateProject(preset, paletteModel, appSettings.ShowDotGridByDefault);
    }

    /// <summary>presets.DefaultPresetId を辞書解決。未設定・不整合なら先頭、それも無ければ null。</summary>
    private static Preset? ResolveDefaultPreset(PresetCollection presets)
    {
        var defaultId = presets.DefaultPresetId;
        if (defaultId is not null)
        {
            foreach (var p in presets.Presets)
            {
                // Linear search in which the first preset with a matching Id wins if Ids repeat.
                if (p.Id == defaultId)
                    return p;
            }
        }

        // For example, if DefaultPresetId is null, or names an Id not in the list, the first
        // preset is used.
        return presets.Presets.Count > 0 ? presets.Presets[0] : null;
    }

    /// <summary>
    /// View / ファイル I/O 実装 / ツール / ログ / 永続化データ読み込み済みリポジトリ・設定の登録。
    /// </summary>
    private static void ConfigureServices(ServiceCollection services,
        IProfileRepository profileRepository, IPaletteRepository paletteRepository,
        IPatternRepository patternRepository, IPresetRepository presetRepository,
        PresetCollection presets, ISettingsRepository settingsRepository, AppSettings appSettings,
        ILayoutRepository layoutRepository, IAppLogger logger)
    {
        // 画像コーデックとリポジトリ（Core は拡張点だけを持つ）
        services.AddSingleton<IImageEncoder, WpfImageEncoder>();
        services.AddSingleton<IImageDecoder, WpfImageDecoder>();
        services.AddSingleton<IProfileRepository>(profileRepository);
        services.AddSingleton<IPaletteRepository>(paletteRepository);
        services.AddSingleton<IPatternRepository>(patternRepository);
        services.AddSingleton<IPresetRepository>(presetRepository);
        // プリセット一覧は App が Core.PresetCollection を単一で保持したものを DI で共有する
        // （保存・起動用切替・一致判定の単一所有。設計.md §16.4）。
        services.AddSingleton(presets);
        services.AddSingleton<ISettingsRepository>(settingsRepository);
        // 起動中のみ保持の AppSettings（設計.md §16.4）。
        services.AddSingleton(appSettings);
        services.AddSingleton<ILayoutRepository>(layoutRepository);

        // ログ
        services.AddSingleton<IAppLogger>(logger);

        // ツールは同一インスタンスで状態（サイズ・Fill/Pattern の各値。設計.md §16.4）を保持する。
        // ツール状態は AppSettings.ToolState から復元する。
        var toolState = appSettings.ToolState;
        // Each value falls back on its own when no ToolState was saved: the size comes from
        // DefaultBrushSize, RestrictOverwrite is false, the target index is 0 and PixelPerfect is
        // true.
        services.AddSingleton<IEditTool>(new BrushTool(toolState?.Brush.Size ?? appSettings.DefaultBrushSize,
            toolState?.Brush.RestrictOverwrite ?? false,
            toolState?.Brush.OverwriteTargetIndex ?? 0,
            toolState?.Brush.PixelPerfect ?? true));
        services.AddSingleton<IEditTool>(new EraserTool(toolState?.Eraser.Size ?? appSettings.DefaultEraserSize,
            toolState?.Eraser.RestrictOverwrite ?? false,
            toolState?.Eraser.OverwriteTargetIndex ?? 0,
            toolState?.Eraser.PixelPerfect ?? true));
        // Tools registered by type are built by the container, so their state is not restored from
        // ToolState.
        services.AddSingleton<IEditTool, RectSelectTool>();
        services.AddSingleton<IEditTool, MagicWandTool>();
        services.AddSingleton<IEditTool, MoveTool>();
        services.AddSingleton<IEditTool, TransformTool>();
        // FillContent は enum 名で保持し、解釈できなければ PrimaryIndex とする。
        var fillContent = Enum.TryParse<FillContent>(toolState?.Fill.Content, out var parsedFill)
            ? parsedFill : FillContent.PrimaryIndex;
        // Without a saved state, the neighborhood comes from FillNeighborMode, fills are
        // contiguous and only the current layer is sampled.
        services.AddSingleton<IEditTool>(new FillTool(toolState?.Fill.Neighborhood ?? appSettings.FillNeighborMode,
            toolState?.Fill.Contiguous ?? true,
            toolState?.Fill.SampleAllLayers ?? false,
            fillContent));
        // The Composite source is used only when no ToolState was saved at all.
        services.AddSingleton<IEditTool>(new EyedropperTool(toolState != null
            ? (EyedropperSource)toolState.Eyedropper.Source
            : EyedropperSource.Composite));
        // The size default is a fixed 1 here, unlike the brush and eraser, which fall back to
        // values from the settings.
        services.AddSingleton<IEditTool>(new PatternStampTool(toolState?.PatternStamp.Size ?? 1,
            toolState?.PatternStamp.RestrictOverwrite ?? false,
            toolState?.PatternStamp.OverwriteTargetIndex ?? 0));
        services.AddSingleton<IEditTool, HandTool>();
        services.AddSingleton<ToolRegistry>();

        // 書き出し
        services.AddSingleton<IExporter, PngExporter>();
        services.AddSingleton<ExporterRegistry>();

        // ドキュメント単位のサービスを束ねる（プロジェクトは後からロードされる）
        services.AddSingleton<DocumentServiceFactory>();

        // ウィンドウ
        services.AddSingleton<MainWindow>();
    }
}
