namespace PSet.Formats.Dto;

public sealed class TransformDto
{
    public double OffsetX { get; set; }

    public double OffsetY { get; set; }

    /// <summary>
    /// Scales read as 1.0 when absent.
    /// </summary>
    public double ScaleX { get; set; } = 1.0;

    public double ScaleY { get; set; } = 1.0;
}
