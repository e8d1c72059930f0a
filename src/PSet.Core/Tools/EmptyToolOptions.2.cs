/*
 * Shared options object for tools without settings; the private constructor allows only Instance.
 */
namespace PSet.Core.Tools;

/// <summary>オプションのないツール用の空オブジェクト。</summary>
public sealed class EmptyToolOptions : IToolOptions
{
    public static readonly EmptyToolOptions Instance = new();
    private EmptyToolOptions() { }
}
