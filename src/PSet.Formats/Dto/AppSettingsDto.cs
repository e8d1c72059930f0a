/*
 * Defines the JSON shape of the application settings. Each property initializer supplies the value
 * used when a key is missing from the file, because System.Text.Json leaves unset properties at
 * their constructed values.
 */
using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

/// <summary>
/// アプリケーション設定（用途ディレクトリ（DOC-02 11.2）に置く設定ファイル。DOC-03 3.1）
/// </summary>
public sealed class AppSettingsDto
{
    public int SchemaVersion { get; set; } = 1;

    public int UndoLimit { get; set; } = 100;

    /// <summary>"auto" / "ja" / "en"。不明な値は自動で解釈する。</summary>
    public string Language { get; set; } = "auto";

    public int DefaultBrushSize { get; set; } = 1;

    public int DefaultEraserSize { get; set; } = 1;

    /// <summary>
    /// Stored as a plain string rather than an enum, so any text round-trips here unchecked; the
    /// default is Four.
    /// </summary>
    public string? FillNeighborMode { get; set; } = "Four";

    public bool ShowDotGridByDefault { get; set; } = true;

    public PreviewBackgroundDto PreviewBackground { get; set; } = new();

    public CanvasBackgroundDto CanvasBackground { get; set; } = new();

    public bool WarnOnLargeReferenceImages { get; set; } = true;

    public CrtFilterDto? CrtFilter { get; set; }

    public ToolStateDto? ToolState { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so a file without this key still yields a usable
    /// list.
    /// </summary>
    public List<string> RecentFiles { get; set; } = new();

    /// <summary>null/欠落のとき型の既定（DOC-03 3.1.3、Zoom2=Ctrl+E等）で解釈する（5.2.2 同義）。</summary>
    public Dictionary<string, string>? ShortcutOverrides { get; set; } = new();
}
