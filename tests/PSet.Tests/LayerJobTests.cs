/*
 * Exercises the layer panel commands (add, duplicate, delete, reorder and property changes)
 * through an UndoStack. Each test asserts the root folder's child order or a layer flag, then
 * undoes and asserts the earlier state. For visibility, clipping and opacity the effect is checked
 * on composited output. Shown composites the whole tree in edit mode for the current frame, with
 * the palette's canvas default index as the background, and returns a single index pixel.
 */
using PSet.Core.Commands;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;
using Xunit;

namespace PSet.Tests;

/// <summary>Layer panel jobs, built as LayerPanelViewModel builds its commands.</summary>
public class LayerJobTests
{
    /// <summary>
    /// Composites the full canvas size and reads one pixel, so any layer, visibility or clipping
    /// change is seen as it would appear on screen.
    /// </summary>
    private static byte Shown(Project project, int x, int y) =>
        IndexCompositor.Composite(project.RootFolder, new SizeI(project.Canvas.Width, project.Canvas.Height),
            RenderMode.Edit, project.ViewState.CurrentFrameIndex, project.Palette.CanvasDefaultIndex)[x, y];

    [Fact]
    public void AddDotLayerAndFolder_AboveActive_AppliedFromCurrentFrame()
    {
        var (project, layer, undo) = TestDocument.New();
        project.Animation.Frames.Add(new AnimationFrame());
        // The current frame is set to 1 so the added layers can be checked for being applied only
        // from frame 1 onward.
        project.ViewState.CurrentFrameIndex = 1;
        var root = project.RootFolder;

        var folder = new LayerFolder { Name = "Folder" };
        // An insert position of IndexOf(layer) + 1 puts the folder right after the active layer in
        // Children; the last argument, 1, is the first frame at which the new node is applied.
        undo.Execute(new LayerAddCommand("レイヤー追加", root.Id, root.Children.IndexOf(layer) + 1, folder, 1));
        var added = new DotLayer(4, 4, project.Palette.CanvasDefaultIndex) { Name = "Layer 2" };
        // Inserted right after the folder, so the order becomes layer, folder, added.
        undo.Execute(new LayerAddCommand("レイヤー追加", root.Id, root.Children.IndexOf(folder) + 1, added, 1));

        Assert.Equal(new LayerNode[] { layer, folder, added }, root.Children);
        Assert.False(added.IsAppliedAt(0));
        Assert.True(added.IsAppliedAt(1));
        // The new layer's frame-1 cel reads the canvas default index, which was passed to the
        // DotLayer constructor as its third argument.
        Assert.Equal(project.Palette.CanvasDefaultIndex, added.Cels.GetOrCreate(1)[0, 0]);

        // The first Undo removes the added layer and the second removes the folder; Redo then puts
        // back the same folder instance at index 1.
        undo.Undo();
        undo.Undo();
        Assert.Equal(new LayerNode[] { layer }, root.Children);
        undo.Redo();
        Assert.Same(folder, root.Children[1]);
    }

    [Fact]
    public void DuplicateLayer_CopiesCelsAboveOriginal()
    {
        var (project, layer, undo) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[1, 1] = 3;
        var root = project.RootFolder;

        // Clone gives a new Id and its own cel data, checked below by writing 4 into the copy
        // while the original keeps 3.
        var clone = layer.Clone();
        clone.Name = "Layer copy";
        undo.Execute(new LayerAddCommand("レイヤー追加", root.Id, root.Children.IndexOf(layer) + 1, clone, 0));

        var copy = Assert.IsType<DotLayer>(root.Children[1]);
        Assert.NotEqual(layer.Id, copy.Id);
        Assert.Equal(3, copy.Cels.GetOrCreate(0)[1, 1]);
        copy.Cels.GetOrCreate(0)[1, 1] = 4;
        Assert.Equal(3, layer.Cels.GetOrCreate(0)[1, 1]);

        undo.Undo();
        Assert.Single(root.Children);
    }

    [Fact]
    public void DeleteTwoLayers_OneUndoRestoresOrder()
    {
        var (project, a, undo) = TestDocument.New();
        var b = TestDocument.AddLayer(project);
        var c = TestDocument.AddLayer(project);
        var root = project.RootFolder;

        // The panel removes higher indices first, all in one composite.
        undo.Execute(new CompositeCommand("レイヤー削除", new IEditCommand[]
        {
            new LayerRemoveCommand("レイヤー削除", root.Id, 2, c),
            new LayerRemoveCommand("レイヤー削除", root.Id, 0, a),
        }));
        // Removing index 2 before index 0 keeps each stored index valid: had a been removed first,
        // c would sit at index 1 when its own removal ran.
        Assert.Equal(new LayerNode[] { b }, root.Children);

        // A single Undo reverses the whole composite and puts a and c back at 0 and 2.
        undo.Undo();
        Assert.Equal(new LayerNode[] { a, b, c }, root.Children);
        undo.Redo();
        Assert.Equal(new LayerNode[] { b }, root.Children);
    }

    [Fact]
    public void ReorderByDragAndDrop_WithinAndIntoFolder()
    {
        var (project, a, undo) = TestDocument.New();
        var b = TestDocument.AddLayer(project);
        var folder = new LayerFolder();
        project.RootFolder.Children.Add(folder);
        var root = project.RootFolder;

        // The arguments are source parent and index, then target parent and index: the folder
        // moves from index 2 to 0, which shifts a and b up by one.
        undo.Execute(new LayerMoveCommand("並べ替え", root.Id, 2, root.Id, 0));
        Assert.Equal(new LayerNode[] { folder, a, b }, root.Children);
        // Index 2 is now b, which moves out of the root and into the folder at position 0, so its
        // Parent becomes the folder.
        undo.Execute(new LayerMoveCommand("並べ替え", root.Id, 2, folder.Id, 0));
        Assert.Equal(new LayerNode[] { folder, a }, root.Children);
        Assert.Same(folder, b.Parent);

        // Undoing in reverse order first takes b back out of the folder, then moves the folder
        // back to the end.
        undo.Undo();
        undo.Undo();
        Assert.Equal(new LayerNode[] { a, b, folder }, root.Children);
        Assert.Empty(folder.Children);
    }

    [Fact]
    public void RenameLayer_ThenUndo()
    {
        var (_, layer, undo) = TestDocument.New();
        layer.Name = "Layer 1";

        // The command carries both the old and the new value, so Undo restores "Layer 1" without
        // reading the layer again.
        undo.Execute(new LayerPropertyCommand("名称変更", layer.Id, LayerPropertyKind.Name, layer.Name, "Sky"));
        Assert.Equal("Sky", layer.Name);
        undo.Undo();
        Assert.Equal("Layer 1", layer.Name);
    }

    [Fact]
    public void ToggleVisibility_HiddenLayerLeavesTheCanvas()
    {
        var (project, lower, undo) = TestDocument.New();
        var upper = TestDocument.AddLayer(project);
        lower.Cels.GetOrCreate(0)[0, 0] = 1;
        upper.Cels.GetOrCreate(0)[0, 0] = 2;

        // Hiding the upper layer lets the lower layer's 1 show at (0,0); after Undo the upper
        // layer's 2 covers it again.
        undo.Execute(new LayerPropertyCommand("表示切替", upper.Id, LayerPropertyKind.IsVisible, upper.IsVisible, !upper.IsVisible));
        Assert.Equal(1, Shown(project, 0, 0));
        undo.Undo();
        Assert.Equal(2, Shown(project, 0, 0));
    }

    [Fact]
    public void ToggleLock_OnFolder_LocksItsLayers()
    {
        var (project, _, undo) = TestDocument.New();
        var folder = new LayerFolder();
        var inner = new DotLayer(4, 4);
        folder.Children.Add(inner);
        project.RootFolder.Children.Add(folder);

        // Only the folder's own flag changes, yet the inner layer reports itself as effectively
        // locked.
        undo.Execute(new LayerPropertyCommand("ロック切替", folder.Id, LayerPropertyKind.IsLocked, folder.IsLocked, !folder.IsLocked));
        Assert.True(inner.IsEffectivelyLocked);
        undo.Undo();
        Assert.False(inner.IsEffectivelyLocked);
    }

    [Fact]
    public void ToggleClipping_ClipsToTheLayerBelow()
    {
        var (project, lower, undo) = TestDocument.New();
        var upper = TestDocument.AddLayer(project);
        lower.Cels.GetOrCreate(0)[0, 0] = 1;
        upper.Cels.GetOrCreate(0)[0, 0] = 2;
        upper.Cels.GetOrCreate(0)[1, 0] = 2;

        // Clipped to the layer below, the upper layer shows at (0,0), where the lower layer holds
        // 1. At (1,0), where only the upper layer was painted, it gives way to the canvas default
        // index.
        undo.Execute(new LayerPropertyCommand("クリッピング切替", upper.Id, LayerPropertyKind.IsClipped, upper.IsClipped, !upper.IsClipped));
        Assert.Equal(2, Shown(project, 0, 0));
        Assert.Equal(project.Palette.CanvasDefaultIndex, Shown(project, 1, 0));
        undo.Undo();
        Assert.Equal(2, Shown(project, 1, 0));
    }

    [Fact]
    public void ChangeOpacity_FadesTheLayer()
    {
        var (project, layer, undo) = TestDocument.New();
        layer.Cels.GetOrCreate(0)[0, 0] = 1;

        // At opacity 0.5 the fourth byte of pixel (0,0), after blue, green and red, reads 128,
        // which is 255 × 0.5 = 127.5 rounded up.
        undo.Execute(new LayerPropertyCommand("不透明度変更", layer.Id, LayerPropertyKind.Opacity, 1.0, 0.5));
        var shown = ColorCompositor.Composite(project.RootFolder, project.Palette, new SizeI(4, 4), 0, project.Palette.CanvasDefaultIndex);
        Assert.Equal(128, shown.Data[3]);
        undo.Undo();
        Assert.Equal(1.0, layer.Opacity);
    }
}
