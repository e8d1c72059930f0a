using PSet.Core.Model;

namespace PSet.Core.Imaging;

/// <summary>取り込む色からパレット上の近似先への対応である。</summary>
public readonly record struct DotImportColorMapping(
    Rgb24 Source,
    byte Index,
    int SquaredDistance,
    int PixelCount)
{
    /// <summary>近似先が元の色と同じか。</summary>
    public bool IsExactMatch => SquaredDistance == 0;
}
