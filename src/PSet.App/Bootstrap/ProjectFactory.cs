using System.IO;
using PSet.App.Resources;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Bootstrap;

/// <summary>
/// Builds new projects from presets, the default preset of a first start, and blank palettes.
/// </summary>
public static class ProjectFactory
{
    public static Preset CreateDefaultPreset() => new()
    {
        Id = Guid.NewGuid().ToString(),
        Name = Strings.Pre_Management_DefaultPreset,
        CanvasWidth = 64,
        CanvasHeight = 64,
        DotAspect = DotAspect.Square,
        Palette = new InlinePaletteSource { Palette = CreateBlankPalette() },
    };

    /// <summary>256 black entries; the canvas default index is the transparent one.</summary>
    public static Palette CreateBlankPalette()
    {
        var entries = new PaletteEntry[Palette.EntryCount];
        for (int i = 0; i < entries.Length; i++)
        {
            entries[i] = new PaletteEntry();
        }
        var palette = new Palette(entries) { Name = Strings.Name_NewPalette };
        entries[palette.CanvasDefaultIndex].IsTransparent = true;
        return palette;
    }

    public static async Task<Palette> ResolvePaletteAsync(PresetPaletteSource source, IPaletteRepository paletteRepository) =>
        source switch
        {
            InlinePaletteSource inline => inline.Palette,
            FilePaletteSource file => await paletteRepository.LoadAsync(ResolvePalettePath(file.Path)).ConfigureAwait(true),
            _ => CreateBlankPalette(),
        };

    /// <summary>A relative <c>palettes/&lt;file&gt;</c> path is looked up in the user palettes folder, then in the install one.</summary>
    private static string ResolvePalettePath(string path)
    {
        if (Path.IsPathRooted(path))
        {
            return path;
        }
        string user = Path.Combine(AppDataPaths.UserPalettes, Path.GetFileName(path));
        return File.Exists(user) ? user : Path.Combine(AppDataPaths.InstallPalettes, Path.GetFileName(path));
    }

    /// <summary>A project of the preset's size, aspect and guide grid with one empty dot layer, which is active.</summary>
    public static Project CreateProject(Preset preset, Palette palette, bool showDotGrid)
    {
        var project = new Project(new CanvasInfo(preset.CanvasWidth, preset.CanvasHeight), preset.DotAspect, palette);
        project.ViewState.ShowDotGrid = showDotGrid;
        project.ViewState.GuideGridX = preset.GuideGridX;
        project.ViewState.GuideGridY = preset.GuideGridY;
        var layer = new DotLayer(preset.CanvasWidth, preset.CanvasHeight, palette.CanvasDefaultIndex) { Name = Strings.Name_Layer1 };
        project.RootFolder.Children.Add(layer);
        project.ActiveLayerId = layer.Id;
        return project;
    }
}
