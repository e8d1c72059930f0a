/*
 * Gives commands the session's project, read through the session on every access, and forwards
 * each Notify call to the matching session raise method.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// The document a command mutates: the project itself (layers, cels, palette, canvas, selection,
/// animation) plus the <see cref="DocumentSession"/> whose <c>Raise*</c> methods the command fires
/// after mutating, so listeners refresh with a correct dirty rect/kind.
/// </summary>
public sealed class EditContext
{
    private readonly DocumentSession _session;

    public EditContext(DocumentSession session)
    {
        _session = session;
    }

    public Project Project => _session.Project;

    /// <summary>
    /// The rect is passed through unchanged, so the caller decides how much of the layer listeners
    /// redraw.
    /// </summary>
    public void NotifyPixelsChanged(Guid layerId, RectI dirtyRect) => _session.RaisePixelsChanged(layerId, dirtyRect);

    public void NotifyPaletteChanged() => _session.RaisePaletteChanged();

    public void NotifyStructureChanged() => _session.RaiseStructureChanged();

    public void NotifyCanvasChanged() => _session.RaiseCanvasChanged();

    public void NotifySelectionChanged() => _session.RaiseSelectionChanged();

    public void NotifyFrameChanged() => _session.RaiseFrameChanged();
}
