/*
 * Wraps a rectangle as a selection mask, delegating bounds, emptiness and hit testing to RectI.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Selection;

public sealed class RectSelection : ISelectionMask
{
    public RectSelection(RectI rect)
    {
        Rect = rect;
    }

    public RectI Rect { get; }

    public RectI Bounds => Rect;

    public bool IsEmpty => Rect.IsEmpty;

    public bool Contains(int dx, int dy) => Rect.Contains(dx, dy);
}
