using System;
using PSet.Core.Imaging;

namespace PSet.Core.Services;

/// <summary>
/// CRT フィルター設定の値保持。
/// </summary>
public sealed class CrtFilterSettings
{
    /// <summary>
    /// ユーザープリセット枠の数。
    /// </summary>
    public const int UserPresetCount = 3;

    /// <summary>
    /// スキャンライン本数の基準となる縦ドット数を自動とすることを表す値。
    /// </summary>
    public const int AutoScanlineNativeHeight = 0;

    /// <summary>
    /// ToParameters does not read this flag, so callers decide whether the filter runs.
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// 現在のスライダー値。
    /// </summary>
    public CrtFilterValues Values { get; set; } = CrtFilterValues.Recommended;

    /// <summary>
    /// 解釈曲線にスムーズステップを使うか。
    /// </summary>
    public bool SmoothstepEnabled { get; set; } = true;

    // ユーザープリセット枠（弱・中・強）の現在値。容量は UserPresetCount。
    private readonly CrtFilterValues[] _userPresets = new[]
    {
        CrtFilterValues.Weak,
        CrtFilterValues.Medium,
        CrtFilterValues.Strong
    };

    /// <summary>
    /// プリセットに対応する数値を返す。OFF と推奨は固定のプリセット。
    /// </summary>
    public CrtFilterValues GetPreset(CrtPreset preset) => preset switch
    {
        CrtPreset.Off => CrtFilterValues.Off,
        CrtPreset.Recommended => CrtFilterValues.Recommended,
        CrtPreset.Weak => _userPresets[0],
        CrtPreset.Medium => _userPresets[1],
        CrtPreset.Strong => _userPresets[2],
        _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, null),
    };

    /// <summary>
    /// ユーザープリセット枠へ、値域に丸めた値を保存する。OFF と推奨へは保存できない。
    /// </summary>
    public void SavePreset(CrtPreset preset, CrtFilterValues values)
    {
        // Only the three user slots are writable. Off, Recommended or any other value throws.
        int slot = preset switch
        {
            CrtPreset.Weak => 0,
            CrtPreset.Medium => 1,
            CrtPreset.Strong => 2,
            _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, "OFFと推奨は固定のプリセットであり上書きできない。"),
        };
        // The values are stored clamped, so GetPreset later returns values within range for this
        // slot.
        _userPresets[slot] = values.Clamp();
    }

    /// <summary>
    /// スキャンライン本数の基準に使う縦ドット数の任意指定。1 未満なら画像の縦ドット数を使う。
    /// </summary>
    public int ScanlineNativeHeightOverride { get; set; }

    /// <summary>
    /// 任意値を優先し、無いときは画像の縦ドット数を返す。
    /// </summary>
    public double ResolveScanlineNativeHeight(int nativeHeight) =>
        ScanlineNativeHeightOverride >= 1
            ? ScanlineNativeHeightOverride
            : nativeHeight;

    /// <summary>
    /// 現在の設定からフィルターのパラメーターを組み立てる。
    /// </summary>
    public CrtFilterParameters ToParameters(int nativeHeight) =>
        new CrtFilterParameters(Values.Clamp(), SmoothstepEnabled, ResolveScanlineNativeHeight(nativeHeight));
}
