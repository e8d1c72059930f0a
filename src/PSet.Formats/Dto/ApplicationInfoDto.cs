namespace PSet.Formats.Dto;

/// <summary>
/// アプリケーション情報。本体仕様書 4.9.3 / DOC-02 7.3.1 の application.name/version 対応（manifest.json、DOC-03 3.9 §2.1）
/// </summary>
public sealed class ApplicationInfoDto
{
    /// <summary>
    /// Both fields stay empty strings unless they are set.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}
