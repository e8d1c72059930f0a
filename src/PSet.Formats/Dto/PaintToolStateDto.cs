namespace PSet.Formats.Dto;

public sealed class PaintToolStateDto
{
    public int Size { get; set; } = 1;

    public bool RestrictOverwrite { get; set; }

    public int OverwriteTargetIndex { get; set; }

    public bool PixelPerfect { get; set; } = true;
}
