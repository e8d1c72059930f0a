using PSet.Core.Commands;
using PSet.Core.Composite;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Stubs.ImageCodec;
using Xunit;

namespace PSet.Tests;

/// <summary>
/// Dot import of an image file or a reference layer, joined as MainWindow.RunDotImport and the layer panel join it;
/// work colour edit and pattern load as PaletteViewModel and PatternPanelViewModel run them.
/// </summary>
public class DotImportJobTests
{
    /// <summary>Writes the pixels as a PNG file and decodes it, as the app opens an image file.</summary>
    private static DecodedImage Decode(byte[] bgra, int width, int height)
    {
        using var png = new MemoryStream();
        new StbImageEncoder().EncodePng(png, bgra, width, height);
        png.Position = 0;
        return new StbImageDecoder().Decode(png);
    }

    private static byte[] Grey(byte v, byte alpha = 255) => [v, v, v, alpha];

    /// <summary>Blue, green, red of the composed pixel, with the work palette as the timeline thumbnails compose it.</summary>
    private static (byte B, byte G, byte R) Shown(Project project, int x, int y)
    {
        var data = ColorCompositor.Composite(project.RootFolder, project.Palette, new SizeI(project.Canvas.Width, project.Canvas.Height),
            0, project.Palette.CanvasDefaultIndex, project.WorkPalette).Data;
        int o = (y * project.Canvas.Width + x) * 4;
        return (data[o], data[o + 1], data[o + 2]);
    }

    [Fact]
    public void ImportImageAsDotLayer_MapsToNearestEntries_CentredAndCropped()
    {
        var (project, layer, undo) = TestDocument.New();
        // 6x2 on the 4x4 canvas: grey v maps to entry v, (R10,G12,B14) to its nearest grey 12, alpha 0 to the canvas default.
        byte[][] pixels =
        {
            Grey(1), Grey(2), Grey(3), Grey(4), Grey(5), Grey(6),
            Grey(20), Grey(0, 0), [14, 12, 10, 255], Grey(7, 128), Grey(9), Grey(30),
        };
        var decoded = Decode(pixels.SelectMany(p => p).ToArray(), 6, 2);

        // Square dots: the dialog gets the full-size source only, and importing keeps its automatic mappings.
        var analysis = DotImporter.Analyze(decoded.Bgra, decoded.Width, decoded.Height, project.Palette);
        Assert.Equal((11, 1, 1), (analysis.UniqueColorCount, analysis.TransparentPixelCount, analysis.SemiTransparentPixelCount));
        Assert.Equal(1, analysis.ApproximatedCount);
        var indices = DotImporter.ToIndices(decoded.Bgra, decoded.Width, decoded.Height, analysis.Mappings,
            analysis.TransparentTargetIndex, project.Palette.CanvasDefaultIndex);
        // Centred: (4 - 6) / 2 = -1 across, (4 - 2) / 2 = 1 down; the layer goes above the active one.
        var imported = ImportedDotLayerBuilder.Build(project, project.ViewState.CurrentFrameIndex, indices, 6, 2, -1, 1, "photo");
        var root = project.RootFolder;
        undo.Execute(new LayerAddCommand("レイヤー追加", root.Id, root.Children.IndexOf(layer) + 1, imported, project.ViewState.CurrentFrameIndex));

        Assert.Equal(new LayerNode[] { layer, imported }, root.Children);
        Assert.Equal(new byte[]
        {
            255, 255, 255, 255,
            2, 3, 4, 5,
            255, 12, 7, 9,
            255, 255, 255, 255,
        }, imported.Cels.GetOrCreate(0).Data);

        undo.Undo();
        Assert.Equal(new LayerNode[] { layer }, root.Children);
        undo.Redo();
        Assert.Same(imported, root.Children[1]);
    }

    [Fact]
    public void ImportImageWithMoreColoursThanThePalette_NothingIsMapped()
    {
        var (project, _, _) = TestDocument.New();
        // 257 colours in one row, one more than the palette's 256 entries.
        var decoded = Decode(Enumerable.Range(0, 257).SelectMany(i => new byte[] { (byte)i, (byte)(i / 256), 0, 255 }).ToArray(), 257, 1);

        var over = DotImporter.Analyze(decoded.Bgra, 257, 1, project.Palette);
        Assert.True(over.ExceedsPaletteCapacity);
        Assert.Equal(257, over.UniqueColorCount);
        Assert.Empty(over.Mappings);
        Assert.False(ImagePaletteGenerator.CanGenerate(over));

        // The first 256 of them fit for mapping; a generated palette keeps one index for the canvas default, so 255 at most.
        var full = DotImporter.Analyze(decoded.Bgra, 256, 1, project.Palette);
        Assert.False(full.ExceedsPaletteCapacity);
        Assert.Equal(256, full.Mappings.Count);
        Assert.False(ImagePaletteGenerator.CanGenerate(full));
        Assert.True(ImagePaletteGenerator.CanGenerate(DotImporter.Analyze(decoded.Bgra, 255, 1, project.Palette)));
    }

    [Fact]
    public void ImportImageWithGeneratedPalette_ReplacesPaletteAndAddsLayer_OneUndoStep()
    {
        var (project, layer, undo) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[3, 3] = 1;
        byte[] red = { 0, 0, 255, 255 }, blue = { 255, 0, 0, 255 }, clear = { 0, 0, 0, 0 };
        var decoded = Decode([.. red, .. blue, .. red, .. clear], 2, 2);
        var analysis = DotImporter.Analyze(decoded.Bgra, 2, 2, project.Palette);
        Assert.True(ImagePaletteGenerator.CanGenerate(analysis));

        // As RunDotImport: most used colour first; the canvas default is the transparent target and the fallback.
        var generated = ImagePaletteGenerator.Generate(analysis);
        var indices = DotImporter.ToIndices(decoded.Bgra, 2, 2, generated.Mappings,
            fallbackIndex: generated.CanvasDefaultIndex, transparentTargetIndex: generated.CanvasDefaultIndex);
        var after = new PaletteSnapshot(generated.Entries, generated.CanvasDefaultIndex);
        // As LayerPanelViewModel.AddImportedDotLayerWithPalette: palette change and layer add in one composite.
        var before = PaletteSnapshot.From(project.Palette);
        var imported = ImportedDotLayerBuilder.Build(project, 0, indices, 2, 2, 0, 0, "sprite", after.CanvasDefaultIndex);
        var root = project.RootFolder;
        var label = "Import image as dot layer (generate palette)";
        undo.Execute(new CompositeCommand(label,
            [new PaletteChangeCommand(label, before, after), new LayerAddCommand("レイヤー追加", root.Id, 1, imported, 0)]));

        Assert.Equal((new Rgb24(255, 0, 0), new Rgb24(0, 0, 255)), (project.Palette.Entries[0].Color, project.Palette.Entries[1].Color));
        Assert.False(project.Palette.Entries[2].ShowInPalette);
        Assert.True(project.Palette.Entries[255].IsTransparent);
        var cel = imported.Cels.GetOrCreate(0);
        Assert.Equal(new byte[] { 0, 1, 0, 255 }, new[] { cel[0, 0], cel[1, 0], cel[0, 1], cel[1, 1] });
        // The existing layer's index 1 now shows the image's second colour.
        Assert.Equal((255, 0, 0), Shown(project, 3, 3));

        undo.Undo();
        Assert.Equal(new LayerNode[] { layer }, root.Children);
        Assert.Equal((1, 1, 1), Shown(project, 3, 3));
        Assert.False(project.Palette.Entries[255].IsTransparent);
    }

    [Fact]
    public void ConvertReferenceLayerToDot_UsesItsRecordedIndices_ReducedToTallDots()
    {
        var (project, layer, undo) = TestDocument.New();
        project.DotAspect = DotAspect.Tall;
        // An indexed 2x4 image of tall dots (1x2 pixels each), its indices and palette recorded as the app's decoder keeps them.
        byte[] recorded = { 3, 4, 3, 4, 6, 3, 6, 3 };
        var pixels = Decode(recorded.SelectMany(i => Grey(i)).ToArray(), 2, 4);
        var source = new DecodedImage
        {
            Bgra = pixels.Bgra, Width = 2, Height = 4, IndexedPixels = recorded,
            SourcePalette = Enumerable.Range(0, 8).Select(i => new Rgb24((byte)i, (byte)i, (byte)i)).ToArray(),
        };
        var reference = new ReferenceLayer { Name = "sprite", Source = source, SourceName = "sprite.gif" };
        var root = project.RootFolder;
        root.Children.Add(reference);

        // As RunDotImport with the reference layer's image: the reduced source, indices reduced alongside the pixels.
        var metrics = AspectMetrics.For(project.DotAspect);
        var reduced = DotAspectReducer.Reduce(source.Bgra, 2, 4, 4, metrics.PixelPerDotX, metrics.PixelPerDotY);
        var reducedIndices = DotAspectReducer.Reduce(recorded, 2, 4, 1, metrics.PixelPerDotX, metrics.PixelPerDotY).Pixels;
        Assert.True(DotImporter.Analyze(reduced.Pixels, reduced.Width, reduced.Height, project.Palette).HasCandidate);
        // Lossless, so the dialog opens on the reduced image with "use source indices" ticked.
        Assert.True(DotImporter.AnalyzeIndexed(reducedIndices, source.SourcePalette, project.Palette).IsLossless);
        var imported = ImportedDotLayerBuilder.Build(project, 0, reducedIndices, reduced.Width, reduced.Height, 0, 0, reference.Name);
        undo.Execute(new LayerAddCommand("レイヤー追加", root.Id, root.Children.IndexOf(reference) + 1, imported, 0));

        Assert.Equal(new LayerNode[] { layer, reference, imported }, root.Children);
        var cel = imported.Cels.GetOrCreate(0);
        Assert.Equal(new byte[] { 3, 4, 6, 3, 255 }, new[] { cel[0, 0], cel[1, 0], cel[0, 1], cel[1, 1], cel[0, 2] });
        undo.Undo();
        Assert.Equal(new LayerNode[] { layer, reference }, root.Children);
    }

    [Fact]
    public void EditWorkColour_RecoloursWorkDots_ThenUndoRedo()
    {
        var (project, layer, undo) = TestDocument.New();
        // A dot drawn in work colour 3 (work palette entry 2).
        layer.Cels.GetOrCreate(0).SetWork(1, 1, 3);

        // As PaletteViewModel.EditWorkColor.
        var old = WorkPaletteChangeCommand.Snapshot(project.WorkPalette);
        var next = (Rgb24[])old.Clone();
        next[2] = new Rgb24(10, 20, 30);
        undo.Execute(new WorkPaletteChangeCommand("ワーク色の変更", old, next));
        Assert.Equal((30, 20, 10), Shown(project, 1, 1));

        undo.Undo();
        Assert.Equal((old[2].B, old[2].G, old[2].R), Shown(project, 1, 1));
        undo.Redo();
        Assert.Equal(new Rgb24(10, 20, 30), project.WorkPalette.Entries[2].Color);
    }

    [Fact]
    public void LoadPatternLibrary_AppendsToTheLibrary_ThenUndoRedo()
    {
        var (project, _, undo) = TestDocument.New();
        var library = project.Patterns.Patterns;
        var own = new Pattern(2, 1, [1, 2]) { Name = "Pattern 1" };
        library.Add(own);
        // The patterns FilePatternRepository.LoadAsync read (FileJobTests covers the file side).
        var loaded = new[] { new Pattern(1, 2, [3, 4]) { Name = "brick" }, new Pattern(1, 1, [5]) { Name = "rail" } };

        // As PatternPanelViewModel.ImportPatterns: the loaded patterns go after the library's own.
        var old = library.ToArray();
        undo.Execute(new PatternLibraryCommand("パターンを読込", old, old.Concat(loaded).ToArray()));
        Assert.Equal(new[] { own, loaded[0], loaded[1] }, library);

        undo.Undo();
        Assert.Equal(new[] { own }, library);
        undo.Redo();
        Assert.Equal(new[] { own, loaded[0], loaded[1] }, library);
    }
}
