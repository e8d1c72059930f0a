/*
 * Names the three colour channels R, G and B in order.
 */
namespace PSet.Core.Profiles;

public enum RgbChannel
{
    R,
    G,
    B,
}
