namespace PSet.Core.Geometry;

/// <summary>A size in whole dots.</summary>
public readonly record struct SizeI(int Width, int Height);
