/*
 * Part of the transform frame under the pointer: one of the eight resize handles, the inside
 * (move) or nothing.
 */
namespace PSet.Core.Tools;

/// <summary>変形枠のハンドル。</summary>
public enum TransformHandle
{
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    Move
}
