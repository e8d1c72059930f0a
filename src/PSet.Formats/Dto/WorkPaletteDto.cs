/*
 * Serializable list of work palette entries, each a colour string.
 */
namespace PSet.Formats.Dto;

/// <summary>
/// ワークパレット（32色。DOC-03 3.3）。
/// </summary>
public sealed class WorkPaletteDto
{
    public List<WorkPaletteEntryDto> Entries { get; set; } = new();
}
