/*
 * Stores the canvas width and height, both zero until set or read from JSON.
 */
namespace PSet.Formats.Dto;

public sealed class CanvasDto
{
    public int Width { get; set; }

    public int Height { get; set; }
}
