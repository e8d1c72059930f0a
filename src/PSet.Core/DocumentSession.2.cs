/*
 * Holds one Project for a session and exposes one change event per kind of edit. Each Raise method
 * forwards its arguments to the matching event and does nothing when no handler is attached. Code
 * that changes the project must call the matching Raise itself for listeners to learn of the
 * change.
 */
using System;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core;

/// <summary>
/// UI が保持するプロジェクト 1 件のセッション。
/// 変更通知は UI 非依存のまま発火する。
/// </summary>
public sealed class DocumentSession
{
    public DocumentSession(Project project)
    {
        // The project is set once here, because Project has only a getter.
        Project = project;
    }

    public Project Project { get; }

    /// <summary>
    /// Listeners receive the layer id and the dirty rectangle exactly as passed to
    /// RaisePixelsChanged.
    /// </summary>
    public event Action<Guid, RectI>? PixelsChanged;
    public event Action? PaletteChanged;
    public event Action? StructureChanged;
    public event Action? CanvasChanged;
    public event Action? SelectionChanged;
    public event Action? FloatingChanged;
    public event Action<int>? PrimaryIndexChanged;

    /// <summary>編集フレームまたは再生オプションの変更（タイムラインの選択フレーム外観）。</summary>
    public event Action? FrameChanged;

    public void RaisePixelsChanged(Guid layerId, RectI dirtyRect) => PixelsChanged?.Invoke(layerId, dirtyRect);
    public void RaisePaletteChanged() => PaletteChanged?.Invoke();
    public void RaiseStructureChanged() => StructureChanged?.Invoke();
    public void RaiseCanvasChanged() => CanvasChanged?.Invoke();
    public void RaiseSelectionChanged() => SelectionChanged?.Invoke();
    public void RaiseFloatingChanged() => FloatingChanged?.Invoke();
    public void RaisePrimaryIndexChanged(int index) => PrimaryIndexChanged?.Invoke(index);
    public void RaiseFrameChanged() => FrameChanged?.Invoke();
}
