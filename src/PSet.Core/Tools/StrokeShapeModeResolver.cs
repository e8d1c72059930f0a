/*
 * Maps held modifier keys to a stroke shape by testing fixed combinations in order, and the first
 * match wins. Ctrl with Shift gives Circle even when Alt is also held, Ctrl alone or with Alt
 * gives Ellipse, and Alt alone gives Free.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Tools;

/// <summary>修飾キーに対して StrokeShapeMode を決定する方針（表形式）。</summary>
internal static class StrokeShapeModeResolver
{
    public static StrokeShapeMode Resolve(ToolModifiers modifiers)
    {
        bool shift = modifiers.HasFlag(ToolModifiers.Shift);
        bool ctrl = modifiers.HasFlag(ToolModifiers.Ctrl);
        bool alt = modifiers.HasFlag(ToolModifiers.Alt);

        if (shift && ctrl) return StrokeShapeMode.Circle;
        if (ctrl) return StrokeShapeMode.Ellipse;
        if (shift && alt) return StrokeShapeMode.AxisLine;
        if (shift) return StrokeShapeMode.Line;
        return StrokeShapeMode.Free;
    }
}
