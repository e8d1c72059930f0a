/*
 * Checks the display path. Layers are composited to palette indices, which a lookup table turns
 * into RGBA, and the dot aspect changes through the undo stack. Builds the CRT preview's native
 * image, filters it with the CRT filter values off and with the recommended preset, and saves CRT
 * presets.
 */
using PSet.Core.Commands;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Services;
using Xunit;

namespace PSet.Tests;

/// <summary>Canvas view, preview window and CRT settings jobs.</summary>
public class ViewJobTests
{
    [Fact]
    public void CompositeToScreen_UpperLayerWins_CacheRedrawsDirtyRect()
    {
        // TestDocument gives a 4x4 project whose palette entry i is grey (i, i, i).
        var (project, lower, _) = TestDocument.New();
        var upper = TestDocument.AddLayer(project);
        // The lower layer has 1 at (0,0) and (1,1); the upper layer has 2 at (1,1).
        lower.Cels.GetOrCreate(0)[0, 0] = 1;
        lower.Cels.GetOrCreate(0)[1, 1] = 1;
        upper.Cels.GetOrCreate(0)[1, 1] = 2;
        var cache = new CompositeCache();
        var lut = new PaletteLut();
        // The table is rebuilt with the canvas default index, and the test below expects alpha 0
        // for that index.
        lut.Rebuild(project.Palette, project.Palette.CanvasDefaultIndex);

        var shown = cache.RecompositeAll(project.RootFolder, new SizeI(4, 4), RenderMode.Edit, 0, project.Palette.CanvasDefaultIndex);
        Assert.Equal(1, shown[0, 0]);
        Assert.Equal(2, shown[1, 1]);
        // Palette entry 2 is grey (2, 2, 2) and fully opaque.
        Assert.Equal(((byte)2, (byte)2, (byte)2, (byte)255), lut[shown[1, 1]]);
        Assert.Equal(0, lut[shown[3, 3]].A);

        // After one dot changes, only that 1x1 rectangle is recomposited, and Current shows the
        // new value.
        upper.Cels.GetOrCreate(0)[3, 3] = 5;
        cache.RecompositeRegion(project.RootFolder, new RectI(3, 3, 1, 1), RenderMode.Edit, 0, project.Palette.CanvasDefaultIndex);
        Assert.Equal(5, cache.Current[3, 3]);
    }

    [Fact]
    public void ChangeDotAspect_KeepsPixels_ThenUndo()
    {
        var (project, layer, undo) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[0, 0] = 1;

        // The command gets both the old and the new aspect, and Undo returns to Square.
        undo.Execute(new DotAspectChangeCommand("1ドットのサイズの変更", project.DotAspect, DotAspect.Tall));
        // A Tall dot is two pixels high, and the cel's indices stay as they were.
        Assert.Equal(2, AspectMetrics.For(project.DotAspect).PixelPerDotY);
        Assert.Equal(1, layer.Cels.GetOrCreate(0)[0, 0]);

        undo.Undo();
        Assert.Equal(DotAspect.Square, project.DotAspect);
    }

    [Fact]
    public void PreviewWithCrtFilter_OffKeepsDots_RecommendedShades()
    {
        var (project, layer, _) = TestDocument.New(2, 2);
        project.DotAspect = DotAspect.Tall;
        var cel = layer.Cels.GetOrCreate(0);
        // Index 200 is grey (200, 200, 200); (0,0) stays the canvas default.
        cel[1, 0] = cel[0, 1] = cel[1, 1] = 200;
        var dots = ColorCompositor.Composite(project.RootFolder, project.Palette, new SizeI(2, 2), 0, project.Palette.CanvasDefaultIndex);
        var metrics = AspectMetrics.For(project.DotAspect);
        // With the Tall aspect, the 2x2 dot image becomes 2*PixelPerDotX by 2*PixelPerDotY native
        // pixels, four bytes each.
        int width = 2 * metrics.PixelPerDotX, height = 2 * metrics.PixelPerDotY;
        var native = new byte[width * height * 4];

        CrtSourceBuilder.BuildNative(dots.Data, 2, 2, metrics.PixelPerDotX, metrics.PixelPerDotY, new CrtBackground(false, new Rgb24(0, 0, 90)), native);
        // The empty dot shows the blue backdrop over both of its native rows.
        Assert.Equal(new byte[] { 90, 0, 0, 255 }, native[..4]);
        // A background of blue 90 puts 90 in the first byte, so bytes run B, G, R, A.
        Assert.Equal(new byte[] { 90, 0, 0, 255 }, native[(width * 4)..(width * 4 + 4)]);

        var settings = new CrtFilterSettings { Values = CrtFilterValues.Off };
        var output = new byte[native.Length];
        // With the filter off, every byte stays within 1 of its input.
        CrtFilter.Render(native, width, height, output, width, height, settings.ToParameters(height));
        Assert.All(Enumerable.Range(0, output.Length), i => Assert.InRange(output[i] - native[i], -1, 1));

        settings.Values = settings.GetPreset(CrtPreset.Recommended);
        CrtFilter.Render(native, width, height, output, width, height, settings.ToParameters(height));
        // Pixel x=1 of each row is the 200 grey dot. The recommended preset brings its green byte
        // below 190 on at least one row.
        Assert.Contains(Enumerable.Range(0, height), y => output[(y * width + 1) * 4 + 1] < 190);
    }

    [Fact]
    public void CrtPresets_SaveUserSlot_FixedPresetsRefuse()
    {
        var settings = new CrtFilterSettings();
        // Clamp turns 2.0 into 1.0, as the later check shows, and leaves the other three values.
        settings.Values = new CrtFilterValues(2.0, 0.5, 3.0, 0.2).Clamp();

        // Medium is a user slot and accepts a save.
        settings.SavePreset(CrtPreset.Medium, settings.Values);
        // Switching away and back shows that the saved Medium values persisted.
        settings.Values = settings.GetPreset(CrtPreset.Off);
        settings.Values = settings.GetPreset(CrtPreset.Medium);
        Assert.Equal(new CrtFilterValues(1.0, 0.5, 3.0, 0.2), settings.Values);
        // Recommended is a fixed preset, so saving to it throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => settings.SavePreset(CrtPreset.Recommended, settings.Values));
    }
}
