/*
 * Converts palettes between the domain Palette and its DTO, keeping entry order so that entry
 * indices and CanvasDefaultIndex stay valid after a round trip.
 */
using PSet.Core.Model;
using PSet.Formats.Dto;
namespace PSet.Formats.Conversion;
/// <summary>
/// パレット DTO とドメイン `Palette` の相互変換。
/// </summary>
public static class PaletteConverter
{
    /// <summary>ドメインをパレット DTO に変換する（全エントリとキャンバス既定インデックスを保存する）。</summary>
    public static PaletteDto ToDto(Palette palette)
    {
        // Colors are written with ToString and read back with RgbColorText.Parse, so both must use
        // the same text form.
        var entries = new List<PaletteEntryDto>(palette.Entries.Length);
        foreach (var entry in palette.Entries)
        {
            entries.Add(new PaletteEntryDto
            {
                Color = entry.Color.ToString(),
                Alpha = entry.Alpha,
                Transparent = entry.IsTransparent,
                ShowInPalette = entry.ShowInPalette,
                Note = entry.Note,
            });
        }
        return new PaletteDto
        {
            Id = palette.Id.ToString(),
            Name = palette.Name,
            Entries = entries,
            CanvasDefaultIndex = palette.CanvasDefaultIndex,
        };
    }

    /// <summary>パレット DTO をドメインに変換する。キャンバス既定インデックスが省略されていれば 255 とする。</summary>
    public static Palette FromDto(PaletteDto dto)
    {
        // The entry count comes from the DTO. Alpha and the default index are cast to byte, so
        // they are expected to lie in 0 to 255.
        var entries = new PaletteEntry[dto.Entries.Count];
        for (int i = 0; i < entries.Length; i++)
        {
            var entryDto = dto.Entries[i];
            entries[i] = new PaletteEntry
            {
                Color = RgbColorText.Parse(entryDto.Color),
                Alpha = (byte)entryDto.Alpha,
                IsTransparent = entryDto.Transparent,
                ShowInPalette = entryDto.ShowInPalette,
                Note = entryDto.Note,
            };
        }
        // Guid.Parse throws FormatException on a malformed id. PresetConverter.FromFileDto catches
        // that for inline palettes and turns it into a warning.
        return new Palette(entries)
        {
            Name = dto.Name,
            Id = Guid.Parse(dto.Id),
            CanvasDefaultIndex = (byte)dto.CanvasDefaultIndex.GetValueOrDefault(255),
        };
    }
}
