/*
 * Maps each DotAspect to output pixels per dot and display scale; e.g. Wide15 writes 3×2 pixels
 * per dot and shows it 1.5 wide. Any other aspect, Square included, uses 1×1.
 */
using PSet.Core.Model;

namespace PSet.Core.Geometry;

/// <summary>ドット縦横比ごとの出力ピクセル数と表示倍率。</summary>
public readonly record struct AspectMetrics(int PixelPerDotX, int PixelPerDotY, double DisplayScaleX, double DisplayScaleY)
{
    public static AspectMetrics For(DotAspect aspect) => aspect switch
    {
        DotAspect.Tall => new AspectMetrics(1, 2, 1.0, 2.0),
        DotAspect.Wide15 => new AspectMetrics(3, 2, 1.5, 1.0),
        _ => new AspectMetrics(1, 1, 1.0, 1.0),
    };
}
