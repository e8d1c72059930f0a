/*
 * Pairs an RGB channel with a bit position, naming one bit that an index value maps to; the
 * constructor stores both values as given, without range checks.
 */
namespace PSet.Core.Profiles;

/// <summary>プロファイルにおける1インデックスあたりのビット位置を表す。</summary>
public readonly struct BitPlane
{
    /// <summary>チャンネルとビット位置を指定して初期化する。</summary>
    /// <param name="channel">チャンネル。</param>
    /// <param name="bit">ビット位置（0=LSB、7=MSB）。</param>
    public BitPlane(RgbChannel channel, int bit)
    {
        Channel = channel;
        Bit = bit;
    }

    /// <summary>チャンネル。</summary>
    public RgbChannel Channel { get; }

    /// <summary>ビット位置（0=LSB、7=MSB）。</summary>
    public int Bit { get; }
}
