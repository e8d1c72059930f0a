using System.Collections.ObjectModel;

namespace PSet.Core.Model;

/// <summary>プロジェクトに紐づくパターン登録バッファ（DOC-02 3.2 / 3.8.2）。</summary>
public sealed class PatternLibrary
{
    /// <summary>登録済みのパターンを保持するリスト。</summary>
    public ObservableCollection<Pattern> Patterns { get; } = new();
}
