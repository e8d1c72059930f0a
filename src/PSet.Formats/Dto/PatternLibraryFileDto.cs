namespace PSet.Formats.Dto;

/// <summary>
/// パターンライブラリのファイル（.psetpat。DOC-03 3.5）。
/// </summary>
public sealed class PatternLibraryFileDto
{
    public string Name { get; set; } = string.Empty;

    public List<PatternDto> Patterns { get; set; } = new();
}
