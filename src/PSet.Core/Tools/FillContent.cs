/*
 * What the fill tool writes: the primary index or the active pattern.
 */
namespace PSet.Core.Tools;

/// <summary>塗りつぶしの内容。</summary>
public enum FillContent
{
    PrimaryIndex,
    Pattern
}
