/*
 * Maps a palette and its entries to a DTO and back, keeping entry order so that pixel indexes
 * refer to the same entries after loading.
 */
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// パレットの変換ペアー（DOC-03 3.3 / 4.1）。
/// </summary>
public static class PaletteConverter
{
    /// <summary>
    /// Each colour is stored as the text its ToString yields, and FromDto reads it back with
    /// RgbColorText.Parse.
    /// </summary>
    public static PaletteDto ToDto(Palette palette)
    {
        var entries = new List<PaletteEntryDto>(palette.Entries.Length);
        foreach (PaletteEntry entry in palette.Entries)
        {
            entries.Add(new PaletteEntryDto
            {
                Color = entry.Color.ToString(),
                Alpha = entry.Alpha,
                Transparent = entry.IsTransparent,
                ShowInPalette = entry.ShowInPalette,
                Note = entry.Note
            });
        }
        return new PaletteDto
        {
            Id = palette.Id.ToString(),
            Name = palette.Name,
            NameEn = palette.NameEn,
            Entries = entries,
            CanvasDefaultIndex = palette.CanvasDefaultIndex
        };
    }

    /// <summary>
    /// A blank or whitespace NameEn becomes null, and a missing CanvasDefaultIndex becomes 255. An
    /// invalid id makes Guid.Parse throw a FormatException.
    /// </summary>
    public static Palette FromDto(PaletteDto dto)
    {
        var entries = new PaletteEntry[dto.Entries.Count];
        for (int i = 0; i < entries.Length; i++)
        {
            PaletteEntryDto e = dto.Entries[i];
            entries[i] = new PaletteEntry
            {
                Color = RgbColorText.Parse(e.Color),
                Alpha = (byte)e.Alpha,
                IsTransparent = e.Transparent,
                ShowInPalette = e.ShowInPalette,
                Note = e.Note
            };
        }
        return new Palette(entries)
        {
            Name = dto.Name,
            NameEn = string.IsNullOrWhiteSpace(dto.NameEn) ? null : dto.NameEn,
            Id = Guid.Parse(dto.Id),
            CanvasDefaultIndex = (byte)(dto.CanvasDefaultIndex ?? 255)
        };
    }
}
