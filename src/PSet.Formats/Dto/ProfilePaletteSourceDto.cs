namespace PSet.Formats.Dto;

/// <summary>
/// 旧形式の kind: "profile"。Its contents are not read; the loader maps it to the standard palette
/// file.
/// </summary>
public sealed class ProfilePaletteSourceDto : PresetPaletteSourceDto
{
}
