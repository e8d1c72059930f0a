/*
 * Shapes a hardware profile JSON file. It holds a schema version that defaults to 1, an
 * identifier, a display name, an optional description and the index semantics.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

/// <summary>
/// ハードウェア・プロファイル（DOC-02 6.3.1 / 7.4.1）
/// </summary>
public sealed class HardwareProfileDto
{
    public int SchemaVersion { get; set; } = 1;

    public string Id { get; set; } = string.Empty;

    /// <summary>表示名（プロファイル選択ダイアログ・プロファイル名入力ダイアログ複製・作り直し、SPEC 3.2.1.a）。</summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public ProfileIndexSemanticsDto IndexSemantics { get; set; } = new();
}
