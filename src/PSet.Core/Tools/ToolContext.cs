/*
 * Bundles the project, undo stack, status reporter, tool list and floating controller that tools
 * act on. Every change notification is routed through the private DocumentSession. The primary
 * colour index and work colour raise session events only when their value actually changes.
 * SyncFloatingSelection rebuilds the project selection from the floating content's destination
 * bounds, and TransformTool calls it after each drag step so the selection follows the content.
 */
using PSet.Core.Commands;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Services;

namespace PSet.Core.Tools;

/// <summary>ツールが触れる全状態をまとめたコンテキスト。</summary>
public sealed class ToolContext
{
    private DocumentSession session = null!;

    public ToolContext(Project project, UndoStack undo, IStatusReporter status,
                       ToolRegistry tools, DocumentSession session, FloatingController floating)
    {
        this.session = session;
        Project = project;
        Undo = undo;
        Status = status;
        Tools = tools;
        // Grab tolerances start at one dot on each axis. HitTestHandle divides distances by them,
        // so they need to stay above zero.
        HandleGrabToleranceX = 1.0;
        HandleGrabToleranceY = 1.0;
        Floating = floating;
    }

    public Project Project { get; }
    public UndoStack Undo { get; }

    private int _primaryIndex;
    public int PrimaryIndex
    {
        get => _primaryIndex;
        set
        {
            // Assigning the same value raises no event, which avoids redundant listener updates.
            // PrimaryWork behaves the same way.
            if (_primaryIndex == value) return;
            _primaryIndex = value;
            session.RaisePrimaryIndexChanged(value);
        }
    }

    private byte _primaryWork;
    public byte PrimaryWork
    {
        get => _primaryWork;
        set
        {
            if (_primaryWork == value) return;
            _primaryWork = value;
            session.RaisePrimaryWorkChanged(value);
        }
    }

    /// <summary>現在の表示色ドット。
    /// 作業色が採用されていればそれ、無ければ index から解決する。</summary>
    public (byte Index, byte Work) PrimaryDot =>
        _primaryWork != 0
            ? (Project.Palette.CanvasDefaultIndex, _primaryWork)
            : ((byte)_primaryIndex, (byte)0);

    /// <summary>パターンスタンプで使うパターン。未設定なら null。</summary>
    public Pattern? ActivePattern { get; set; }

    /// <summary>ステータスバーへの通知。</summary>
    public IStatusReporter Status { get; }

    /// <summary>登録済みツール一覧。</summary>
    public ToolRegistry Tools { get; }

    /// <summary>ハンドルのドラッグ許容幅（横方向）。</summary>
    public double HandleGrabToleranceX { get; set; }

    /// <summary>ハンドルのドラッグ許容幅（縦方向）。</summary>
    public double HandleGrabToleranceY { get; set; }

    /// <summary>フローティングセッション全体を管理するコントローラ。</summary>
    public FloatingController Floating { get; }

    // ----------------------------------------------------------- 変更通知

    public void NotifyPixelsChanged(Guid layerId, RectI dirtyRect) => session.RaisePixelsChanged(layerId, dirtyRect);
    public void NotifySelectionChanged() => session.RaiseSelectionChanged();
    public void NotifyStructureChanged() => session.RaiseStructureChanged();
    public void NotifyFloatingChanged() => session.RaiseFloatingChanged();

    /// <summary>
    /// 変形中、フローティング内容の配置先から選択範囲を作り直す。
    /// キャンバスからはみ出す場合は選択を解除し、等倍でマスクがあればビットマップ選択、
    /// それ以外は矩形選択にする。
    /// </summary>
    public void SyncFloatingSelection()
    {
        var content = Floating.Current;
        // When nothing is floating, or the content does not track the selection, the current
        // selection is left untouched.
        if (content is null || !content.TracksSelection) return;

        var destBounds = content.GetDestinationBounds();
        var canvasRect = new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height);
        var clampedBounds = destBounds.Intersect(canvasRect);

        // Truncation is detected by comparing sizes. On a 16×16 canvas, destination (-2,0,10,8)
        // clamps to (0,0,8,8); the widths differ, so the selection is cleared rather than shrunk.
        var truncated = clampedBounds.Width != destBounds.Width
                      || clampedBounds.Height != destBounds.Height;

        if (clampedBounds.IsEmpty || truncated)
        {
            Project.Selection = null;
        }
        else if (content.Transform.ScaleX == 1.0 && content.Transform.ScaleY == 1.0
                 && content.Mask is { } mask)
        {
            // The mask is used only when both scales are exactly 1, so flipped or resized content
            // falls back to a rectangle. Nothing was truncated here, so destBounds matches the
            // clamped bounds.
            Project.Selection = new BitmapSelection(destBounds, mask);
        }
        else
        {
            Project.Selection = new RectSelection(clampedBounds);
        }

        NotifySelectionChanged();
    }
}
