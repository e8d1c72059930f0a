/*
 * Checks the timeline's frame commands (insert, duplicate, move, remove, duration and cel paste)
 * by running each through an UndoStack on a small test document. Each test asserts the frame list
 * and the per-frame cels of a DotLayer, then undoes and asserts the earlier state again. Most
 * tests start from TwoFrames, where the two frames hold different indices at pixel (0,0), so any
 * shift or swap of cels shows up as a changed value.
 */
using PSet.Core.Commands;
using PSet.Core.Model;
using PSet.Core.Tools;
using Xunit;

namespace PSet.Tests;

/// <summary>Timeline jobs, built as TimelineWindowViewModel builds its commands.</summary>
public class FrameJobTests
{
    /// <summary>Two frames; the layer shows index 1 at frame 0 and index 2 at frame 1.</summary>
    private static (Project Project, DotLayer Layer, UndoStack Undo) TwoFrames()
    {
        // TestDocument.New brings one frame and the added frame makes two; the cel values 1 and 2
        // show afterwards which frame's cel ended up at which index.
        var (project, layer, undo) = TestDocument.New();
        project.Animation.Frames.Add(new AnimationFrame());
        layer.Cels.GetOrCreate(0)[0, 0] = 1;
        layer.Cels.GetOrCreate(1)[0, 0] = 2;
        return (project, layer, undo);
    }

    [Fact]
    public void InsertEmptyFrame_AfterCurrent_ShiftsLaterCels()
    {
        var (project, layer, undo) = TwoFrames();

        // Inserting an empty frame at index 1 moves the old frame-1 cel (value 2) up to index 2
        // and leaves index 1 without a cel, taking the count from 2 to 3.
        undo.Execute(new FrameInsertCommand("フレーム追加", 1, FrameInsertMode.Empty, 0));
        Assert.Equal(3, project.Animation.FrameCount);
        Assert.False(layer.Cels.TryGet(1, out _));
        Assert.Equal(2, layer.Cels.GetOrCreate(2)[0, 0]);

        // Undo takes the inserted frame out again and moves the cel holding 2 back down to index
        // 1.
        undo.Undo();
        Assert.Equal(2, project.Animation.FrameCount);
        Assert.Equal(2, layer.Cels.GetOrCreate(1)[0, 0]);

        // Inserted after the last frame, as the timeline does (current = new frame), then undone:
        // the current frame comes back to the last one, and the next stroke lands in its cel.
        var doc = new ToolJobTests.Doc();
        // PrimaryIndex 3 is the index the brush paints, so the stroke's cel can be told apart from
        // the default content.
        doc.Ctx.PrimaryIndex = 3;
        // The current frame is set by hand to the new frame, as the timeline does; after Undo
        // removes that frame, the index must fall back to 0, or the stroke below would create a
        // cel for a frame that no longer exists.
        doc.Project.ViewState.CurrentFrameIndex = 1;
        doc.Undo.Execute(new FrameInsertCommand("フレーム追加", 1, FrameInsertMode.Empty, 0));
        doc.Undo.Undo();
        Assert.Equal(0, doc.Project.ViewState.CurrentFrameIndex);
        doc.Drag(doc.Tool<BrushTool>("brush"), ToolModifiers.None, (1, 1));
        Assert.True(doc.Layer.Cels.TryGet(0, out var cel) && cel[1, 1] == 3);
        Assert.False(doc.Layer.Cels.TryGet(1, out _));
    }

    [Fact]
    public void DuplicateFrame_CopiesCelsAndAppliedState()
    {
        var (project, layer, undo) = TestDocument.New();
        var hidden = TestDocument.AddLayer(project);
        // Passing true then false marks the added layer as not applied at frame 0; the paste test
        // below shows that false then true makes a frame applied.
        undo.Execute(new LayerFrameApplyCommand(hidden.Id, 0, true, false));
        layer.Cels.GetOrCreate(0)[0, 0] = 1;

        // Duplicates frame 0 into a new frame at index 1, copying both its cels and each layer's
        // applied state.
        undo.Execute(new FrameInsertCommand("フレーム複製", 1, FrameInsertMode.DuplicateFrom, 0));
        Assert.Equal(2, project.Animation.FrameCount);
        Assert.Equal(1, layer.Cels.GetOrCreate(1)[0, 0]);
        Assert.False(hidden.IsAppliedAt(1));
        // Writing 5 into the copy and then reading 1 back from frame 0 checks that the duplicate
        // has its own pixels and does not share frame 0's cel.
        layer.Cels.GetOrCreate(1)[0, 0] = 5;
        Assert.Equal(1, layer.Cels.GetOrCreate(0)[0, 0]);

        undo.Undo();
        Assert.Equal(1, project.Animation.FrameCount);
    }

    [Fact]
    public void MoveFrame_CelsFollowTheFrame()
    {
        var (project, layer, undo) = TwoFrames();
        var first = project.Animation.Frames[0];

        // Moving frame 0 to index 1 carries its cel along, so the cels swap: frame 0 now reads 2
        // and frame 1 reads 1.
        undo.Execute(new FrameMoveCommand("フレーム移動", 0, 1));
        Assert.Same(first, project.Animation.Frames[1]);
        Assert.Equal(2, layer.Cels.GetOrCreate(0)[0, 0]);
        Assert.Equal(1, layer.Cels.GetOrCreate(1)[0, 0]);

        undo.Undo();
        Assert.Same(first, project.Animation.Frames[0]);
        Assert.Equal(1, layer.Cels.GetOrCreate(0)[0, 0]);
    }

    [Fact]
    public void RemoveFrame_UndoRestoresCel_LastFrameIsKept()
    {
        var (project, layer, undo) = TwoFrames();

        // Removing frame 1 of two reports frame 0 as the affected frame.
        var command = new FrameRemoveCommand("フレーム削除", project, 1);
        Assert.Equal(0, command.AffectedFrame);
        undo.Execute(command);
        Assert.Equal(1, project.Animation.FrameCount);
        // With a single frame left, even constructing a removal throws InvalidOperationException,
        // so the last frame is never removed.
        Assert.Throws<InvalidOperationException>(() => new FrameRemoveCommand("フレーム削除", project, 0));

        undo.Undo();
        Assert.Equal(2, project.Animation.FrameCount);
        Assert.Equal(2, layer.Cels.GetOrCreate(1)[0, 0]);
    }

    [Fact]
    public void FrameDuration_OverridesFps_ThenUndo()
    {
        var (project, _, undo) = TwoFrames();
        var animation = project.Animation;

        // At 10 fps a frame without its own duration lasts 1000 / 10 = 100 ms; frame 1 gets 250
        // ms, which overrides that value.
        undo.Execute(new AnimationPropertyCommand("fps変更", AnimationPropertyKind.Fps, animation.Fps, 10.0));
        undo.Execute(new FrameDurationCommand("表示時間変更", 1, animation.Frames[1].DurationMs, 250));
        Assert.Equal(100, animation.Frames[0].GetEffectiveDurationMs(animation.Fps));
        Assert.Equal(250, animation.Frames[1].GetEffectiveDurationMs(animation.Fps));

        // Only the duration change is undone; the fps change stays, so frame 1 falls back to the
        // fps-derived 100 ms.
        undo.Undo();
        Assert.Equal(100, animation.Frames[1].GetEffectiveDurationMs(animation.Fps));
    }

    [Fact]
    public void CopyPasteCel_IntoUnappliedFrame_IsOneUndoStep()
    {
        var (project, layer, undo) = TwoFrames();
        // Removing cel 1 and marking frame 1 as not applied models a frame that is unapplied and
        // has no cel, the case the paste has to handle.
        layer.Cels.Remove(1);
        undo.Execute(new LayerFrameApplyCommand(layer.Id, 1, true, false));
        // Capture returns a nullable snapshot, hence the `!`; this one holds frame 0's cel with 1
        // at (0,0).
        var copied = CelSnapshot.Capture(layer, 0)!;

        // Paste as the timeline does: apply the frame first, then replace the cel, pushed as one step.
        var apply = new LayerFrameApplyCommand(layer.Id, 1, false, true);
        // Both steps run without recording, and Push then records one CompositeCommand, so a
        // single Undo reverses the apply and the replace together. The replace's old snapshot is
        // captured after the apply has run.
        undo.ExecuteWithoutRecording(apply);
        var replace = new CelReplaceCommand("セルの貼り付け", layer.Id, 1, CelSnapshot.Capture(layer, 1), copied);
        undo.ExecuteWithoutRecording(replace);
        undo.Push(new CompositeCommand("セルの貼り付け", new IEditCommand[] { apply, replace }));
        Assert.True(layer.IsAppliedAt(1));
        Assert.Equal(1, layer.Cels.GetOrCreate(1)[0, 0]);

        undo.Undo();
        Assert.False(layer.IsAppliedAt(1));
        Assert.False(layer.Cels.TryGet(1, out _));
    }
}
