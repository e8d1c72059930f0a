namespace PSet.Core.Geometry;

/// <summary>
/// Placement of a reference layer or floating content on the canvas: an offset in dots and a scale
/// about the content's origin. Mutable, so tools change it in place and keep a Clone for undo.
/// </summary>
public sealed class Transform2D
{
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double ScaleX { get; set; } = 1.0;
    public double ScaleY { get; set; } = 1.0;

    public Transform2D Clone() => (Transform2D)MemberwiseClone();

    /// <summary>Canvas rectangle that content of width x height covers after this placement (mirroring keeps the size).</summary>
    public RectI GetDestinationBounds(int width, int height) => new(
        (int)Math.Round(OffsetX, MidpointRounding.AwayFromZero),
        (int)Math.Round(OffsetY, MidpointRounding.AwayFromZero),
        Math.Max(1, (int)Math.Round(width * Math.Abs(ScaleX), MidpointRounding.AwayFromZero)),
        Math.Max(1, (int)Math.Round(height * Math.Abs(ScaleY), MidpointRounding.AwayFromZero)));
}
