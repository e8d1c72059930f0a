namespace PSet.Core.Imaging;

/// <summary>
/// 前段階拡大された画面を 1 画素 = 1 ドットへ戻した結果である。
/// <para>
/// <see cref="DroppedColumnCount"/> と <see cref="DroppedRowCount"/> は前段階拡大倍率で割り切れない
/// 端数として切り詰めた列数と行数である。
/// </para>
/// </summary>
public sealed class DotAspectReduction
{
    /// <summary>
    /// Tightly packed, Width * Height * bytesPerPixel bytes. Empty when Width or Height is 0.
    /// </summary>
    public required byte[] Pixels { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    /// <summary>
    /// Dots whose block held a pixel differing from its top-left pixel. It is 0 on the 1×1 path and
    /// for an empty result.
    /// </summary>
    public int MismatchedDotCount { get; init; }

    /// <summary>右端から切り詰めた列数（前段階拡大横で割り切れた場合は 0）。</summary>
    public int DroppedColumnCount { get; init; }

    /// <summary>下端から切り詰めた行数（前段階拡大縦で割り切れた場合は 0）。</summary>
    public int DroppedRowCount { get; init; }

    /// <summary>前段階拡大サイズで割れずに端が切り詰められたか（<c>DroppedColumnCount > 0 || DroppedRowCount > 0</c>）。</summary>
    public bool HasRemainder => DroppedColumnCount > 0 || DroppedRowCount > 0;
}
