namespace PSet.Formats.Dto;

public sealed class InlinePaletteSourceDto : PresetPaletteSourceDto
{
    public PaletteDto Palette { get; set; } = new();
}
