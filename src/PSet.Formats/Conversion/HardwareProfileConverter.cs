/*
 * Turns a hardware profile file's DTO into a HardwareProfile. The semantics type and each plane's
 * channel are enum member names, read with Enum.Parse, which throws ArgumentException on unknown
 * text; the repository turns that into a warning for the file.
 */
using PSet.Core.Profiles;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>ハードウェア・プロファイル（DOC-02 6.3.1 / 7.4.1）のDTO変換。</summary>
public static class HardwareProfileConverter
{
    public static HardwareProfile FromDto(HardwareProfileDto dto)
    {
        var planes = new List<BitPlane>(dto.IndexSemantics.Planes.Count);
        foreach (BitPlaneDto plane in dto.IndexSemantics.Planes)
        {
            planes.Add(new BitPlane(Enum.Parse<RgbChannel>(plane.Channel), plane.Bit));
        }
        return new HardwareProfile
        {
            Id = dto.Id,
            Name = dto.Name,
            Description = dto.Description,
            IndexSemantics = new IndexSemantics
            {
                Type = Enum.Parse<IndexSemanticsType>(dto.IndexSemantics.Type),
                Planes = planes
            }
        };
    }
}
