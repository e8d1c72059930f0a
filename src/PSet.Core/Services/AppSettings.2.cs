using PSet.Core.Tools;
using System.Collections.ObjectModel;
namespace PSet.Core.Services;

/// <summary>
/// アプリ全体の永続設定。
/// UI 状態（ウィンドウ配置・パネル幅など）は <see cref="LayoutSettings"/> に分離している。
/// </summary>
public sealed class AppSettings
{
    public const int MaxRecentFiles = 10;

    public int UndoLimit { get; set; } = 100;

    public int DefaultBrushSize { get; set; } = 1;

    public int DefaultEraserSize { get; set; } = 1;

    /// <summary>
    /// With no initializer, this starts at the enum's zero value.
    /// </summary>
    public FillNeighborhood FillNeighborMode { get; set; }

    /// <summary>新規プロジェクトのドット格子表示の既定値。</summary>
    public bool ShowDotGridByDefault { get; set; } = true;

    /// <summary>
    /// プレビュー窓の背景。
    /// </summary>
    public PreviewBackgroundSettings PreviewBackground { get; set; } = new PreviewBackgroundSettings();

    public CrtFilterSettings CrtFilter { get; set; } = new CrtFilterSettings();

    /// <summary>
    /// 大きな下絵を読み込んだとき確認を挟むか。
    /// </summary>
    public bool WarnOnLargeReferenceImages { get; set; } = true;

    /// <summary>最近使ったファイルの一覧（新しい順、最大 <see cref="MaxRecentFiles"/> 件）。</summary>
    public ObservableCollection<string> RecentFiles { get; } = new();

    /// <summary>ツールの状態。</summary>
    public ToolStateSettings ToolState { get; set; }

    public void AddRecentFile(string path)
    {
        // Removing first moves an existing path to the front instead of duplicating it. The oldest
        // entries are then trimmed. For example, an 11th distinct path drops the last one.
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        while (RecentFiles.Count > MaxRecentFiles)
        {
            RecentFiles.RemoveAt(RecentFiles.Count - 1);
        }
    }

    /// <summary>
    /// Removing a path that is not in the list does nothing.
    /// </summary>
    public void RemoveRecentFile(string path) => RecentFiles.Remove(path);
}
