/*
 * Holds its own list built from the tools passed in and finds a tool by Id with a linear search.
 * It returns the first match when Ids repeat, or null when none matches.
 */
namespace PSet.Core.Tools;

/// <summary>
/// 登録済みツール一覧。
/// </summary>
public sealed class ToolRegistry
{
    public ToolRegistry(IEnumerable<IEditTool> tools)
    {
        Tools = tools.ToList();
    }

    public IReadOnlyList<IEditTool> Tools { get; }

    /// <summary>ID からツールを逆引きする。存在しない ID なら null。</summary>
    public IEditTool? FindById(string id)
    {
        foreach (var tool in Tools)
        {
            if (tool.Id == id) return tool;
        }
        return null;
    }
}
