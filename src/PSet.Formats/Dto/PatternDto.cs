namespace PSet.Formats.Dto;

/// <summary>
/// パターン（DOC-03 3.3）。Pixels holds one palette index per dot as Base64Url text.
/// </summary>
public sealed class PatternDto
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }

    public string Pixels { get; set; } = string.Empty;
}
