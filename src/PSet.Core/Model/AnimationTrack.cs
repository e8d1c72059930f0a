namespace PSet.Core.Model;

/// <summary>フレームの再生順を定義するアニメーショントラック。</summary>
public sealed class AnimationTrack
{
    /// <summary>トラック固有のフレームレート。null の場合はプロジェクトの値を用いる。</summary>
    public double? Fps { get; set; }

    /// <summary>一意な識別子。</summary>
    public Guid Id { get; internal set; } = Guid.NewGuid();

    /// <summary>表示名。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>再生するフレーム番号の並び。</summary>
    public IList<int> FrameSequence { get; } = new List<int>();

    /// <summary>ループ再生するかどうか。</summary>
    public bool Loop { get; set; } = true;
}
