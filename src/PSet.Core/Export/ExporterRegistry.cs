/*
 * Copies the exporters into a list once at construction, so later changes to the source sequence
 * are not seen. FindById scans in order with ordinal, case-sensitive string equality, so with
 * duplicate ids the first one wins.
 */
namespace PSet.Core.Export;

/// <summary>
/// 登録済みExporterの検索を担う。
/// </summary>
public sealed class ExporterRegistry
{
    public ExporterRegistry(IEnumerable<IExporter> exporters)
    {
        Exporters = exporters.ToList();
    }

    public IReadOnlyList<IExporter> Exporters { get; }

    /// <summary>Exporter.Idで検索する。見つからなければnull。</summary>
    public IExporter? FindById(string id)
    {
        foreach (var exporter in Exporters)
        {
            if (exporter.Id == id)
            {
                return exporter;
            }
        }
        return null;
    }
}
