/*
 * Drives each editing tool the way the canvas view would. Doc builds a project with one dot layer,
 * a session, its undo stack and a ToolContext holding the registered tools, and Drag feeds a path
 * of points to a tool as pointer down, moves and up. Assertions read the active cel through Rows,
 * which shows each row as hex digits with 255 as '.'. Most tests then undo and redo to check that
 * each stroke or edit lands as one undo step. Cut, paste and delete call SelectionEditOperations
 * and CelWriteExecutor directly. Floating content from move and transform sits in the context's
 * FloatingController until release or commit.
 */
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Tools;
using Xunit;

namespace PSet.Tests;

/// <summary>Tool jobs: each tool driven by pointer down/move/up as the canvas view does, writes going through the undo stack.</summary>
public class ToolJobTests
{
    /// <summary>
    /// Drops every status message, so tools that report status can run with no window.
    /// </summary>
    internal sealed class StatusLog : IStatusReporter
    {
        public void ShowMessage(StatusMessageId id) { }
    }

    /// <summary>One open document wired as DocumentServiceFactory does: one session, its undo stack, a floating controller and the app's tool list.</summary>
    internal sealed class Doc
    {
        /// <summary>
        /// The palette maps entry i to grey (i, i, i). The layer is created with the palette's
        /// canvas default index, so an untouched dot reads as 255, which Rows shows as '.'.
        /// </summary>
        public Doc(int width = 4, int height = 4)
        {
            var entries = Enumerable.Range(0, Palette.EntryCount)
                .Select(i => new PaletteEntry { Color = new Rgb24((byte)i, (byte)i, (byte)i) }).ToArray();
            Project = new Project(new CanvasInfo(width, height), DotAspect.Square, new Palette(entries));
            Layer = new DotLayer(width, height, Project.Palette.CanvasDefaultIndex);
            Project.RootFolder.Children.Add(Layer);
            // Tools and the eyedropper's active-layer source find their layer through this id.
            Project.ActiveLayerId = Layer.Id;
            var session = new DocumentSession(Project);
            // The undo stack and the tool context share this one session.
            Undo = new UndoStack(session);
            // Same tools and order as App registers them, with their no-saved-state defaults.
            var tools = new ToolRegistry(new IEditTool[]
            {
                new BrushTool(), new EraserTool(), new RectSelectTool(), new MagicWandTool(), new MoveTool(),
                new TransformTool(), new FillTool(), new EyedropperTool(EyedropperSource.Composite),
                new PatternStampTool(), new HandTool(),
            });
            // Status is already set here, because property initialisers run before the constructor
            // body.
            Ctx = new ToolContext(Project, Undo, Status, tools, session, new FloatingController());
        }

        public Project Project { get; }
        public DotLayer Layer { get; }
        public UndoStack Undo { get; }
        public StatusLog Status { get; } = new();
        public ToolContext Ctx { get; }
        /// <summary>
        /// The cel for the view's current frame, created on first read; Rows and the assertions use
        /// this frame by default.
        /// </summary>
        public PixelBuffer Cel => Layer.Cels.GetOrCreate(Project.ViewState.CurrentFrameIndex);

        /// <summary>
        /// The id must be one of the registered tools; the null-forgiving operator only silences
        /// the compiler.
        /// </summary>
        public T Tool<T>(string id) where T : IEditTool => (T)Ctx.Tools.FindById(id)!;

        /// <summary>Pointer args as CanvasView builds them: inside only when the dot is on the canvas.</summary>
        public ToolPointerEventArgs At(int x, int y, ToolModifiers modifiers = ToolModifiers.None) =>
            new(new PointI(x, y), x >= 0 && y >= 0 && x < Project.Canvas.Width && y < Project.Canvas.Height, modifiers, ToolButton.Left);

        /// <summary>Press at the first point, move through the rest, release at the last.</summary>
        public void Drag(IEditTool tool, ToolModifiers modifiers, params (int X, int Y)[] path)
        {
            // A one-point path presses and releases on the same dot with no move in between.
            tool.OnPointerDown(Ctx, At(path[0].X, path[0].Y, modifiers));
            foreach (var (x, y) in path.Skip(1)) tool.OnPointerMove(Ctx, At(x, y, modifiers));
            // Release repeats the last point, so the up event carries a position the tool has
            // already seen.
            tool.OnPointerUp(Ctx, At(path[^1].X, path[^1].Y, modifiers));
        }

        /// <summary>
        /// Writes straight into the cel, outside the undo stack, so an undo of a later tool returns
        /// to this content.
        /// </summary>
        public void Fill(byte value)
        {
            for (int y = 0; y < Cel.Height; y++)
                for (int x = 0; x < Cel.Width; x++) Cel[x, y] = value;
        }

        /// <summary>The cel's rows as strings of hex digits, 255 shown as '.'.</summary>
        public string Rows(PixelBuffer? cel = null)
        {
            // With no argument the active cel is shown; the paste test passes the new layer's cel
            // instead.
            cel ??= Cel;
            // Example: a 4x4 cel holding only (0,0)=7 gives "7...|....|....|....". Values 10 to 15
            // print as one lowercase letter, and 16 or more print as two digits.
            return string.Join("|", Enumerable.Range(0, cel.Height).Select(y =>
                string.Concat(Enumerable.Range(0, cel.Width).Select(x => cel[x, y] == 255 ? "." : cel[x, y].ToString("x")))));
        }
    }

    [Fact]
    public void BrushStroke_PixelPerfectDropsCorner_UndoRedo()
    {
        var doc = new Doc();
        doc.Ctx.PrimaryIndex = 7;
        var brush = doc.Tool<BrushTool>("brush");

        doc.Drag(brush, ToolModifiers.None, (0, 0), (1, 0), (1, 1), (2, 1));
        // The L corner (1,0) is dropped by pixel-perfect.
        Assert.Equal("7...|.77.|....|....", doc.Rows());
        // A stroke run through the undo stack marks the project dirty.
        Assert.True(doc.Project.IsDirty);

        // The whole stroke is a single undo step, so one Undo clears all three dots.
        doc.Undo.Undo();
        Assert.Equal("....|....|....|....", doc.Rows());
        doc.Undo.Redo();
        Assert.Equal("7...|.77.|....|....", doc.Rows());
    }

    [Fact]
    public void BrushStroke_OnDisabledFrame_AppliesFrameInSameUndoStep()
    {
        var doc = new Doc();
        doc.Ctx.PrimaryIndex = 2;
        // Switching frame 0 off is its own undo step, made before the stroke.
        doc.Undo.Execute(new LayerFrameApplyCommand(doc.Layer.Id, 0, before: true, after: false));
        Assert.False(doc.Layer.IsAppliedAt(0));

        doc.Drag(doc.Tool<BrushTool>("brush"), ToolModifiers.None, (3, 3));
        Assert.True(doc.Layer.IsAppliedAt(0));
        Assert.Equal(2, doc.Cel[3, 3]);

        // One Undo reverts both the dot and the frame's applied state, so the brush put the frame
        // apply into the same step as its dots.
        doc.Undo.Undo();
        Assert.False(doc.Layer.IsAppliedAt(0));
        Assert.Equal(255, doc.Cel[3, 3]);
    }

    [Fact]
    public void Eraser_WritesCanvasDefault_Undo()
    {
        var doc = new Doc();
        doc.Fill(4);
        // SetWork writes the cel's work plane, which is separate from the index plane that Rows
        // shows.
        doc.Cel.SetWork(1, 1, 9);

        // The eraser resets both planes along its path: indices go to the canvas default 255 and
        // work values go to 0.
        doc.Drag(doc.Tool<EraserTool>("eraser"), ToolModifiers.None, (0, 1), (3, 1));
        Assert.Equal("4444|....|4444|4444", doc.Rows());
        Assert.Equal(0, doc.Cel.GetWork(1, 1));

        // Undo brings back both planes: the 4s in the row and the work value 9.
        doc.Undo.Undo();
        Assert.Equal("4444|4444|4444|4444", doc.Rows());
        Assert.Equal(9, doc.Cel.GetWork(1, 1));
    }

    [Fact]
    public void StrokeShape_ShiftLine_RedrawsFromOrigin()
    {
        var doc = new Doc();
        doc.Ctx.PrimaryIndex = 1;

        // Shift makes a line from the press point; the detour through (3,0) leaves nothing behind.
        doc.Drag(doc.Tool<BrushTool>("brush"), ToolModifiers.Shift, (0, 0), (3, 0), (3, 3));
        // Only the diagonal from the press point (0,0) to the release point (3,3) remains.
        Assert.Equal("1...|.1..|..1.|...1", doc.Rows());

        doc.Undo.Undo();
        Assert.Equal("....|....|....|....", doc.Rows());

        // With a work colour on a cel that has no work plane yet, the detour's dots go back to work 0.
        var workDoc = new Doc();
        // Only the work value is set, so the test checks the work plane alone.
        workDoc.Ctx.PrimaryWork = 3;
        workDoc.Drag(workDoc.Tool<BrushTool>("brush"), ToolModifiers.Shift, (0, 0), (3, 0), (3, 3));
        // (3,0) lay on the line drawn during the detour and is back at 0; (3,3) is on the final
        // line and keeps 3.
        Assert.Equal(0, workDoc.Cel.GetWork(3, 0));
        Assert.Equal(3, workDoc.Cel.GetWork(3, 3));
    }

    [Fact]
    public void StrokeShape_CtrlEllipse_DrawsOutlineOnly()
    {
        var doc = new Doc(5, 5);
        doc.Ctx.PrimaryIndex = 1;

        // Ctrl draws an ellipse in the box from the press corner (0,0) to the release corner
        // (4,4); the move through (2,2) is only passed over.
        doc.Drag(doc.Tool<BrushTool>("brush"), ToolModifiers.Ctrl, (0, 0), (2, 2), (4, 4));
        // The centre and the box corners stay unset, while the four edge midpoints of the 5x5 box
        // are painted.
        Assert.Equal(255, doc.Cel[2, 2]);
        Assert.Equal(1, doc.Cel[2, 0]);
        Assert.Equal(1, doc.Cel[0, 2]);
        Assert.Equal(1, doc.Cel[4, 2]);
        Assert.Equal(1, doc.Cel[2, 4]);
        Assert.Equal(255, doc.Cel[0, 0]);
    }

    [Fact]
    public void Fill_FourStopsAtDiagonal_EightCrossesIt()
    {
        var doc = new Doc();
        // Draws the anti-diagonal (3,0), (2,1), (1,2), (0,3) in index 1 as a wall.
        for (int i = 0; i < 4; i++) doc.Cel[3 - i, i] = 1;
        doc.Ctx.PrimaryIndex = 7;
        var fill = doc.Tool<FillTool>("fill");

        // A four-way fill from (0,0) stays in the upper-left triangle, because the wall's dots
        // touch only at their corners.
        doc.Drag(fill, ToolModifiers.None, (0, 0));
        Assert.Equal("7771|771.|71..|1...", doc.Rows());

        doc.Undo.Undo();
        // After the undo, an eight-way fill passes through the diagonal gaps and paints every 255
        // dot on both sides of the wall.
        fill.Neighborhood = FillNeighborhood.Eight;
        doc.Drag(fill, ToolModifiers.None, (0, 0));
        Assert.Equal("7771|7717|7177|1777", doc.Rows());
    }

    [Fact]
    public void Fill_PatternContent_SkipsUnsetPatternDots()
    {
        var doc = new Doc();
        // A 2x1 pattern: index 5, then 255, which counts as unset.
        doc.Ctx.ActivePattern = new Pattern(2, 1, [5, 255]);
        var fill = doc.Tool<FillTool>("fill");
        fill.Content = FillContent.Pattern;

        // The pattern is sampled by canvas column: even columns get 5, and odd columns, whose
        // pattern dot is 255, keep their value.
        doc.Drag(fill, ToolModifiers.None, (1, 1));
        Assert.Equal("5.5.|5.5.|5.5.|5.5.", doc.Rows());
        doc.Undo.Undo();
        Assert.Equal("....|....|....|....", doc.Rows());
    }

    [Fact]
    public void MagicWand_SelectsContiguousSameValue()
    {
        var doc = new Doc();
        // Three 3s touch edge to edge; the 3 at (3,3) is separate from them.
        doc.Cel[0, 0] = 3; doc.Cel[1, 0] = 3; doc.Cel[1, 1] = 3; doc.Cel[3, 3] = 3;

        doc.Drag(doc.Tool<MagicWandTool>("magicWand"), ToolModifiers.None, (0, 0));
        var sel = doc.Project.Selection!;
        // The bounds cover (0,0) to (1,1), but (0,1) is outside the shape, so the selection is a
        // mask and not just a rectangle.
        Assert.Equal(new RectI(0, 0, 2, 2), sel.Bounds);
        Assert.True(sel.Contains(1, 1));
        Assert.False(sel.Contains(0, 1));
        Assert.False(sel.Contains(3, 3));
    }

    [Fact]
    public void Eyedropper_ActiveLayerAndCompositeSources()
    {
        var doc = new Doc();
        doc.Cel[0, 0] = 3;
        // The upper layer is all canvas default except (0,0)=5, which covers the active layer's 3
        // in the composite.
        var top = TestDocument.AddLayer(doc.Project);
        top.Cels.GetOrCreate(0)[0, 0] = 5;
        var eyedropper = doc.Tool<EyedropperTool>("eyedropper");

        // The doc's own layer is still the active one, so this source picks 3.
        eyedropper.Source = EyedropperSource.ActiveLayer;
        doc.Drag(eyedropper, ToolModifiers.None, (0, 0));
        Assert.Equal(3, doc.Ctx.PrimaryIndex);

        eyedropper.Source = EyedropperSource.Composite;
        doc.Drag(eyedropper, ToolModifiers.None, (0, 0));
        Assert.Equal(5, doc.Ctx.PrimaryIndex);

        // The canvas default is never picked.
        doc.Drag(eyedropper, ToolModifiers.None, (2, 2));
        // (2,2) is 255 on both layers, so the primary index keeps 5.
        Assert.Equal(5, doc.Ctx.PrimaryIndex);

        // Alt with the fill tool or the brush picks from the active layer, not the composite.
        doc.Drag(doc.Tool<FillTool>("fill"), ToolModifiers.Alt, (0, 0));
        // Alt with the fill tool picked 3 from the active layer, not 5 from the composite.
        Assert.Equal(3, doc.Ctx.PrimaryIndex);
        // Setting 5 again makes the brush's Alt pick visible.
        doc.Ctx.PrimaryIndex = 5;
        doc.Drag(doc.Tool<BrushTool>("brush"), ToolModifiers.Alt, (0, 0));
        Assert.Equal(3, doc.Ctx.PrimaryIndex);
    }

    [Fact]
    public void PatternStamp_SamplesByCanvasPosition_KeepsUnderUnset()
    {
        var doc = new Doc();
        doc.Fill(9);
        // Pattern rows: (1, 2) over (255, 3).
        doc.Ctx.ActivePattern = new Pattern(2, 2, [1, 2, 255, 3]);

        // The stroke runs along row 1, so it samples pattern row 1 % 2 = 1. Even columns get 255
        // and keep their 9, and odd columns get 3.
        doc.Drag(doc.Tool<PatternStampTool>("patternStamp"), ToolModifiers.None, (0, 1), (3, 1));
        Assert.Equal("9999|9393|9999|9999", doc.Rows());
        doc.Undo.Undo();
        Assert.Equal("9999|9999|9999|9999", doc.Rows());
    }

    [Fact]
    public void RectSelect_ThenDelete_ClearsInside_Undo()
    {
        var doc = new Doc();
        doc.Fill(4);
        // The drag from (1,1) to (2,2) includes both ends, which gives a 2x2 rectangle.
        doc.Drag(doc.Tool<RectSelectTool>("select"), ToolModifiers.None, (1, 1), (2, 2));
        var sel = doc.Project.Selection!;
        Assert.Equal(new RectI(1, 1, 2, 2), sel.Bounds);

        // MainWindow.DeleteSelection
        var cmd = SelectionEditOperations.ClearRegion(doc.Layer, 0, sel.Bounds, sel, "削除", doc.Project.Palette.CanvasDefaultIndex);
        // The executor puts the clear on the undo stack, so the next Undo and Redo act on it.
        CelWriteExecutor.Execute(doc.Undo, doc.Layer, cmd);
        Assert.Equal("4444|4..4|4..4|4444", doc.Rows());

        doc.Undo.Undo();
        Assert.Equal("4444|4444|4444|4444", doc.Rows());
        doc.Undo.Redo();
        Assert.Equal("4444|4..4|4..4|4444", doc.Rows());
    }

    [Fact]
    public void RectSelect_ClippedAtCanvasEdge_MoveBackRestoresSize()
    {
        var doc = new Doc();
        var select = doc.Tool<RectSelectTool>("select");

        // The drag ends at (6,5), past the 4x4 canvas, so the selection is clipped to (2,2)
        // through (3,3).
        doc.Drag(select, ToolModifiers.None, (2, 2), (6, 5));
        Assert.Equal(new RectI(2, 2, 2, 2), doc.Project.Selection!.Bounds);

        // Dragging the frame from inside: clipped past the edge, whole again once back.
        select.OnPointerDown(doc.Ctx, doc.At(2, 2));
        // A press inside the frame moves the frame. One dot to the right puts its right column off
        // the canvas, so the bounds shrink to width 1.
        select.OnPointerMove(doc.Ctx, doc.At(3, 2));
        Assert.Equal(new RectI(3, 2, 1, 2), doc.Project.Selection!.Bounds);
        // The release at (1,1) is offset (-1,-1) from the press, and the full 2x2 size returns, so
        // the unclipped size was kept through the move.
        select.OnPointerUp(doc.Ctx, doc.At(1, 1));
        Assert.Equal(new RectI(1, 1, 2, 2), doc.Project.Selection!.Bounds);
    }

    [Fact]
    public void CutThenPaste_DotData_KeepsMask_Undo()
    {
        var doc = new Doc();
        doc.Cel[0, 0] = 3; doc.Cel[1, 0] = 3; doc.Cel[1, 1] = 3; doc.Cel[0, 1] = 6;
        // The wand's L-shaped selection leaves (0,1) out of its 2x2 bounds.
        doc.Drag(doc.Tool<MagicWandTool>("magicWand"), ToolModifiers.None, (0, 0));
        var sel = doc.Project.Selection!;

        // MainWindow.CutSelectionToClipboard: read, then clear through the undo stack.
        var rect = sel.Bounds;
        // Pixels come back row by row over the bounds. (0,1) is inside the rectangle but outside
        // the mask, so it reads as 255.
        var pixels = SelectionEditOperations.ReadPixels(doc.Layer, 0, rect, sel, doc.Project.Palette.CanvasDefaultIndex);
        Assert.Equal(new byte[] { 3, 3, 255, 3 }, pixels);
        CelWriteExecutor.Execute(doc.Undo, doc.Layer,
            SelectionEditOperations.ClearRegion(doc.Layer, 0, rect, sel, "切り取り", doc.Project.Palette.CanvasDefaultIndex));
        // The clear follows the mask, so the 6 at (0,1) stays.
        Assert.Equal("....|6...|....|....", doc.Rows());

        // MainWindow.TryPasteDotData: write into a new layer at the origin, one undo step.
        var pasted = TestDocument.AddLayer(doc.Project);
        // Writes go through a shadow buffer on frame 0 of the new layer; EndStroke then gives one
        // command for the whole paste.
        var shadow = new StrokeShadowBuffer(pasted, 0);
        // Entry i goes to column i % width and row i / width inside the rectangle; for example, i
        // = 3 in a 2-wide rectangle lands at (1,1). Entries equal to the default are skipped, so
        // the mask's hole stays empty.
        for (int i = 0; i < pixels.Length; i++)
            if (pixels[i] != doc.Project.Palette.CanvasDefaultIndex) shadow.Write(rect.X + i % rect.Width, rect.Y + i / rect.Width, pixels[i], 0);
        CelWriteExecutor.Execute(doc.Undo, pasted, shadow.EndStroke("貼り付け", pasted.Id));
        Assert.Equal("33..|.3..|....|....", doc.Rows(pasted.Cels.GetOrCreate(0)));

        // The first Undo removes the paste and the second removes the cut, in reverse order.
        doc.Undo.Undo();
        Assert.Equal("....|....|....|....", doc.Rows(pasted.Cels.GetOrCreate(0)));
        doc.Undo.Undo();
        Assert.Equal("33..|63..|....|....", doc.Rows());
    }

    [Fact]
    public void Move_SelectionContent_CommitsOnRelease_UndoRestoresPixelsAndSelection()
    {
        var doc = new Doc();
        // The selection from (0,0) to (1,1) holds the 3 and the 4; the 8 at (3,3) is outside it.
        doc.Cel[0, 0] = 3; doc.Cel[1, 1] = 4; doc.Cel[3, 3] = 8;
        doc.Drag(doc.Tool<RectSelectTool>("select"), ToolModifiers.None, (0, 0), (1, 1));

        // The press-to-release offset is (2,1). The content lands there and is committed on
        // release, so nothing stays floating.
        doc.Drag(doc.Tool<MoveTool>("move"), ToolModifiers.None, (0, 0), (1, 0), (2, 1));
        Assert.False(doc.Ctx.Floating.IsFloating);
        Assert.Equal("....|..3.|...4|...8", doc.Rows());
        // The selection moves by the same offset as the content.
        Assert.Equal(new RectI(2, 1, 2, 2), doc.Project.Selection!.Bounds);

        // One Undo restores both the pixels and the selection.
        doc.Undo.Undo();
        Assert.Equal("3...|.4..|....|...8", doc.Rows());
        Assert.Equal(new RectI(0, 0, 2, 2), doc.Project.Selection!.Bounds);
        doc.Undo.Redo();
        Assert.Equal("....|..3.|...4|...8", doc.Rows());
    }

    [Fact]
    public void Move_WholeLayerPastEdge_ParksOverflow_MovesBack()
    {
        var doc = new Doc();
        // With no selection, the move takes the whole layer.
        doc.Cel[3, 0] = 5;
        var move = doc.Tool<MoveTool>("move");

        // A shift of two dots to the right sends (3,0) to column 5, off the 4-wide canvas. The dot
        // is kept as overflow for this layer rather than lost.
        doc.Drag(move, ToolModifiers.None, (1, 1), (3, 1));
        Assert.Equal("....|....|....|....", doc.Rows());
        Assert.True(doc.Ctx.Floating.HasRetainedOverflow(doc.Layer.Id));

        // With no selection the lift takes the parked dots too.
        doc.Drag(move, ToolModifiers.None, (3, 1), (1, 1));
        // Moving two dots back to the left returns the parked dot to (3,0).
        Assert.Equal(5, doc.Cel[3, 0]);
    }

    [Fact]
    public void FreeTransform_StretchSelection_CommitThenUndo()
    {
        var doc = new Doc(8, 8);
        doc.Cel[0, 0] = 1; doc.Cel[1, 0] = 2;
        doc.Drag(doc.Tool<RectSelectTool>("select"), ToolModifiers.None, (0, 0), (1, 0));
        var transform = doc.Tool<TransformTool>("transform");

        // Activating the tool with a selection lifts its content into the float and leaves 255
        // behind in the cel.
        transform.OnActivated(doc.Ctx);
        Assert.True(doc.Ctx.Floating.IsFloating);
        Assert.Equal(255, doc.Cel[0, 0]);

        // Right corner handle dragged two dots right doubles the width.
        doc.Drag(transform, ToolModifiers.None, (1, 0), (3, 0));
        // Dragging the right handle from x=1 to x=3 makes the box four dots wide, and each source
        // dot is repeated twice.
        Assert.Equal(new RectI(0, 0, 4, 1), doc.Project.Selection!.Bounds);
        // Commit writes the float back to the cel as one undo step.
        transform.OnCommit(doc.Ctx);
        Assert.False(doc.Ctx.Floating.IsFloating);
        Assert.Equal("1122....", doc.Rows().Split('|')[0]);

        // Undo restores both the original two dots and the 2-wide selection.
        doc.Undo.Undo();
        Assert.Equal("12......", doc.Rows().Split('|')[0]);
        Assert.Equal(new RectI(0, 0, 2, 1), doc.Project.Selection!.Bounds);
        doc.Undo.Redo();
        Assert.Equal("1122....", doc.Rows().Split('|')[0]);
        Assert.Equal(new RectI(0, 0, 4, 1), doc.Project.Selection!.Bounds);
    }
}
