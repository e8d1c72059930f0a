/*
 * Covers project and file jobs. A PNG is encoded and decoded and then added as a reference layer
 * through the undo stack. Enlarged dots in an image are reduced back to the dot grid. Export frame
 * ranges are resolved into file names, and the recent-files list is kept in order. The image tests
 * use the stub encoder and decoder together, so a pixel written in is checked byte for byte when
 * it comes back out.
 */
using PSet.Core.Commands;
using PSet.Core.Composite;
using PSet.Core.Export;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Stubs.ImageCodec;
using Xunit;

namespace PSet.Tests;

/// <summary>Project and file jobs: image import, export frame naming, recent files.</summary>
public class ProjectJobTests
{
    [Fact]
    public void ImportImageAsReferenceLayer_ScaledToDotAspect_LeftOutOfExport()
    {
        var (project, layer, undo) = TestDocument.New();
        project.DotAspect = DotAspect.Tall;
        layer.Cels.GetOrCreate(0)[0, 0] = 1;
        using var png = new MemoryStream();
        // A 2x1 image with two four-byte pixels; the second pixel is checked after decoding.
        new StbImageEncoder().EncodePng(png, new byte[] { 10, 20, 30, 255, 40, 50, 60, 255 }, 2, 1);
        png.Position = 0;

        // As the layer panel adds a decoded image above the active layer.
        var decoded = new StbImageDecoder().Decode(png);
        var aspect = AspectMetrics.For(project.DotAspect);
        var reference = new ReferenceLayer
        {
            Name = "photo.png",
            Source = decoded,
            SourceName = "photo.png",
            Transform = new Transform2D { ScaleX = 1.0 / aspect.DisplayScaleX, ScaleY = 1.0 / aspect.DisplayScaleY },
        };
        var root = project.RootFolder;
        undo.Execute(new LayerAddCommand("レイヤー追加", root.Id, root.Children.IndexOf(layer) + 1, reference, 0));

        Assert.Same(reference, root.Children[1]);
        Assert.Equal((2, 1), (reference.Source.Width, reference.Source.Height));
        Assert.Equal(new byte[] { 40, 50, 60, 255 }, reference.Source.Bgra[4..8]);
        Assert.Equal(0.5, reference.Transform.ScaleY);
        // In export mode pixel (0,0) still shows the dot layer's 1, even though the reference
        // layer sits above it.
        var exported = IndexCompositor.Composite(root, new SizeI(4, 4), RenderMode.Export, 0, project.Palette.CanvasDefaultIndex);
        Assert.Equal(1, exported[0, 0]);

        undo.Undo();
        Assert.Single(root.Children);
    }

    [Fact]
    public void DotImport_ReducesEnlargedDotsToTheGrid()
    {
        // A 2x5 image of tall dots (1x2 pixels per dot): one dot has a stray pixel, the fifth row is left over.
        byte[] red = { 0, 0, 255, 255 }, blue = { 255, 0, 0, 255 }, green = { 0, 255, 0, 255 };
        byte[][] rows =
        {
            [.. red, .. blue], [.. red, .. green],
            [.. blue, .. red], [.. blue, .. red],
            [.. red, .. red],
        };
        var metrics = AspectMetrics.For(DotAspect.Tall);

        // Each row holds two four-byte pixels; with tall dots of 1x2 pixels, five rows give two
        // dot rows and one row left over.
        var reduced = DotAspectReducer.Reduce(rows.SelectMany(r => r).ToArray(), 2, 5, 4, metrics.PixelPerDotX, metrics.PixelPerDotY);
        Assert.Equal((2, 2), (reduced.Width, reduced.Height));
        // Each dot takes its top pixel, so the result is rows 0 and 2. The dot with blue above
        // green is counted as the one mismatch, while rows 2 and 3 agree.
        Assert.Equal(rows[0].Concat(rows[2]).ToArray(), reduced.Pixels);
        Assert.Equal(1, reduced.MismatchedDotCount);
        Assert.Equal(1, reduced.DroppedRowCount);
    }

    [Fact]
    public void ExportFrameRange_NamesOneFilePerFrame()
    {
        var (project, _, _) = TestDocument.New();
        project.Animation.Frames.Add(new AnimationFrame());
        project.Animation.Frames.Add(new AnimationFrame());

        // Range(2, 3) is accepted on three frames while Range(2, 4) is out of range, so the bounds
        // count from 1 and the end is inclusive; the two frames get numbered names.
        var range = ExportFrameSelection.Range(2, 3).Resolve(project.ViewState.CurrentFrameIndex, project.Animation.FrameCount);
        Assert.True(range.UsesSequentialNaming);
        Assert.Equal(new[] { "out_001.png", "out_002.png" }, range.FrameIndices.Select(i => FrameSequenceNaming.Apply("out.png", i)));
        // Exporting only the current frame resolves to index 0 and keeps the plain file name
        // without a sequence number.
        var current = ExportFrameSelection.CurrentFrame().Resolve(project.ViewState.CurrentFrameIndex, project.Animation.FrameCount);
        Assert.False(current.UsesSequentialNaming);
        Assert.Equal(new[] { 0 }, current.FrameIndices);
        Assert.Equal(ExportFrameError.StartAfterEnd, ExportFrameSelection.Range(3, 2).Resolve(0, 3).Error);
        Assert.Equal(ExportFrameError.OutOfRange, ExportFrameSelection.Range(2, 4).Resolve(0, 3).Error);
    }

    [Fact]
    public void RecentFiles_NewestFirst_NoDuplicates_Capped()
    {
        var settings = new AppSettings();
        for (int i = 0; i < 12; i++)
        {
            settings.AddRecentFile($"/p/{i}.pset");
        }
        // After the loop the list is 11 down to 2, since the cap of ten drops 0 and 1; re-adding 5
        // moves it to the front instead of adding a duplicate.
        settings.AddRecentFile("/p/5.pset");
        settings.RemoveRecentFile("/p/11.pset");

        // Twelve opened, ten kept; reopening 5 moves it to the front; 11 was removed as missing.
        Assert.Equal(new[] { 5, 10, 9, 8, 7, 6, 4, 3, 2 }.Select(i => $"/p/{i}.pset"), settings.RecentFiles);
    }
}
