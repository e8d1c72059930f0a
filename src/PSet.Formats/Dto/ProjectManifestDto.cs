using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

/// <summary>
/// .pset の manifest.json（DOC-03 3.2〜3.8）。Layer pixels and reference images are not embedded
/// here; cels and reference layers name their binary entries.
/// </summary>
public sealed class ProjectManifestDto
{
    public int FormatVersion { get; set; }

    public ApplicationInfoDto Application { get; set; } = new();

    public DateTimeOffset SavedAt { get; set; }

    public CanvasDto Canvas { get; set; } = new();

    /// <summary>
    /// The DotAspect member name.
    /// </summary>
    public string DotAspect { get; set; } = string.Empty;

    public AnimationInfoDto Animation { get; set; } = new();

    /// <summary>欠落のときパレット側の値（それも無ければ255）で解釈する。</summary>
    public int? CanvasDefaultIndex { get; set; }

    public PaletteDto Palette { get; set; } = new();

    /// <summary>null は「出力プロファイルなし」。</summary>
    public string? OutputProfileId { get; set; }

    /// <summary>欠落のとき既定のワークパレットのまま読み込む。</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkPaletteDto? WorkPalette { get; set; }

    public List<LayerNodeDto> Layers { get; set; } = new();

    public List<PatternDto> Patterns { get; set; } = new();

    public ViewStateDto ViewState { get; set; } = new();

    /// <summary>
    /// An empty string means no active layer.
    /// </summary>
    public string ActiveLayerId { get; set; } = string.Empty;
}
