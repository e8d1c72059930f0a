/*
 * Selects what a composite render is for: editing, preview or output.
 */
namespace PSet.Core.Composite;

/// <summary>合成の用途。Export では参照レイヤーを描かない。</summary>
public enum RenderMode
{
    Edit,
    Preview,
    Export,
}
