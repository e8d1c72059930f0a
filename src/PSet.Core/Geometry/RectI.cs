namespace PSet.Core.Geometry;

/// <summary>
/// An integer rectangle in dot coordinates. Right and Bottom are exclusive; a rectangle with no
/// area is empty, and Union treats an empty side as absent.
/// </summary>
public readonly record struct RectI(int X, int Y, int Width, int Height)
{
    public static RectI Empty => default;

    public int Left => X;
    public int Top => Y;
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(int x, int y) => x >= X && y >= Y && x < Right && y < Bottom;

    public bool Contains(PointI point) => Contains(point.X, point.Y);

    public RectI Intersect(RectI other)
    {
        int left = Math.Max(Left, other.Left);
        int top = Math.Max(Top, other.Top);
        int right = Math.Min(Right, other.Right);
        int bottom = Math.Min(Bottom, other.Bottom);
        return right <= left || bottom <= top ? Empty : new RectI(left, top, right - left, bottom - top);
    }

    public RectI Union(RectI other)
    {
        if (IsEmpty)
        {
            return other;
        }

        if (other.IsEmpty)
        {
            return this;
        }

        int left = Math.Min(Left, other.Left);
        int top = Math.Min(Top, other.Top);
        return new RectI(left, top, Math.Max(Right, other.Right) - left, Math.Max(Bottom, other.Bottom) - top);
    }
}
