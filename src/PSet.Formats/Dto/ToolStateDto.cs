namespace PSet.Formats.Dto;

/// <summary>
/// ツールごとの状態（settings.json の toolState）。Missing sections read as defaults.
/// </summary>
public sealed class ToolStateDto
{
    public PaintToolStateDto Brush { get; set; } = new();

    public PaintToolStateDto Eraser { get; set; } = new();

    public PaintToolStateDto PatternStamp { get; set; } = new();

    public FillToolStateDto Fill { get; set; } = new();

    public EyedropperToolStateDto Eyedropper { get; set; } = new();
}
