using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Mutation side of a command: the project plus change notifications routed to the owning
/// <see cref="DocumentSession"/> (DOC-02 9.7.4 / 16.4 — commands never touch UI objects).
/// </summary>
public sealed class EditContext
{
    private readonly DocumentSession _session;

    public EditContext(DocumentSession session)
    {
        _session = session;
    }

    /// <summary>
    /// The project is read through the session on every access, so commands see whichever project
    /// the session currently holds.
    /// </summary>
    public Project Project => _session.Project;

    public void NotifyPixelsChanged(Guid layerId, RectI dirtyRect) => _session.RaisePixelsChanged(layerId, dirtyRect);

    public void NotifyPaletteChanged() => _session.RaisePaletteChanged();

    public void NotifyStructureChanged() => _session.RaiseStructureChanged();

    public void NotifyCanvasChanged() => _session.RaiseCanvasChanged();

    public void NotifySelectionChanged() => _session.RaiseSelectionChanged();

    public void NotifyFrameChanged() => _session.RaiseFrameChanged();
}
