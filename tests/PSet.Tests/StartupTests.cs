/*
 * Replays the data loading done at startup against a data folder that does not exist. It checks
 * that every repository returns defaults without warnings, and that an empty preset list gets a
 * default preset from which the first project is built. It also checks that none of this creates
 * the folder.
 */
using PSet.App.Bootstrap;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Formats.Files;

namespace PSet.Tests;

public class StartupTests
{
    /// <summary>The data loading of App.OnStartup before the window, on a data folder that does not exist yet.</summary>
    [Fact]
    public async Task FirstStart_NoDataFiles_GivesDefaultPresetSettingsAndProject()
    {
        // A new GUID under the temp path gives a folder that surely does not exist yet.
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        // Two candidate profile folders that differ only in the case of their name; neither exists
        // here.
        var profiles = await FileProfileRepository.LoadAsync([Path.Combine(root, "Profiles"), Path.Combine(root, "profiles")]);
        var presetResult = await new FilePresetRepository().LoadAsync(Path.Combine(root, "presets.json"));
        AppSettings settings = await new FileSettingsRepository().LoadAsync(Path.Combine(root, "settings.json"));
        LayoutSettings layout = await new FileLayoutRepository().LoadAsync(Path.Combine(root, "layout.json"));

        Assert.Empty(profiles.Warnings);
        Assert.Empty(presetResult.Warnings);
        Assert.Empty(presetResult.Presets.Presets);
        // EnsureDefaultPresetIfEmpty, then CreateInitialProjectAsync.
        var preset = ProjectFactory.CreateDefaultPreset();
        // The preset list loads empty, so the default preset is added and made the default before
        // the project is built from it.
        presetResult.Presets.Presets.Add(preset);
        presetResult.Presets.DefaultPresetId = preset.Id;
        Palette palette = await ProjectFactory.ResolvePaletteAsync(preset.Palette, new FilePaletteRepository());
        Project project = ProjectFactory.CreateProject(preset, palette, settings.ShowDotGridByDefault);

        Assert.Equal((100, true, AppLanguage.Automatic), (settings.UndoLimit, settings.ShowDotGridByDefault, settings.Language));
        Assert.Equal(280, layout.RightPanelWidth);
        Assert.Equal((64, 64, true), (project.Canvas.Width, project.Canvas.Height, project.ViewState.ShowDotGrid));
        Assert.True(project.Palette.Entries[project.Palette.CanvasDefaultIndex].IsTransparent);
        Assert.IsType<DotLayer>(Assert.Single(project.RootFolder.Children));
        // Loading and creating only read, so the missing folder is still absent afterwards.
        Assert.False(Directory.Exists(root));
    }
}
