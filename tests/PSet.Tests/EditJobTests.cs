/*
 * Runs two edit jobs through the undo stack: a horizontal flip of one cel and a canvas resize with
 * an anchor. Each checks the dots after Execute, Undo and, for the flip, Redo.
 */
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Model;
using Xunit;

namespace PSet.Tests;

public class EditJobTests
{
    [Fact]
    public void FlipHorizontal_ThenUndoRedo()
    {
        var (project, layer, undo) = TestDocument.New();
        var cel = layer.Cels.GetOrCreate(0);
        cel[0, 1] = 3;
        cel[3, 1] = 5;

        // Flip returns a nullable command, asserted non-null here; on the 4-wide canvas, x 0 and x
        // 3 swap places.
        var command = LayerFlipper.Flip(layer, 0, FlipDirection.Horizontal, null, project.Palette.CanvasDefaultIndex, "flip");
        undo.Execute(command!);
        Assert.Equal(3, layer.Cels.GetOrCreate(0)[3, 1]);
        Assert.Equal(5, layer.Cels.GetOrCreate(0)[0, 1]);
        // Executing through the undo stack marks the project dirty.
        Assert.True(project.IsDirty);

        undo.Undo();
        Assert.Equal(3, layer.Cels.GetOrCreate(0)[0, 1]);
        Assert.Equal(5, layer.Cels.GetOrCreate(0)[3, 1]);
        undo.Redo();
        Assert.Equal(3, layer.Cels.GetOrCreate(0)[3, 1]);
    }

    [Fact]
    public void CanvasResize_WithAnchor_CropsAndUndoes()
    {
        var (project, layer, undo) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[3, 3] = 7;

        // A 4x4 canvas cut to 2x2 at the bottom right keeps columns and rows 2 and 3, so the dot
        // at (3,3) moves to (1,1).
        undo.Execute(new CanvasResizeCommand("resize", project, 2, 2, CanvasAnchor.BottomRight));
        Assert.Equal(2, project.Canvas.Width);
        Assert.Equal(7, layer.Cels.GetOrCreate(0)[1, 1]);

        undo.Undo();
        Assert.Equal(4, project.Canvas.Width);
        Assert.Equal(7, layer.Cels.GetOrCreate(0)[3, 3]);
    }
}
