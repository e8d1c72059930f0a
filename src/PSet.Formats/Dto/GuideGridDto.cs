/*
 * Gives the guide grid's X and Y values, both 8 by default.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

public sealed class GuideGridDto
{
    public int X { get; set; } = 8;

    public int Y { get; set; } = 8;
}
