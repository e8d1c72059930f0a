/*
 * Covers palette jobs (editing an entry, merging, reordering) and pattern registration. Each
 * palette command runs through an UndoStack, and the result is checked both on the cel indices and
 * on the colour actually composited. Shown composites frame 0 into four-byte pixels and returns
 * the blue, green and red of one pixel. The asserts rely on entries 1, 2 and 3 of the test palette
 * being greys of the same value.
 */
using PSet.Core.Commands;
using PSet.Core.Composite;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;
using Xunit;

namespace PSet.Tests;

/// <summary>Palette and pattern panel jobs, built as PaletteViewModel and the pattern dialog build them.</summary>
public class PaletteJobTests
{
    /// <summary>Blue, green, red of the composed pixel.</summary>
    private static (byte B, byte G, byte R) Shown(Project project, int x, int y)
    {
        var data = ColorCompositor.Composite(project.RootFolder, project.Palette, new SizeI(project.Canvas.Width, project.Canvas.Height),
            0, project.Palette.CanvasDefaultIndex).Data;
        // Pixels are stored row by row at four bytes each, so on a width of 4 pixel (1,0) starts
        // at byte 4 and pixel (0,1) at byte 16.
        int o = (y * project.Canvas.Width + x) * 4;
        return (data[o], data[o + 1], data[o + 2]);
    }

    [Fact]
    public void EditPaletteEntry_RecoloursThePixels_ThenUndo()
    {
        var (project, layer, undo) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[0, 0] = 1;

        var old = PaletteSnapshot.From(project.Palette);
        var entries = old.Entries.ToArray();
        // Rgb24(10, 20, 30) is read back as (30, 20, 10), because Shown returns the bytes in blue,
        // green, red order.
        entries[1] = entries[1] with { Color = new Rgb24(10, 20, 30) };
        // The unchanged old snapshot is kept in the command as the undo state; `with` builds the
        // new one carrying the edited entry array.
        undo.Execute(new PaletteChangeCommand("パレットエントリの変更", old, old with { Entries = entries }));
        Assert.Equal((30, 20, 10), Shown(project, 0, 0));

        undo.Undo();
        Assert.Equal((1, 1, 1), Shown(project, 0, 0));
    }

    [Fact]
    public void MergePaletteEntries_RemapsPixels_ThenUndo()
    {
        var (project, layer, undo) = TestDocument.New();
        var cel = layer.Cels.GetOrCreate(0);
        cel[0, 0] = 1;
        cel[1, 0] = 2;
        cel[2, 0] = 3;

        // Merge 2 into 3: later slots shift down one, so 3 lands on slot 2 and the last visible slot is hidden.
        var command = new PaletteMergeCommand("インデックスのマージ", project, 3, new[] { 2 });
        undo.Execute(command);
        // Pixel 2 is first merged into 3, and 3 then shifts down to slot 2, so both become 2;
        // pixel 1 lies below the removed slot and keeps its index.
        Assert.Equal(new byte[] { 1, 2, 2 }, new[] { cel[0, 0], cel[1, 0], cel[2, 0] });
        Assert.Equal(new Rgb24(3, 3, 3), project.Palette.Entries[2].Color);
        Assert.False(project.Palette.Entries[254].ShowInPalette);
        Assert.Equal(2, command.GetNewIndex(3));

        undo.Undo();
        Assert.Equal(new byte[] { 1, 2, 3 }, new[] { cel[0, 0], cel[1, 0], cel[2, 0] });
        Assert.Equal(new Rgb24(2, 2, 2), project.Palette.Entries[2].Color);
        Assert.True(project.Palette.Entries[254].ShowInPalette);
    }

    [Fact]
    public void ReorderPaletteEntries_KeepsColoursOnScreen()
    {
        var (project, layer, undo) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[0, 0] = 1;
        // The reorder dialog's order [2, 1] swaps slots 1 and 2.
        var map = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        (map[1], map[2]) = ((byte)2, (byte)1);

        undo.Execute(new PaletteReorderCommand("インデックスの並べ替え", map));
        // The pixel moves from index 1 to 2, but its colour travels with the entry, so the screen
        // still shows (1, 1, 1).
        Assert.Equal(2, layer.Cels.GetOrCreate(0)[0, 0]);
        Assert.Equal((1, 1, 1), Shown(project, 0, 0));

        undo.Undo();
        Assert.Equal(1, layer.Cels.GetOrCreate(0)[0, 0]);
        Assert.Equal(new Rgb24(2, 2, 2), project.Palette.Entries[2].Color);
    }

    [Fact]
    public void RegisterPattern_FromRepeatingSelection_TilesWhenSampled()
    {
        // A 4x4 selection repeating a 2x2 tile.
        byte[] selection = { 1, 2, 1, 2, 3, 4, 3, 4, 1, 2, 1, 2, 3, 4, 3, 4 };

        // The 4x4 selection reduces to its repeating 2x2 tile, whose rows are 1, 2 and 3, 4.
        var result = PatternRegistration.BuildFromSelection(selection, 4, 4);
        var pattern = new Pattern(result.Width, result.Height, result.Pixels) { Name = "Pattern 1" };
        Assert.Equal((2, 2), (pattern.Width, pattern.Height));
        // Sampling wraps around the tile: x -1 becomes 1 and y 3 becomes 1, giving tile cell (1,1)
        // = 4; (4, 2) wraps to (0,0) = 1.
        Assert.Equal(4, PatternSampler.SampleAt(pattern, -1, 3));
        Assert.Equal(1, PatternSampler.SampleAt(pattern, 4, 2));
    }
}
