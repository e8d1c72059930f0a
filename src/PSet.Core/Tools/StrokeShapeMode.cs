/*
 * Shape a paint stroke draws, chosen from the held modifiers by StrokeShapeModeResolver.
 */
namespace PSet.Core.Tools;

/// <summary>ストロークの図形モード。</summary>
public enum StrokeShapeMode
{
    Free,
    Line,
    AxisLine,
    Ellipse,
    Circle
}
