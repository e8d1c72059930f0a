/*
 * Holds the four effect strengths and five presets. CrtFilter turns each effect off when its value
 * is 0 or below, so Off disables all of them. Clamp limits each value to between 0 and its Max
 * constant; RenderJob reads the values as given, so callers clamp when the limits matter.
 */
namespace PSet.Core.Imaging;

// CRT 風フィルタの強度パラメータ。
public readonly record struct CrtFilterValues(double ScanlineStrength, double VignetteStrength, double AberrationPx, double CurvatureAmount)
{
    public const double MaxScanlineStrength = 1.0;
    public const double MaxVignetteStrength = 1.0;
    public const double MaxAberrationPx = 8.0;
    public const double MaxCurvatureAmount = 0.3;

    public static CrtFilterValues Off { get; } = new(0, 0, 0, 0);
    public static CrtFilterValues Recommended { get; } = new(0.36, 0.10, 0.35, 0.01);
    public static CrtFilterValues Weak { get; } = new(0.15, 0.10, 0.50, 0.03);
    public static CrtFilterValues Medium { get; } = new(0.30, 0.20, 1.00, 0.06);
    public static CrtFilterValues Strong { get; } = new(0.50, 0.35, 2.00, 0.10);

    public CrtFilterValues Clamp() => new(
        Math.Clamp(ScanlineStrength, 0, MaxScanlineStrength),
        Math.Clamp(VignetteStrength, 0, MaxVignetteStrength),
        Math.Clamp(AberrationPx, 0, MaxAberrationPx),
        Math.Clamp(CurvatureAmount, 0, MaxCurvatureAmount));
}
