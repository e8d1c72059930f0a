/*
 * Exports every frame of a two-frame project to PNG files the way the export dialog does. It
 * builds one context for the whole canvas, picks the first available exporter and sets its scale
 * to 2, then writes one numbered file per frame. Each file is decoded again and checked pixel by
 * pixel. The visible reference layer has to stay out of the output. Each test gets its own
 * temporary folder, which Dispose removes.
 */
using PSet.Core.Export;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Formats.Files;
using PSet.Stubs.ImageCodec;
using Xunit;

namespace PSet.Tests;

/// <summary>Export jobs, run as the export dialog runs them.</summary>
public sealed class ExportJobTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so every test writes into its own folder and the
    /// file listing below sees only this test's output.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("pset-export-");

    public void Dispose() => _dir.Delete(recursive: true);

    [Fact]
    public async Task ExportAllFrames_AsPng_OneScaledFilePerFrame_ReferenceLayerLeftOut()
    {
        var (project, layer, _) = TestDocument.New();
        // Undrawn dots hold the canvas default index 255; making that entry transparent makes them
        // come out with alpha 0 in the PNG.
        project.Palette.Entries[255].IsTransparent = true;
        project.Animation.Frames.Add(new AnimationFrame());
        layer.Cels.GetOrCreate(0)[0, 0] = 10;
        layer.Cels.GetOrCreate(1)[3, 1] = 20;
        // With frame 1 current, the loop below takes both paths: it reuses the base context for
        // frame 1 and builds a fresh one for frame 0.
        project.ViewState.CurrentFrameIndex = 1;
        // A visible reference layer is a tracing aid and stays out of the files.
        project.RootFolder.Children.Add(new ReferenceLayer
        {
            Name = "ref",
            Source = new DecodedImage { Bgra = Enumerable.Repeat((byte)255, 4 * 4 * 4).ToArray(), Width = 4, Height = 4 },
        });

        // The dialog: base context over the whole canvas, the first available exporter and its defaults, scale 2 chosen.
        var profiles = await FileProfileRepository.LoadAsync([]);
        var registry = new ExporterRegistry([new PngExporter(new StbImageEncoder())]);
        var range = ExportContextFactory.FullCanvasRange(project);
        var baseContext = ExportContextFactory.Create(project, profiles, range);
        // Only the PNG exporter is registered, so this picks it as long as it reports itself
        // available.
        var exporter = registry.Exporters.First(e => e.CheckAvailability(baseContext).IsAvailable);
        var options = (PngExportOptions)exporter.CreateDefaultOptions(baseContext);
        options.Scale = 2;
        // AllFrames resolves to every frame index, 0 and 1 here, whichever frame is current.
        var resolution = ExportFrameSelection.AllFrames().Resolve(project.ViewState.CurrentFrameIndex, project.Animation.FrameCount);
        string destination = Path.Combine(_dir.FullName, "walk.png");
        foreach (var frameIndex in resolution.FrameIndices)
        {
            // Both branches set the range to the full canvas, so only the frame shown differs
            // between the contexts.
            var context = frameIndex == project.ViewState.CurrentFrameIndex
                ? baseContext with { Range = range }
                : ExportContextFactory.Create(project, profiles, range, frameIndex) with { Range = range };
            // Apply adds a three-digit frame number to the name: walk.png becomes walk_000.png and
            // walk_001.png.
            exporter.Export(context, options, FrameSequenceNaming.Apply(destination, frameIndex));
        }

        // Order sorts the names, since GetFiles gives no fixed order.
        Assert.Equal(new[] { "walk_000.png", "walk_001.png" }, _dir.GetFiles().Select(f => f.Name).Order());
        AssertPng("walk_000.png", (0, 0), 10);
        AssertPng("walk_001.png", (3, 1), 20);
    }

    /// <summary>An 8x8 image: the one drawn dot as a 2x2 grey block, everything else transparent white.</summary>
    private void AssertPng(string name, (int X, int Y) dot, byte index)
    {
        using var stream = File.OpenRead(Path.Combine(_dir.FullName, name));
        var image = new StbImageDecoder().Decode(stream);
        Assert.Equal((8, 8), (image.Width, image.Height));
        var expected = new byte[8 * 8 * 4];
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                // At scale 2, pixel (x, y) belongs to dot (x / 2, y / 2); for example pixel (7, 3)
                // is dot (3, 1), so frame 1 shows its dot over pixels 6 to 7 and 2 to 3.
                byte[] pixel = (x / 2, y / 2) == dot ? [index, index, index, 255] : [255, 255, 255, 0];
                pixel.CopyTo(expected, (y * 8 + x) * 4);
            }
        }
        Assert.Equal(expected, image.Bgra);
    }
}
