using System.Collections.ObjectModel;

namespace PSet.Core.Presets;

/// <summary>プリセットの一覧と既定プリセットIDを保持する（UX-03）。</summary>
public sealed class PresetCollection
{
    /// <summary>プリセット一覧を取得する。</summary>
    public ObservableCollection<Preset> Presets { get; } = new();

    /// <summary>既定プリセットのIDを取得・設定する。</summary>
    public string? DefaultPresetId { get; set; }
}
