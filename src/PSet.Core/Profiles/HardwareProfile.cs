namespace PSet.Core.Profiles;

/// <summary>PSet-HwProfile-v1 の型安全な内部表現（DOC-02 4.6.2）。</summary>
public sealed class HardwareProfile
{
    /// <summary>プロファイル ID。</summary>
    public required string Id { get; init; }

    /// <summary>表示名（日本語）。</summary>
    public required string Name { get; init; }

    /// <summary>表示名（英語・任意）。</summary>
    public string? NameEn { get; init; }

    /// <summary>説明文（日本語・任意）。</summary>
    public string? Description { get; init; }

    /// <summary>説明文（英語・任意）。</summary>
    public string? DescriptionEn { get; init; }

    /// <summary>インデックスから信号値への変換定義。</summary>
    public required IndexSemantics IndexSemantics { get; init; }
}
