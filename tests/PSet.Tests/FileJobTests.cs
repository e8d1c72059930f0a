/*
 * Round-trips each of the app's file formats through the real repositories and the Stb codecs,
 * with every test in its own temporary folder. The project test builds a document with many
 * non-default fields. It saves the document, records it in the settings' recent files, reopens it
 * from there and compares the result field by field; Describe flattens the layer tree into
 * comparable lines. A second save checks the .bak copy and the stored reference image bytes. Other
 * tests damage a project or palette file to check the failure paths, and cover the settings,
 * layout, palette, pattern and preset files.
 */
using System.IO.Compression;
using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Core.Services;
using PSet.Core.Tools;
using PSet.Formats.Conversion;
using PSet.Formats.Dto;
using PSet.Formats.Files;
using PSet.Stubs.ImageCodec;
using Xunit;

namespace PSet.Tests;

/// <summary>File jobs: the .pset project file and the app's settings, layout, palette, pattern and preset files.</summary>
public sealed class FileJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so no two tests share files; Dispose deletes the
    /// folder and everything in it.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("pset-files-");

    public void Dispose() => _dir.Delete(recursive: true);

    /// <summary>
    /// Joins the parts under the temporary folder, so PathOf("pSet", "settings.json") is the
    /// folder, then pSet, then settings.json; nothing here creates the intermediate folders.
    /// </summary>
    private string PathOf(params string[] parts) => Path.Combine([_dir.FullName, .. parts]);

    [Fact]
    public async Task SaveProject_ReopenFromRecentFiles_KeepsEverything_ResaveKeepsBackup()
    {
        var (project, body, undo) = TestDocument.New();
        // Each value is set away from its default, so a field the file fails to keep shows up as a
        // mismatch after the reload.
        project.DotAspect = DotAspect.Tall;
        project.OutputProfileId = "pc8801";
        project.Palette.Name = "Greys";
        project.Palette.Entries[3].IsTransparent = true;
        project.Palette.Entries[4].Note = "skin";
        project.Palette.Entries[5].ShowInPalette = false;
        project.WorkPalette.Entries[2].Color = new Rgb24(9, 8, 7);
        project.Animation.Fps = 8;
        project.Animation.Loop = false;
        // A second frame with its own duration; the first keeps a null duration, which the reload
        // has to preserve as null.
        project.Animation.Frames.Add(new AnimationFrame { DurationMs = 250 });

        // Two dot layers in a folder above a hidden reference image.
        var root = project.RootFolder;
        // The body layer moves into a folder. The root then holds the reference first and the
        // folder second, which the casts to Children[0] and Children[1] further down depend on.
        root.Children.Remove(body);
        body.Name = "Body";
        // Opacity, clipping and locking all differ from a plain layer, and Describe prints each of
        // them.
        var eyes = new DotLayer(4, 4) { Name = "Eyes", Opacity = 0.5, IsClipped = true, IsLocked = true };
        var folder = new LayerFolder { Name = "Sprites" };
        folder.Children.Add(body);
        folder.Children.Add(eyes);
        var reference = new ReferenceLayer
        {
            Name = "photo",
            SourceName = "photo.png",
            Source = new DecodedImage { Bgra = [10, 20, 30, 255, 40, 50, 60, 128], Width = 2, Height = 1 },
            Transform = new Transform2D { OffsetX = 1.5, ScaleY = 0.5 },
            IsVisible = false,
        };
        root.Children.Add(reference);
        root.Children.Add(folder);
        // A dot on each frame's cel, so both frames' cels must be written and read back.
        body.Cels.GetOrCreate(0)[1, 2] = 7;
        body.Cels.GetOrCreate(1)[3, 3] = 9;
        // Work data shows in Describe's hex after the slash, where a cel without it shows "-".
        eyes.Cels.GetOrCreate(1).SetWork(0, 0, 5);
        // Run through the undo stack so the change is made as the app makes it; Describe's output
        // then has to match after reload.
        undo.Execute(new LayerFrameApplyCommand(eyes.Id, 0, true, false));
        project.Patterns.Patterns.Add(new Pattern(2, 1, [1, 2]) { Name = "dots" });
        project.ActiveLayerId = eyes.Id;
        // The view state is saved with the project, so the zoom, scroll, grids, onion skin and
        // preview mode must survive too.
        var view = project.ViewState;
        (view.ZoomLevelIndex, view.ScrollX, view.ScrollY, view.CurrentFrameIndex) = (7, 12.5, -3, 1);
        (view.ShowDotGrid, view.ShowGuideGrid, view.ShowOnionSkinPrevious, view.ShowOnionSkinNext) = (false, false, true, true);
        (view.GuideGridX, view.GuideGridY, view.GridColor, view.PreviewMode) = (16, 10, new Rgb24(1, 2, 3), PreviewMode.ExportEquivalent);

        // Save as the main window does, then record the path in the recent files.
        string path = PathOf("walk.pset");
        var app = new ApplicationInfoDto { Name = "pSet", Version = "1.0" };
        // The same encoder is passed on each save, since the project file writes its images
        // through it.
        await PsetProjectFile.SaveAsync(project, path, app, new StbImageEncoder());
        var settingsRepository = new FileSettingsRepository();
        var settings = new AppSettings();
        // The settings store only the path; the reopen below reads it back from settings.json
        // rather than reusing the variable.
        settings.AddRecentFile(path);
        await settingsRepository.SaveAsync(settings, PathOf("settings.json"));

        // Next start: open the first recent file.
        var recent = (await settingsRepository.LoadAsync(PathOf("settings.json"))).RecentFiles;
        Assert.Equal(new[] { path }, recent);
        // LoadAsync reports failure in its result rather than by throwing, so Succeeded is
        // asserted with FailureMessage as the message to show if it fails.
        var result = await PsetProjectFile.LoadAsync(recent[0], new StbImageDecoder());

        Assert.True(result.Succeeded, result.FailureMessage);
        // A file just written by the same code should load with no warnings.
        Assert.Empty(result.Warnings);
        var loaded = result.Project!;
        Assert.Equal((4, 4, DotAspect.Tall, "pc8801"), (loaded.Canvas.Width, loaded.Canvas.Height, loaded.DotAspect, loaded.OutputProfileId));
        // The palette id comes back, not a new one, and the canvas default stays 255.
        Assert.Equal((project.Palette.Id, "Greys", (byte)255), (loaded.Palette.Id, loaded.Palette.Name, loaded.Palette.CanvasDefaultIndex));
        Assert.Equal(Entries(project.Palette), Entries(loaded.Palette));
        Assert.Equal(project.WorkPalette.Entries.Select(e => e.Color), loaded.WorkPalette.Entries.Select(e => e.Color));
        Assert.Equal((8.0, false), (loaded.Animation.Fps, loaded.Animation.Loop));
        Assert.Equal(new int?[] { null, 250 }, loaded.Animation.Frames.Select(f => f.DurationMs));
        // Describe includes each node's id, so the layer ids must come back unchanged, as
        // ActiveLayerId relies on them.
        Assert.Equal(Describe(root), Describe(loaded.RootFolder));
        Assert.Equal(eyes.Id, loaded.ActiveLayerId);
        var pattern = Assert.Single(loaded.Patterns.Patterns);
        Assert.Equal((project.Patterns.Patterns[0].Id, "dots", 2, 1), (pattern.Id, pattern.Name, pattern.Width, pattern.Height));
        Assert.Equal(new byte[] { 1, 2 }, pattern.Pixels);
        var v = loaded.ViewState;
        Assert.Equal((7, 12.5, -3.0, 1), (v.ZoomLevelIndex, v.ScrollX, v.ScrollY, v.CurrentFrameIndex));
        Assert.Equal((false, false, true, true), (v.ShowDotGrid, v.ShowGuideGrid, v.ShowOnionSkinPrevious, v.ShowOnionSkinNext));
        Assert.Equal((16, 10, new Rgb24(1, 2, 3), PreviewMode.ExportEquivalent), (v.GuideGridX, v.GuideGridY, v.GridColor, v.PreviewMode));

        // Saving again over the file keeps the previous one as .bak; the reference image is rewritten byte for byte.
        var imageBytes = ((ReferenceLayer)loaded.RootFolder.Children[0]).Source.OriginalBytes;
        ((DotLayer)((LayerFolder)loaded.RootFolder.Children[1]).Children[0]).Cels.GetOrCreate(0)[0, 0] = 3;
        // Saves over the existing file; the previous contents are kept at path + ".bak".
        await PsetProjectFile.SaveAsync(loaded, path, app, new StbImageEncoder());
        var again = (await PsetProjectFile.LoadAsync(path, new StbImageDecoder())).Project!;
        Assert.Equal(3, ((DotLayer)((LayerFolder)again.RootFolder.Children[1]).Children[0]).Cels.GetOrCreate(0)[0, 0]);
        // The reference image is written out from its stored bytes, so they match exactly after
        // the resave.
        Assert.Equal(imageBytes, ((ReferenceLayer)again.RootFolder.Children[0]).Source.OriginalBytes);
        var backup = (await PsetProjectFile.LoadAsync(path + ".bak", new StbImageDecoder())).Project!;
        // The backup still matches the first document's tree, without the dot changed before the
        // second save.
        Assert.Equal(Describe(root), Describe(backup.RootFolder));
    }

    [Fact]
    public async Task OpenDamagedProjectFile_IsRefused()
    {
        var (project, layer, _) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[0, 0] = 1;
        string path = PathOf("a.pset");
        await PsetProjectFile.SaveAsync(project, path, new ApplicationInfoDto(), new StbImageEncoder());

        // Cut short, as by an interrupted copy: the zip directory at the end is gone.
        byte[] bytes = await File.ReadAllBytesAsync(path);
        string truncated = PathOf("truncated.pset");
        // Keeps the first half of the bytes, for example 500 of 1000. A zip keeps its central
        // directory at the end, so the archive can't be read at all and the load reports
        // InvalidContainer.
        await File.WriteAllBytesAsync(truncated, bytes[..(bytes.Length / 2)]);
        var result = await PsetProjectFile.LoadAsync(truncated, new StbImageDecoder());
        Assert.Null(result.Project);
        Assert.Equal(ProjectLoadFailureReason.InvalidContainer, result.FailureReason);

        // A sound container whose layer data is shorter than the canvas.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            // Swaps the layer entry for a 3-byte one. A 4x4 cel takes 16 bytes, so the zip stays
            // readable but its data fails, and the failure is ProjectDataCorrupted rather than
            // InvalidContainer.
            zip.GetEntry("layers/0_0.bin")!.Delete();
            using var entry = zip.CreateEntry("layers/0_0.bin").Open();
            entry.Write(new byte[3]);
        }
        result = await PsetProjectFile.LoadAsync(path, new StbImageDecoder());
        Assert.False(result.Succeeded);
        Assert.Equal(ProjectLoadFailureReason.ProjectDataCorrupted, result.FailureReason);
    }

    [Fact]
    public async Task SaveSettings_ReadBackOnNextStart()
    {
        // Every field set here is away from its default, so anything the settings file drops shows
        // up after the reload.
        var settings = new AppSettings
        {
            UndoLimit = 50,
            Language = AppLanguage.English,
            DefaultBrushSize = 3,
            DefaultEraserSize = 4,
            FillNeighborMode = FillNeighborhood.Eight,
            ShowDotGridByDefault = false,
            WarnOnLargeReferenceImages = false,
            ToolState = new ToolStateSettings(),
        };
        (settings.PreviewBackground.Kind, settings.PreviewBackground.Color) = (PreviewBackgroundKind.Color, new Rgb24(1, 2, 3));
        (settings.CanvasBackground.Kind, settings.CanvasBackground.Color) = (PreviewBackgroundKind.Transparent, new Rgb24(4, 5, 6));
        var crt = settings.CrtFilter;
        (crt.IsEnabled, crt.SmoothstepEnabled, crt.ScanlineNativeHeightOverride) = (true, false, 240);
        // The live filter values and a saved Weak preset are stored apart; only Weak is
        // overwritten.
        crt.Values = CrtFilterValues.Medium;
        crt.SavePreset(CrtPreset.Weak, CrtFilterValues.Recommended);
        var tools = settings.ToolState;
        tools.Brush.Size = 5;
        (tools.Eraser.RestrictOverwrite, tools.Eraser.OverwriteTargetIndex) = (true, 7);
        tools.PatternStamp.PixelPerfect = false;
        (tools.Fill.Contiguous, tools.Fill.Neighborhood, tools.Fill.SampleAllLayers, tools.Fill.Content) = (false, FillNeighborhood.Eight, true, nameof(FillContent.Pattern));
        tools.Eyedropper.Source = EyedropperSource.Composite;

        var repository = new FileSettingsRepository();
        // Saved into a pSet subfolder that the test never creates beforehand.
        await repository.SaveAsync(settings, PathOf("pSet", "settings.json"));
        var loaded = await repository.LoadAsync(PathOf("pSet", "settings.json"));

        Assert.Equal((50, AppLanguage.English, 3, 4, FillNeighborhood.Eight, false, false),
            (loaded.UndoLimit, loaded.Language, loaded.DefaultBrushSize, loaded.DefaultEraserSize, loaded.FillNeighborMode, loaded.ShowDotGridByDefault, loaded.WarnOnLargeReferenceImages));
        Assert.Equal((PreviewBackgroundKind.Color, new Rgb24(1, 2, 3)), (loaded.PreviewBackground.Kind, loaded.PreviewBackground.Color));
        Assert.Equal((PreviewBackgroundKind.Transparent, new Rgb24(4, 5, 6)), (loaded.CanvasBackground.Kind, loaded.CanvasBackground.Color));
        var c = loaded.CrtFilter;
        Assert.Equal((true, false, 240, CrtFilterValues.Medium), (c.IsEnabled, c.SmoothstepEnabled, c.ScanlineNativeHeightOverride, c.Values));
        Assert.Equal(CrtFilterValues.Recommended, c.GetPreset(CrtPreset.Weak));
        // Strong was never saved, so it reads back as its built-in values.
        Assert.Equal(CrtFilterValues.Strong, c.GetPreset(CrtPreset.Strong));
        var t = loaded.ToolState;
        Assert.Equal((5, true, 7, false), (t.Brush.Size, t.Eraser.RestrictOverwrite, t.Eraser.OverwriteTargetIndex, t.PatternStamp.PixelPerfect));
        Assert.Equal((false, FillNeighborhood.Eight, true, "Pattern"), (t.Fill.Contiguous, t.Fill.Neighborhood, t.Fill.SampleAllLayers, t.Fill.Content));
        Assert.Equal(EyedropperSource.Composite, t.Eyedropper.Source);
    }

    [Fact]
    public async Task SaveLayout_RestoredOnNextStart()
    {
        // Only some positions are set; the unset ones read back as null, and panels left alone
        // keep their defaults.
        var layout = new LayoutSettings { RightPanelWidth = 320 };
        (layout.MainWindow.Left, layout.MainWindow.Top, layout.MainWindow.Width, layout.MainWindow.Height, layout.MainWindow.Maximized) = (10, 20, 1200, 800, false);
        layout.PanelVisibility.Pattern = false;
        (layout.FloatingPanels.Palette.Floating, layout.FloatingPanels.Palette.Left, layout.FloatingPanels.Palette.Width) = (true, 500, 260);
        layout.PanelHeights.Palette = 300;
        var preview = layout.PreviewWindow;
        (preview.Left, preview.Visible, preview.Topmost, preview.ZoomChoice) = (900, true, true, PreviewZoomChoice.FormUnit);
        var timeline = layout.TimelineWindow;
        (timeline.Top, timeline.Visible, timeline.Docked, timeline.DockHeight) = (40, true, true, 180);

        var repository = new FileLayoutRepository();
        await repository.SaveAsync(layout, PathOf("layout.json"));
        var loaded = await repository.LoadAsync(PathOf("layout.json"));

        var m = loaded.MainWindow;
        Assert.Equal((10.0, 20.0, 1200.0, 800.0, false, 320.0), (m.Left, m.Top, m.Width, m.Height, m.Maximized, loaded.RightPanelWidth));
        // Only the Pattern panel was hidden; Layer and Palette read back visible.
        Assert.Equal((true, true, false), (loaded.PanelVisibility.Layer, loaded.PanelVisibility.Palette, loaded.PanelVisibility.Pattern));
        var floating = loaded.FloatingPanels.Palette;
        // Top was never set, so it reads back as null next to the Left that was set.
        Assert.Equal((true, (double?)500, (double?)null, 260.0), (floating.Floating, floating.Left, floating.Top, floating.Width));
        Assert.False(loaded.FloatingPanels.Layer.Floating);
        // Only the palette height changed; the pattern height reads back as its default of 200.
        Assert.Equal((300.0, 200.0), (loaded.PanelHeights.Palette, loaded.PanelHeights.Pattern));
        var p = loaded.PreviewWindow;
        Assert.Equal(((double?)900, (double?)null, true, true, PreviewZoomChoice.FormUnit), (p.Left, p.Top, p.Visible, p.Topmost, p.ZoomChoice));
        var tl = loaded.TimelineWindow;
        // Width was never set and reads back as the default of 720.
        Assert.Equal(((double?)40, true, true, 180.0, 720.0), (tl.Top, tl.Visible, tl.Docked, tl.DockHeight, tl.Width));
    }

    [Fact]
    public async Task SavePalette_ListedWithSharedPalettes_BadColourFileIsReported()
    {
        var palette = TestDocument.New().Project.Palette;
        (palette.Name, palette.NameEn, palette.CanvasDefaultIndex) = ("Mine", "Mine EN", 0);
        (palette.Entries[5].Alpha, palette.Entries[5].ShowInPalette, palette.Entries[5].Note) = (128, false, "glass");
        palette.Entries[0].IsTransparent = true;
        var repository = new FilePaletteRepository();
        string builtIn = PathOf("Palettes"), user = PathOf("palettes");
        // The valid palette goes to the user folder, the second folder passed to GetAllAsync
        // below.
        await repository.SaveAsync(palette, Path.Combine(user, "mine.psetpal"));

        // A shipped palette edited by hand: its first colour is not #RRGGBB.
        string broken = Path.Combine(builtIn, "broken.psetpal");
        await repository.SaveAsync(palette, broken);
        // Edits the saved JSON so the colour text holds a character that is not hex.
        await File.WriteAllTextAsync(broken, (await File.ReadAllTextAsync(broken)).Replace("\"#000000\"", "\"#00G000\""));

        // The scan skips the broken file with one warning naming it and lists only the good
        // palette. Loading the broken file on its own throws FormatException instead.
        var scan = await repository.GetAllAsync([builtIn, user]);
        var saved = Assert.Single(scan.Palettes);
        // The palette came from the user folder, so it is not marked built in.
        Assert.False(saved.IsBuiltIn);
        Assert.Equal((palette.Id, "Mine", "Mine EN", (byte)0), (saved.Palette.Id, saved.Palette.Name, saved.Palette.NameEn, saved.Palette.CanvasDefaultIndex));
        Assert.Equal(Entries(palette), Entries(saved.Palette));
        Assert.Contains("broken.psetpal", Assert.Single(scan.Warnings));
        await Assert.ThrowsAsync<FormatException>(() => repository.LoadAsync(broken));
    }

    [Fact]
    public async Task SavePatternLibrary_LoadIntoProjectWithoutIdClashes()
    {
        var library = new PatternLibrary();
        library.Patterns.Add(new Pattern(2, 2, [1, 2, 3, 4]) { Name = "brick" });
        library.Patterns.Add(new Pattern(1, 3, [5, 6, 7]) { Name = "rail" });
        var repository = new FilePatternRepository();
        string path = PathOf("patterns", "town.psetpat");
        // The library name "Town" is stored in the file apart from the patterns and comes back
        // from both listing and loading.
        await repository.SaveAsync(library, "Town", path);

        var listed = Assert.Single((await repository.GetAllAsync(PathOf("patterns"))).Libraries);
        Assert.Equal((path, "Town", 2), (listed.Path, listed.Name, listed.PatternCount));

        // The open project already holds "brick", so the loaded copy gets a new id.
        var result = await repository.LoadAsync(path, new HashSet<Guid> { library.Patterns[0].Id });
        Assert.Equal("Town", result.LibraryName);
        // Pixels are compared as hex strings, so the tuples compare by value rather than by array
        // reference.
        Assert.Equal(library.Patterns.Select(p => (p.Name, p.Width, p.Height, Convert.ToHexString(p.Pixels))),
            result.Patterns.Select(p => (p.Name, p.Width, p.Height, Convert.ToHexString(p.Pixels))));
        Assert.NotEqual(library.Patterns[0].Id, result.Patterns[0].Id);
        Assert.Equal(library.Patterns[1].Id, result.Patterns[1].Id);
    }

    [Fact]
    public async Task SavePresets_ReadBackWithDefault()
    {
        var palette = TestDocument.New().Project.Palette;
        palette.Entries[1].Color = new Rgb24(200, 0, 0);
        // The default points at the second preset, and the two presets use the two palette source
        // kinds: a relative path and an embedded palette.
        var presets = new PresetCollection { DefaultPresetId = "inline" };
        presets.Presets.Add(new Preset
        {
            Id = "file", Name = "PC-88", CanvasWidth = 640, CanvasHeight = 200, DotAspect = DotAspect.Tall,
            Palette = new FilePaletteSource { Path = "palettes/pc88.psetpal" }, GuideGridX = 16, GuideGridY = 10,
        });
        presets.Presets.Add(new Preset
        {
            Id = "inline", Name = "Icon", CanvasWidth = 32, CanvasHeight = 32, DotAspect = DotAspect.Square,
            Palette = new InlinePaletteSource { Palette = palette },
        });
        var repository = new FilePresetRepository();
        await repository.SaveAsync(presets, PathOf("presets.json"));
        var result = await repository.LoadAsync(PathOf("presets.json"));

        Assert.Empty(result.Warnings);
        Assert.Equal("inline", result.Presets.DefaultPresetId);
        Assert.Equal(presets.Presets.Select(p => (p.Id, p.Name, p.CanvasWidth, p.CanvasHeight, p.DotAspect, p.GuideGridX, p.GuideGridY)),
            result.Presets.Presets.Select(p => (p.Id, p.Name, p.CanvasWidth, p.CanvasHeight, p.DotAspect, p.GuideGridX, p.GuideGridY)));
        // A file source keeps its relative path text unchanged; it is not resolved on load.
        Assert.Equal("palettes/pc88.psetpal", Assert.IsType<FilePaletteSource>(result.Presets.Presets[0].Palette).Path);
        var inline = Assert.IsType<InlinePaletteSource>(result.Presets.Presets[1].Palette).Palette;
        // An inline palette is stored whole, with its id, and its entries come back as saved.
        Assert.Equal(palette.Id, inline.Id);
        Assert.Equal(Entries(palette), Entries(inline));
    }

    /// <summary>
    /// Each palette entry's saved fields as a tuple, so two palettes compare as sequences.
    /// </summary>
    private static IEnumerable<(Rgb24, byte, bool, bool, string)> Entries(Palette palette) =>
        palette.Entries.Select(e => (e.Color, e.Alpha, e.IsTransparent, e.ShowInPalette, e.Note));

    /// <summary>One line per node, depth first: what the layer panel and canvas show of it.</summary>
    private static List<string> Describe(LayerFolder folder)
    {
        // Subfolder lines are indented two spaces per level, so a change in nesting also changes
        // the text.
        var lines = new List<string>();
        foreach (var node in folder.Children)
        {
            // The fields every node shows, including its id and the frames it is turned off on.
            string common = $"{node.GetType().Name} {node.Id} '{node.Name}' visible={node.IsVisible} locked={node.IsLocked} opacity={node.Opacity} off=[{string.Join(",", node.DisabledFrames)}]";
            switch (node)
            {
                case DotLayer dot:
                    // Frame indices are sorted so the text doesn't depend on the order the cel
                    // store returns them.
                    var cels = dot.Cels.FrameIndices.Order().Select(f =>
                    {
                        // The index comes from FrameIndices, so TryGet finds the cel and its
                        // result needs no check.
                        dot.Cels.TryGet(f, out var cel);
                        // For example, frame 1 of a 4x4 cel with no work data gives "1:" plus 32
                        // hex characters plus "/-".
                        return $"{f}:{Convert.ToHexString(cel.Data)}/{(cel.Work is null ? "-" : Convert.ToHexString(cel.Work))}";
                    });
                    lines.Add($"{common} clipped={dot.IsClipped}/{dot.IsClipTransparent} {string.Join(" ", cels)}");
                    break;
                case ReferenceLayer reference:
                    var t = reference.Transform;
                    // Only the decoded pixels are compared here, not the stored file bytes, along
                    // with the missing flag and the offset and scale.
                    lines.Add($"{common} '{reference.SourceName}' {reference.Source.Width}x{reference.Source.Height} {Convert.ToHexString(reference.Source.Bgra)} missing={reference.IsSourceMissing} at ({t.OffsetX},{t.OffsetY}) x({t.ScaleX},{t.ScaleY})");
                    break;
                case LayerFolder sub:
                    lines.Add(common);
                    // Recurses into the subfolder and prefixes each of its lines with two spaces.
                    lines.AddRange(Describe(sub).Select(line => "  " + line));
                    break;
            }
        }
        return lines;
    }
}
