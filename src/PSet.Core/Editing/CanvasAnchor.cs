/*
 * Nine anchor positions, a 3×3 grid from top-left to bottom-right.
 */
namespace PSet.Core.Editing;

/// <summary>キャンバスサイズ変更時の基準位置。</summary>
public enum CanvasAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}
