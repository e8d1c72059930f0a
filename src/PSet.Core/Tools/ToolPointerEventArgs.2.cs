namespace PSet.Core.Tools;

public enum ToolButton
{
    Left,
    Right,
    Middle
}
