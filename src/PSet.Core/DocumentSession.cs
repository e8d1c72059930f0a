/*
 * Holds the open Project and serves as a hub of change notifications: callers change something and
 * then call the matching Raise method, which invokes its event synchronously on the caller's
 * thread if anything has subscribed. PixelsChanged carries the layer id and the dirty rectangle.
 * The primary index and primary work events carry their new value, and the rest carry nothing.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core;

public sealed class DocumentSession
{
    /// <summary>
    /// The project is fixed for the lifetime of the session, because Project has no setter.
    /// </summary>
    public DocumentSession(Project project) => Project = project;

    public Project Project { get; }

    public event Action<Guid, RectI>? PixelsChanged;
    public event Action? PaletteChanged;
    public event Action? StructureChanged;
    public event Action? CompositionChanged;
    public event Action? CanvasChanged;
    public event Action? SelectionChanged;
    public event Action? FloatingChanged;
    public event Action<int>? PrimaryIndexChanged;
    public event Action<byte>? PrimaryWorkChanged;
    public event Action? FrameChanged;

    public void RaisePixelsChanged(Guid layerId, RectI dirtyRect) => PixelsChanged?.Invoke(layerId, dirtyRect);
    public void RaisePaletteChanged() => PaletteChanged?.Invoke();
    public void RaiseStructureChanged() => StructureChanged?.Invoke();
    public void RaiseCompositionChanged() => CompositionChanged?.Invoke();
    public void RaiseCanvasChanged() => CanvasChanged?.Invoke();
    public void RaiseSelectionChanged() => SelectionChanged?.Invoke();
    public void RaiseFloatingChanged() => FloatingChanged?.Invoke();
    public void RaisePrimaryIndexChanged(int index) => PrimaryIndexChanged?.Invoke(index);
    public void RaisePrimaryWorkChanged(byte work) => PrimaryWorkChanged?.Invoke(work);
    public void RaiseFrameChanged() => FrameChanged?.Invoke();
}
