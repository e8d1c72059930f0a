namespace PSet.Formats.Dto;

/// <summary>
/// プリセットファイル（.psetpresets。DOC-03 §4.12）。
/// </summary>
public sealed class PresetsFileDto
{
    public string? DefaultPresetId { get; set; }

    public List<PresetDto> Presets { get; set; } = new();
}
