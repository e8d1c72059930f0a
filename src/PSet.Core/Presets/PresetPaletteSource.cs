using PSet.Core.Model;

namespace PSet.Core.Presets;

/// <summary>プリセットのパレットの供給元を表す（FMT-02）。</summary>
public abstract class PresetPaletteSource
{
}

/// <summary>外部ファイルを参照するパレット供給元。</summary>
public sealed class FilePaletteSource : PresetPaletteSource
{
    /// <summary>参照するファイルのパスを取得・設定する。</summary>
    public required string Path { get; init; }
}

/// <summary>プリセット定義に直接含めるパレット定義。</summary>
public sealed class InlinePaletteSource : PresetPaletteSource
{
    /// <summary>定義済みパレットを取得・設定する。</summary>
    public required Palette Palette { get; init; }
}
