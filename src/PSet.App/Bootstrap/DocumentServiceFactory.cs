/*
 * Builds the service provider of one open document: the session around the project, its undo
 * stack, floating controller, tool context, playback state and the view models of the main
 * window. The tool registry, settings and settings repository come from the app's root container
 * and are shared by every document. The caller owns the returned provider and disposes it when the
 * next document replaces it.
 */
using Microsoft.Extensions.DependencyInjection;
using PSet.App.Services;
using PSet.App.ViewModels;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Floating;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Tools;

namespace PSet.App.Bootstrap;

/// <summary>文書単位のサービス（セッション・Undo・ツール文脈・ViewModel）を束ねる。</summary>
public sealed class DocumentServiceFactory
{
    private readonly ToolRegistry _toolRegistry;
    private readonly AppSettings _appSettings;
    private readonly ISettingsRepository _settingsRepository;

    public DocumentServiceFactory(ToolRegistry toolRegistry, AppSettings appSettings, ISettingsRepository settingsRepository)
    {
        _toolRegistry = toolRegistry;
        _appSettings = appSettings;
        _settingsRepository = settingsRepository;
    }

    public ServiceProvider Create(Project project)
    {
        var services = new ServiceCollection();
        services.AddSingleton(project);
        services.AddSingleton(new DocumentSession(project));
        services.AddSingleton(_toolRegistry);
        services.AddSingleton(_appSettings);
        services.AddSingleton(_settingsRepository);
        // The undo depth follows the environment setting, as the settings dialog sets it later.
        services.AddSingleton(sp => new UndoStack(sp.GetRequiredService<DocumentSession>()) { MaxDepth = _appSettings.UndoLimit });
        services.AddSingleton<FloatingController>();
        services.AddSingleton<CelClipboard>();
        services.AddSingleton<PlaybackState>();
        services.AddSingleton<PlaybackController>();

        // One status bar serves both the tools' reports and the app's plain texts.
        services.AddSingleton<StatusBarViewModel>();
        services.AddSingleton<IStatusReporter>(sp => sp.GetRequiredService<StatusBarViewModel>());
        services.AddSingleton<IStatusTextReporter>(sp => sp.GetRequiredService<StatusBarViewModel>());
        services.AddSingleton(sp => new ToolContext(
            project,
            sp.GetRequiredService<UndoStack>(),
            sp.GetRequiredService<IStatusReporter>(),
            _toolRegistry,
            sp.GetRequiredService<DocumentSession>(),
            sp.GetRequiredService<FloatingController>()));

        services.AddSingleton(sp => new CanvasViewModel(
            sp.GetRequiredService<DocumentSession>(), sp.GetRequiredService<FloatingController>(), _appSettings));
        services.AddSingleton<ToolboxViewModel>();
        services.AddSingleton<PaletteViewModel>();
        services.AddSingleton<LayerPanelViewModel>();
        services.AddSingleton<PatternPanelViewModel>();
        services.AddSingleton<PlaybackBarViewModel>();
        services.AddSingleton<PreviewWindowViewModel>();
        services.AddSingleton<TimelineWindowViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        return services.BuildServiceProvider();
    }
}
