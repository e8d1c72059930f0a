namespace PSet.Core.Tools;

/// <summary>
/// 押されている修飾キーの組み合わせから、ストロークの図形モードを決める。
/// </summary>
internal static class StrokeShapeModeResolver
{
    public static StrokeShapeMode Resolve(ToolModifiers modifiers)
    {
        bool shift = modifiers.HasFlag(ToolModifiers.Shift);
        bool ctrl = modifiers.HasFlag(ToolModifiers.Ctrl);
        bool alt = modifiers.HasFlag(ToolModifiers.Alt);

        // Order matters here. Shift+Ctrl is tested before Ctrl alone, and Ctrl wins over Alt. Alt
        // without Shift falls through to Free.
        if (shift && ctrl)
        {
            return StrokeShapeMode.Circle;
        }
        if (ctrl)
        {
            return StrokeShapeMode.Ellipse;
        }
        if (shift && alt)
        {
            return StrokeShapeMode.AxisLine;
        }
        if (shift)
        {
            return StrokeShapeMode.Line;
        }
        return StrokeShapeMode.Free;
    }
}
