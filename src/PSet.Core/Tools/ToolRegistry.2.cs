using System.Collections.Generic;
using System.Linq;

namespace PSet.Core.Tools;

/// <summary>
/// ツールの登録窓口。単一の全ツール一覧から ID で引く。
/// </summary>
public sealed class ToolRegistry
{
    public ToolRegistry(IEnumerable<IEditTool> tools)
    {
        // The tools are listed once here, and later changes to the passed sequence are not seen.
        Tools = tools.ToList();
    }

    public IReadOnlyList<IEditTool> Tools { get; }

    /// <summary>
    /// The first tool with a matching id wins. Returns null when there is none.
    /// </summary>
    public IEditTool? FindById(string id)
    {
        foreach (IEditTool tool in Tools)
        {
            if (tool.Id == id)
            {
                return tool;
            }
        }
        return null;
    }
}
