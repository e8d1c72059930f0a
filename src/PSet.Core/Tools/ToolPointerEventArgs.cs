/*
 * Carries one pointer event from the input layer to a tool: the dot position, whether it lies on
 * the canvas, the held modifiers and the button. The struct is immutable and set once in the
 * constructor.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Tools;

/// <summary>入力層からツールへ渡すポインタイベント。</summary>
public readonly struct ToolPointerEventArgs
{
    public ToolPointerEventArgs(PointI dot, bool isInsideCanvas, ToolModifiers modifiers, ToolButton button)
    {
        Dot = dot;
        IsInsideCanvas = isInsideCanvas;
        Modifiers = modifiers;
        Button = button;
    }

    /// <summary>変換済みのドットキャンバス座標。</summary>
    public PointI Dot { get; }

    /// <summary>キャンバス内なら true。</summary>
    public bool IsInsideCanvas { get; }

    public ToolModifiers Modifiers { get; }

    public ToolButton Button { get; }
}
