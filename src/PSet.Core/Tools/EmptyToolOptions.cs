/*
 * Shared options object for tools without options; the private constructor keeps Instance the only
 * one.
 */
namespace PSet.Core.Tools;

public sealed class EmptyToolOptions : IToolOptions
{
    public static readonly EmptyToolOptions Instance = new();

    private EmptyToolOptions()
    {
    }
}
