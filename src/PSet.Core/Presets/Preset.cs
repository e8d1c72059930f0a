using PSet.Core.Model;

namespace PSet.Core.Presets;

/// <summary>キャンバス・ドット比・パレットをまとめた新規作成テンプレートを表す。</summary>
public sealed class Preset
{
    /// <summary>プリセットIDを取得・設定する。</summary>
    public required string Id { get; init; }

    /// <summary>表示名を取得・設定する。</summary>
    public required string Name { get; init; }

    /// <summary>キャンバス幅をドット単位で取得・設定する。</summary>
    public required int CanvasWidth { get; init; }

    /// <summary>キャンバス高さをドット単位で取得・設定する。</summary>
    public required int CanvasHeight { get; init; }

    /// <summary>ドット比を取得・設定する。</summary>
    public required DotAspect DotAspect { get; init; }

    /// <summary>パレットの供給元を取得・設定する。</summary>
    public required PresetPaletteSource Palette { get; init; }

    /// <summary>ガイドグリッドの横分割数を取得・設定する。</summary>
    public int GuideGridX { get; init; } = 8;

    /// <summary>ガイドグリッドの縦分割数を取得・設定する。</summary>
    public int GuideGridY { get; init; } = 8;
}
