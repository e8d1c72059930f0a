using PSet.Core.Export;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Formats.Files;
using PSet.Stubs.ImageCodec;

namespace PSet.Tests;

public class ExportJobTests
{
    /// <summary>All frames of a 4x4, 2-frame project as ExportDialog writes them, read back through the codec.</summary>
    [Fact]
    public async Task ExportPng_AllFrames_OneFilePerFrame_ReferenceLayerLeftOut()
    {
        var (project, layer, _) = TestDocument.New();
        project.Animation.Frames.Add(new AnimationFrame());
        project.Palette.Entries[5].Color = new Rgb24(200, 100, 50);
        project.Palette.Entries[project.Palette.CanvasDefaultIndex].IsTransparent = true;
        layer.Cels.GetOrCreate(0)[1, 0] = 5;
        layer.Cels.GetOrCreate(1)[2, 3] = 5;
        project.RootFolder.Children.Add(new ReferenceLayer
        {
            Name = "ref",
            Source = new DecodedImage { Bgra = Enumerable.Repeat((byte)255, 4 * 4 * 4).ToArray(), Width = 4, Height = 4 },
        });
        var profiles = await FileProfileRepository.LoadAsync([]);
        var registry = new ExporterRegistry([new PngExporter(new StbImageEncoder())]);
        IExporter exporter = registry.FindById("png")!;
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string destination = Path.Combine(dir, "out.png");
            var resolution = ExportFrameSelection.AllFrames().Resolve(project.ViewState.CurrentFrameIndex, project.Animation.FrameCount);
            var range = ExportContextFactory.FullCanvasRange(project);
            var options = new PngExportOptions { Scale = 1, TransparencyMode = PngTransparencyMode.Alpha };
            foreach (int frame in resolution.FrameIndices)
            {
                var context = ExportContextFactory.Create(project, profiles, range, frame) with { Range = range };
                exporter.Export(context, options, FrameSequenceNaming.Apply(destination, frame));
            }

            DecodedImage[] images = resolution.FrameIndices
                .Select(f => { using var s = File.OpenRead(FrameSequenceNaming.Apply(destination, f)); return new StbImageDecoder().Decode(s); })
                .ToArray();
            Assert.All(images, i => Assert.Equal((4, 4), (i.Width, i.Height)));
            Assert.Equal(new byte[] { 50, 100, 200, 255 }, images[0].Bgra[4..8]);
            Assert.Equal(new byte[] { 50, 100, 200, 255 }, images[1].Bgra[56..60]);
            // Unpainted dots (a transparent entry) stay transparent in both frames: one painted dot each.
            Assert.All(images, i => Assert.Single(i.Bgra.Where((_, n) => n % 4 == 3 && i.Bgra[n] != 0)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
