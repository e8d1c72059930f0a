/*
 * Converts the working palette's colors to DTO text and writes loaded colors back into an existing
 * WorkPalette in place, reporting a wrong entry count as a warning instead of failing.
 */
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// ワークパレット（<see cref="WorkPalette"/>）のDTO変換（DOC-03 §3.3）。
/// </summary>
public static class WorkPaletteConverter
{
    public static WorkPaletteDto ToDto(WorkPalette workPalette)
    {
        // One DTO entry per palette entry, in order, each color written as its ToString text.
        List<WorkPaletteEntryDto> entries = new(workPalette.Entries.Length);
        foreach (WorkPaletteEntry entry in workPalette.Entries)
        {
            entries.Add(new WorkPaletteEntryDto { Color = entry.Color.ToString() });
        }
        return new WorkPaletteDto { Entries = entries };
    }

    /// <summary>
    /// DTOの色を <paramref name="target"/> へ書き込む。件数が32件と一致しない場合は警告を出し、
    /// 超過分は捨てる。
    /// </summary>
    public static void ApplyTo(WorkPalette target, WorkPaletteDto? dto, List<string> warnings)
    {
        // A missing workPalette section leaves the target untouched and adds no warning.
        if (dto is null)
        {
            return;
        }

        if (dto.Entries.Count != WorkPalette.EntryCount)
        {
            warnings.Add(
                $"workPalette.entries の件数（{dto.Entries.Count}）が{WorkPalette.EntryCount}件と一致しないため、"
                + "不足分は初期色で補い超過分は捨てました（DOC-03 3.9）。");
        }

        // With 30 entries, indexes 0–29 are filled and 30 and 31 keep their current colors; with
        // 40 entries, 0–31 are filled and the other 8 are ignored. The target must hold at least
        // 32 entries.
        int count = Math.Min(dto.Entries.Count, WorkPalette.EntryCount);
        for (int i = 0; i < count; i++)
        {
            // A bad color throws in the middle of the loop, after the earlier entries have already
            // been replaced.
            target.Entries[i].Color = RgbColorText.Parse(dto.Entries[i].Color);
        }
    }
}
