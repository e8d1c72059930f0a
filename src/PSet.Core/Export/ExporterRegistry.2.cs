namespace PSet.Core.Export;

/// <summary>
/// Holds the exporters available to export orchestration. The registry is open:
/// register additional <see cref="IExporter"/> implementations before export starts
/// without modifying orchestration code (53-§8.3, FR-EXP-03).
/// </summary>
public sealed class ExporterRegistry
{
    public IReadOnlyList<IExporter> Exporters { get; }

    public ExporterRegistry(IEnumerable<IExporter> exporters)
    {
        // The sequence is enumerated once and copied, so later changes to the source collection
        // are not seen.
        Exporters = exporters.ToList();
    }

    /// <summary>
    /// If ids collide, the first registered exporter wins; returns null when none matches.
    /// </summary>
    public IExporter? FindById(string id) => Exporters.FirstOrDefault(e => e.Id == id);
}
