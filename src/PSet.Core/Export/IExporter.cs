/*
 * Contract for one export format: an availability check, default options, then writing to a path,
 * with each format supplying its own options type.
 */
namespace PSet.Core.Export;

/// <summary>書き出し形式ごとの出力口。ExporterRegistry が Id で引く。</summary>
public interface IExporter
{
    string Id { get; }

    string DisplayName { get; }

    /// <summary>保存ダイアログのフィルター文字列。</summary>
    string FileFilter { get; }

    ExportAvailability CheckAvailability(ExportContext ctx);

    IExportOptions CreateDefaultOptions(ExportContext ctx);

    void Export(ExportContext ctx, IExportOptions options, string outputPath);
}

/// <summary>書き出し形式ごとのオプションの目印。</summary>
public interface IExportOptions
{
}
