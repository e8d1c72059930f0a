namespace PSet.Core.Imaging;

// CrtFilter.Render に渡す描画パラメータ。ScanlineNativeHeight はスキャンラインの正弦に掛ける原画(ネイティブ)の高さ。
public readonly record struct CrtFilterParameters(CrtFilterValues Values, bool SmoothstepEnabled, double ScanlineNativeHeight);
