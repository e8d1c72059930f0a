namespace PSet.Core.Geometry;

/// <summary>A dot position on the canvas in integer dot coordinates.</summary>
public readonly record struct PointI(int X, int Y);
