/*
 * The two axes along which content can be flipped.
 */
namespace PSet.Core.Editing;

public enum FlipDirection
{
    Horizontal,
    Vertical,
}
