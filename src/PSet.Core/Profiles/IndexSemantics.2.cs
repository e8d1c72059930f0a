/*
 * Pairs an index semantics type with an ordered list of bit planes, each naming a channel and a
 * bit number.
 */
namespace PSet.Core.Profiles;

public readonly struct BitPlane
{
    public BitPlane(RgbChannel channel, int bit)
    {
        Channel = channel;
        Bit = bit;
    }

    public RgbChannel Channel { get; }

    public int Bit { get; }
}

public sealed class IndexSemantics
{
    public required IndexSemanticsType Type { get; init; }

    /// <summary>
    /// Defaults to an empty array when not initialized.
    /// </summary>
    public IReadOnlyList<BitPlane> Planes { get; init; } = Array.Empty<BitPlane>();
}
