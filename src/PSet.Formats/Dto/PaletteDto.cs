namespace PSet.Formats.Dto;

/// <summary>
/// パレット（.psetpal / manifest.json の palette。DOC-03 3.3）。
/// </summary>
public sealed class PaletteDto
{
    public int SchemaVersion { get; set; } = 1;

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? NameEn { get; set; }

    /// <summary>
    /// Entries in index order; a palette holds 256 of them.
    /// </summary>
    public List<PaletteEntryDto> Entries { get; set; } = new();

    /// <summary>欠落のとき255で解釈する。</summary>
    public int? CanvasDefaultIndex { get; set; }
}
