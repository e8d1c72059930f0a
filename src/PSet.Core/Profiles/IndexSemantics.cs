namespace PSet.Core.Profiles;

/// <summary>PSet-HwProfile-v1 の indexSemantics に対応する内部表現（DOC-02 4.6.3）。</summary>
public sealed class IndexSemantics
{
    /// <summary>インデックス解釈の種類。</summary>
    public required IndexSemanticsType Type { get; init; }

    /// <summary>Explicit の場合に使用するビットプレーン構成。</summary>
    public IReadOnlyList<BitPlane> Planes { get; init; } = Array.Empty<BitPlane>();
}
