using System;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Floating;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Services;

namespace PSet.Core.Tools;

/// <summary>
/// ツールに渡す編集コンテキスト。
/// 値変更時は <see cref="DocumentSession"/> 経由で通知する。
/// </summary>
public sealed class ToolContext
{
    private readonly DocumentSession _session;

    public ToolContext(
        Project project,
        UndoStack undo,
        IStatusReporter status,
        ToolRegistry tools,
        DocumentSession session,
        FloatingController floating)
    {
        _session = session;
        Project = project;
        Undo = undo;
        Status = status;
        Tools = tools;
        // Both axes start at a grab radius of one dot.
        HandleGrabToleranceX = 1.0;
        HandleGrabToleranceY = 1.0;
        Floating = floating;
    }

    public Project Project { get; }

    public UndoStack Undo { get; }

    private int _primaryIndex;

    /// <summary>
    /// 編集に使う色のインデックス。変更時に通知する。
    /// </summary>
    public int PrimaryIndex
    {
        get => _primaryIndex;
        set
        {
            // Setting the same index again raises no event.
            if (_primaryIndex == value)
            {
                return;
            }
            _primaryIndex = value;
            _session.RaisePrimaryIndexChanged(value);
        }
    }

    /// <summary>
    /// 現在の編集面。
    /// </summary>
    public Pattern ActivePattern { get; set; } = null!;

    public IStatusReporter Status { get; }

    public ToolRegistry Tools { get; }

    /// <summary>
    /// ハンドル掴み判定の半径（ドット単位、横）。初期値は 1 ドット。
    /// </summary>
    public double HandleGrabToleranceX { get; set; }

    /// <summary>ハンドル掴み判定の半径（ドット単位、縦）。</summary>
    public double HandleGrabToleranceY { get; set; }

    /// <summary>
    /// 切り離し中のピクセル（Floating Bitmap）の制御窓口。
    /// </summary>
    public FloatingController Floating { get; }

    /// <summary>ツールが編集でピクセルを書き換えた直後に呼ぶ。キャンバスの再描画が走る。</summary>
    public void NotifyPixelsChanged(Guid layerId, RectI dirtyRect) => _session.RaisePixelsChanged(layerId, dirtyRect);

    public void NotifySelectionChanged() => _session.RaiseSelectionChanged();

    public void NotifyStructureChanged() => _session.RaiseStructureChanged();

    /// <summary>
    /// フローティング中コンテンツの表示更新を通知する。
    /// </summary>
    public void NotifyFloatingChanged() => _session.RaiseFloatingChanged();

    /// <summary>
    /// 選択範囲を、フローティング中コンテンツの変形後の外形に合わせる。
    /// 外形が選択範囲に追従しないコンテンツなら何もしない。
    /// </summary>
    public void SyncFloatingSelection()
    {
        FloatingContent? current = Floating.Current;
        // Only content whose outline tracks the selection changes the selection here.
        if (current is not { TracksSelection: true })
        {
            return;
        }

        RectI destination = current.GetDestinationBounds();
        RectI canvas = new RectI(0, 0, Project.Canvas.Width, Project.Canvas.Height);
        RectI clipped = destination.Intersect(canvas);
        // A partly off-canvas outline clips to a smaller size. For example, x = -2 and width 10
        // clips to width 8, which counts as off canvas.
        bool offCanvas = clipped.Width != destination.Width || clipped.Height != destination.Height;

        if (clipped.IsEmpty || offCanvas)
        {
            // キャンバスに収まらない外形は、選択範囲として確定できない。
            Project.Selection = null;
        }
        else if (current.Transform.ScaleX == 1 && current.Transform.ScaleY == 1 && current.Mask is { } textureMask)
        {
            // 等倍ならマスクが元ピクセルと 1:1 に対応しており、輪郭をそのまま保てる。
            Project.Selection = new BitmapSelection(destination, textureMask);
        }
        else
        {
            // 拡大・反転中はマスクが当たらないため、矩形で近似する。
            Project.Selection = new RectSelection(clipped);
        }
        // Raised on every branch, including when the selection was cleared.
        NotifySelectionChanged();
    }
}
