/*
 * Holds four CRT effect amounts as doubles, all zero unless set.
 */
namespace PSet.Formats.Dto;

public sealed class CrtFilterValuesDto
{
    public double ScanlineStrength { get; set; }

    public double VignetteStrength { get; set; }

    public double AberrationPx { get; set; }

    public double CurvatureAmount { get; set; }
}
