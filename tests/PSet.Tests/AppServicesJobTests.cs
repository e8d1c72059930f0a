/*
 * Runs three app-level jobs against the real app classes: making a new project from a preset whose
 * palette is a file in the install palettes folder, tinting a composited frame for the onion skin,
 * and reading version details from an assembly. The preset test writes a real palette file into
 * the shared install folder and deletes it in finally, whether or not its asserts pass.
 */
using PSet.App.Bootstrap;
using PSet.App.Resources;
using PSet.App.Services;
using PSet.App.ViewModels;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Formats.Files;

namespace PSet.Tests;

/// <summary>Jobs whose handlers go through the WPF-free app classes (new project, onion skin, about).</summary>
public class AppServicesJobTests
{
    [Fact]
    public async Task NewProject_FromPresetWithPaletteFile()
    {
        // The preset stores the path that PaletteSourceOptionLoader builds; the file is in the install palettes folder.
        string fileName = Guid.NewGuid().ToString("N") + ".psetpal";
        string path = Path.Combine(AppDataPaths.InstallPalettes, fileName);
        try
        {
            var repository = new FilePaletteRepository();
            Palette saved = ProjectFactory.CreateBlankPalette();
            saved.Entries[3].Color = new Rgb24(10, 20, 30);
            // The install palettes folder may not exist on a test machine; CreateDirectory does
            // nothing when it already does.
            Directory.CreateDirectory(AppDataPaths.InstallPalettes);
            await repository.SaveAsync(saved, path);
            var preset = new Preset
            {
                Id = "p", Name = "p", CanvasWidth = 8, CanvasHeight = 4, DotAspect = DotAspect.Tall,
                Palette = new FilePaletteSource { Path = "palettes/" + fileName }, GuideGridX = 2, GuideGridY = 4,
            };

            // The preset holds only the relative "palettes/<name>" path, so this checks that
            // resolving it finds the file saved above.
            Palette palette = await ProjectFactory.ResolvePaletteAsync(preset.Palette, repository);
            Project project = ProjectFactory.CreateProject(preset, palette, showDotGrid: false);

            Assert.Equal((8, 4, DotAspect.Tall), (project.Canvas.Width, project.Canvas.Height, project.DotAspect));
            Assert.Equal(new Rgb24(10, 20, 30), project.Palette.Entries[3].Color);
            Assert.Equal((2, 4, false), (project.ViewState.GuideGridX, project.ViewState.GuideGridY, project.ViewState.ShowDotGrid));
            // A new project holds exactly one dot layer at the root, and that layer is the active
            // one.
            var layer = Assert.IsType<DotLayer>(Assert.Single(project.RootFolder.Children));
            Assert.Equal(layer.Id, project.ActiveLayerId);
            Assert.Equal(Strings.Name_Layer1, layer.Name);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void OnionSkin_TintsOnlyThePaintedDotsOfThePreviousFrame()
    {
        var (project, layer, _) = TestDocument.New();
        // The indexer is [x, y]: this paints column 1, row 2, which the offset below reads back.
        layer.Cels.GetOrCreate(0)[1, 2] = 7;
        var cache = new CompositeCache();
        // Composites frame 0 of a 4x4 canvas so the renderer has a finished frame to tint.
        cache.RecompositeAll(project.RootFolder, new SizeI(4, 4), RenderMode.Export, 0, project.Palette.CanvasDefaultIndex, null);
        var bgra = new byte[4 * 4 * 4];

        Assert.True(OnionSkinRenderer.Render(cache.Current, project.Palette.CanvasDefaultIndex, OnionSkinRenderer.PreviousTint, bgra));
        // Bgra offset of (x 1, y 2) on a 4-wide buffer: (2 * 4 + 1) * 4 = 36.
        int p = (2 * 4 + 1) * 4;
        Assert.Equal(new byte[] { 0x40, 0x40, 0xE0, OnionSkinRenderer.Alpha }, bgra[p..(p + 4)]);
        // The alpha bytes summing to one Alpha means the painted dot is the only pixel with any
        // alpha, so unpainted dots stay fully clear.
        Assert.Equal(OnionSkinRenderer.Alpha, bgra.Where((_, i) => i % 4 == 3).Sum(a => a));
    }

    [Fact]
    public void About_ReadsVersionPreReleaseAndBuildDate()
    {
        // FromAssembly reads the test project's own assembly, so the expected strings below must
        // match what that project stamps into it.
        AppVersionInfo info = AppVersionInfo.FromAssembly(typeof(AppServicesJobTests).Assembly);

        Assert.Equal(("1.2.0", true, "beta.1", "2026-12-25"), (info.Version, info.IsPreRelease, info.PreReleaseLabel, info.BuildDate));
    }
}
