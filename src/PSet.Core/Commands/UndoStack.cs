/*
 * Keeps an undo list and a redo stack of edit commands, all run against one EditContext built from
 * the document session. Recording a command trims the oldest entries beyond MaxDepth and clears
 * redo. Every record, undo and redo marks the project dirty, and undo and redo then switch to the
 * frame the command touched.
 */
namespace PSet.Core.Commands;

/// <summary>編集コマンドの取り消し・やり直し履歴。記録した変更はプロジェクトを未保存にする。</summary>
public sealed class UndoStack
{
    private readonly EditContext _context;
    private readonly LinkedList<IEditCommand> _undo = new();
    private readonly Stack<IEditCommand> _redo = new();

    public UndoStack(DocumentSession session)
    {
        _context = new EditContext(session);
    }

    /// <summary>保持する取り消し履歴の最大数。</summary>
    public int MaxDepth { get; set; } = 100;

    /// <summary>実行して履歴に積む。</summary>
    public void Execute(IEditCommand command)
    {
        command.Execute(_context);
        Push(command);
    }

    /// <summary>実行済みのコマンドを履歴に積む。</summary>
    public void Push(IEditCommand command)
    {
        _undo.AddLast(command);
        while (_undo.Count > MaxDepth) _undo.RemoveFirst();
        _redo.Clear();
        _context.Project.IsDirty = true;
    }

    /// <summary>履歴に積まずに実行する（ドラッグ中の途中経過など）。</summary>
    public void ExecuteWithoutRecording(IEditCommand command) => command.Execute(_context);

    public void Undo()
    {
        if (_undo.Last is not { } node) return;
        _undo.RemoveLast();
        node.Value.Undo(_context);
        _redo.Push(node.Value);
        _context.Project.IsDirty = true;
        ShowAffectedFrame(node.Value);
    }

    public void Redo()
    {
        if (!_redo.TryPop(out var command)) return;
        command.Execute(_context);
        // Redo adds back without trimming; only Push applies MaxDepth.
        _undo.AddLast(command);
        _context.Project.IsDirty = true;
        ShowAffectedFrame(command);
    }

    /// <summary>取り消し・やり直しした変更のフレームへ切り替える（DOC-02 9.7.4）。そのフレームが無ければ現在フレームを範囲内に戻す。</summary>
    private void ShowAffectedFrame(IEditCommand command)
    {
        var view = _context.Project.ViewState;
        int count = _context.Project.Animation.Frames.Count;
        // E.g. with 5 frames, an affected frame of 7, or none, falls back to the current index
        // clamped into 0..4; no notification is sent if the frame stays the same.
        int frame = command.AffectedFrame is int affected && affected >= 0 && affected < count
            ? affected
            : Math.Clamp(view.CurrentFrameIndex, 0, count - 1);
        if (frame == view.CurrentFrameIndex) return;
        view.CurrentFrameIndex = frame;
        _context.NotifyFrameChanged();
    }
}
