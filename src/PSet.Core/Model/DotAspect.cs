/*
 * Three dot aspect ratios: Square, Tall and Wide15, in that order.
 */
namespace PSet.Core.Model;

/// <summary>ドットの縦横比。</summary>
public enum DotAspect
{
    Square,
    Tall,
    Wide15,
}
