/*
 * Selects one bit of one channel; the defaults are channel R, bit 0.
 */
namespace PSet.Formats.Dto;

public sealed class BitPlaneDto
{
    public string Channel { get; set; } = "R";

    public int Bit { get; set; }
}
