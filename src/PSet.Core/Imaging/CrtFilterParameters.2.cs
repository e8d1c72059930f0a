namespace PSet.Core.Imaging;

/// <summary>
/// CRT 表現の実効パラメーター集合である。
/// <c>SmoothstepEnabled</c> は補間の平滑化を有効にし、
/// <c>ScanlineNativeHeight</c> は走査線の周期を決める高さである。
/// </summary>
public readonly record struct CrtFilterParameters(
    CrtFilterValues Values,
    bool SmoothstepEnabled,
    double ScanlineNativeHeight);
