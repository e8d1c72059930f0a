using PSet.Core.Geometry;

namespace PSet.Core.Tools;

public enum ToolButton
{
    Left,
    Right,
    Middle
}

public readonly struct ToolPointerEventArgs
{
    public ToolPointerEventArgs(PointI dot, bool isInsideCanvas, ToolModifiers modifiers, ToolButton button)
    {
        Dot = dot;
        IsInsideCanvas = isInsideCanvas;
        Modifiers = modifiers;
        Button = button;
    }

    /// <summary>ドット座標。</summary>
    public PointI Dot { get; }

    /// <summary>
    /// RectSelectTool checks this only on press. Later moves outside the canvas still update its
    /// drag.
    /// </summary>
    public bool IsInsideCanvas { get; }

    public ToolModifiers Modifiers { get; }

    public ToolButton Button { get; }
}
