namespace PSet.Formats.Dto;

/// <summary>
/// プロファイルの indexSemantics（DOC-02 4.6.3）。
/// </summary>
public sealed class ProfileIndexSemanticsDto
{
    /// <summary>
    /// The IndexSemanticsType member name.
    /// </summary>
    public string Type { get; set; } = string.Empty;

    public List<BitPlaneDto> Planes { get; set; } = new();
}
