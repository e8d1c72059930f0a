/*
 * Cursor a tool asks the view to show over the canvas.
 */
namespace PSet.Core.Tools;

/// <summary>ツールが表示するカーソル。</summary>
public enum ToolCursor
{
    Crosshair,
    Hand,
    Move,
    Eyedropper,
    Bucket,
    ResizeHandle
}
