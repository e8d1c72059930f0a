/*
 * Where the eyedropper picks from: the active layer's cel or the edit composite of the layers.
 */
namespace PSet.Core.Tools;

/// <summary>スポイトの取得元。</summary>
public enum EyedropperSource
{
    ActiveLayer,
    Composite
}
