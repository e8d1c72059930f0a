using System;

namespace PSet.Core.Imaging;

/// <summary>
/// CRT 風表現の各調整値である。<see cref="Clamp"/> で各値を有効範囲へ収められる。
/// </summary>
public readonly record struct CrtFilterValues(
    double ScanlineStrength,
    double VignetteStrength,
    double AberrationPx,
    double CurvatureAmount)
{
    /// <summary>走査線の効果の最大（0.0〜1.0）。</summary>
    public const double MaxScanlineStrength = 1.0;

    /// <summary>ビネットの効果の最大（0.0〜1.0）。</summary>
    public const double MaxVignetteStrength = 1.0;

    /// <summary>色収差の幅の最大（表現入力のピクセル数）。</summary>
    public const double MaxAberrationPx = 8.0;

    /// <summary>CRT の曲率として扱う最大値。</summary>
    public const double MaxCurvatureAmount = 0.3;

    /// <summary>すべての CRT 効果を無効にした値。</summary>
    public static CrtFilterValues Off => new(0, 0, 0, 0);

    /// <summary>初期値としての推奨値。</summary>
    public static CrtFilterValues Recommended => new(0.36, 0.1, 0.35, 0.01);

    /// <summary>CRT 風表現 プリセットの弱値。</summary>
    public static CrtFilterValues Weak => new(0.15, 0.1, 0.5, 0.03);

    /// <summary>CRT 風表現 プリセットの中値。</summary>
    public static CrtFilterValues Medium => new(0.3, 0.2, 1.0, 0.06);

    /// <summary>CRT 風表現 プリセットの強値。</summary>
    public static CrtFilterValues Strong => new(0.5, 0.35, 2.0, 0.1);

    /// <summary>各値を有効範囲へ収めた新しい値を返す。</summary>
    public CrtFilterValues Clamp() => new(
        Math.Clamp(ScanlineStrength, 0, MaxScanlineStrength),
        Math.Clamp(VignetteStrength, 0, MaxVignetteStrength),
        Math.Clamp(AberrationPx, 0, MaxAberrationPx),
        Math.Clamp(CurvatureAmount, 0, MaxCurvatureAmount));
}
