/*
 * Adds a file path to the preset palette source shape.
 */
namespace PSet.Formats.Dto;

public sealed class FilePaletteSourceDto : PresetPaletteSourceDto
{
    public string Path { get; set; } = string.Empty;
}
