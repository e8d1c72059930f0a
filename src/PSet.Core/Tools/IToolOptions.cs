/*
 * Marker for a tool's options object; callers test for the concrete type (e.g. PaintToolOptions).
 */
namespace PSet.Core.Tools;

/// <summary>ツールオプションの目印。</summary>
public interface IToolOptions
{
}
