/*
 * Holds persisted user preferences as settable properties with defaults. It also keeps a
 * recent-file list that stays newest first, without duplicates and capped at MaxRecentFiles. The
 * canvas background object raises Changed only when its kind or colour really changes.
 */
using System.Collections.ObjectModel;
using PSet.Core.Model;
using PSet.Core.Tools;

namespace PSet.Core.Services;

/// <summary>アプリ設定（永続化対象）。</summary>
public sealed class AppSettings
{
    /// <summary>Undo 履歴の上限段数の既定値。</summary>
    public int UndoLimit { get; set; } = 100;

    /// <summary>ブラシの直径の既定値（ドット）。</summary>
    public int DefaultBrushSize { get; set; } = 1;

    /// <summary>消しゴムの直径の既定値（ドット）。</summary>
    public int DefaultEraserSize { get; set; } = 1;

    /// <summary>新規ファイル・プロジェクト既定値：格子表示を ON で始めるか。</summary>
    public bool ShowDotGridByDefault { get; set; } = true;

    /// <summary>プレビューの市松背景色。</summary>
    public PreviewBackgroundSettings PreviewBackground { get; set; } = new();

    /// <summary>キャンバス画面の背景（市松・白・黒・任意色）。</summary>
    public CanvasBackgroundSettings CanvasBackground { get; set; } = new();

    /// <summary>CRT 格子・走査線オーバーレイ設定。</summary>
    public CrtFilterSettings CrtFilter { get; set; } = new();

    /// <summary>大きな下絵を読み込もうとしたとき警告する。既定では表示する。</summary>
    public bool WarnOnLargeReferenceImages { get; set; } = true;

    /// <summary>表示言語。</summary>
    public AppLanguage Language { get; set; }

    /// <summary>塗りつぶしツールの近傍判定の方式。</summary>
    public FillNeighborhood FillNeighborMode { get; set; }

    /// <summary>
    /// Has no initialiser, so it holds its type's default until it is assigned.
    /// </summary>
    public ToolStateSettings ToolState { get; set; }  // ツールごとの既定値

    /// <summary>最近開いたプロジェクトのパス。先頭から新しい順、重複なし、上限 10 件。</summary>
    public ObservableCollection<string> RecentFiles { get; } = [];

    public const int MaxRecentFiles = 10;

    public void AddRecentFile(string path)
    {
        // Removing first moves an existing path to the front instead of adding a duplicate: with
        // [a,b,c], adding b gives [b,a,c]. Matching is exact string equality. The loop then drops
        // the oldest entries beyond ten.
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        while (RecentFiles.Count > MaxRecentFiles)
            RecentFiles.RemoveAt(RecentFiles.Count - 1);
    }

    /// <summary>
    /// Removing a path that is not in the list does nothing.
    /// </summary>
    public void RemoveRecentFile(string path) => RecentFiles.Remove(path);
}

/// <summary>
/// キャンバス画面の背景。市松、または白・黒・任意色の単色。
/// 変更通知は <see cref="Changed"/> で行う。
/// </summary>
public sealed class CanvasBackgroundSettings
{
    /// <summary>
    /// The background starts as a checkerboard. The mid-grey colour is kept ready for when a single
    /// colour is chosen.
    /// </summary>
    private PreviewBackgroundKind _kind = PreviewBackgroundKind.Checkerboard;
    private Rgb24 _color = new Rgb24(128, 128, 128);

    public event EventHandler? Changed;

    public PreviewBackgroundKind Kind
    {
        get => _kind;
        // Setting the same value raises nothing. Changed fires after the field is updated, so
        // handlers read the new value.
        set { if (_kind == value) return; _kind = value; Changed?.Invoke(this, EventArgs.Empty); }
    }

    public Rgb24 Color
    {
        get => _color;
        // Colour changes follow the same rule, using Rgb24 equality to detect a real change.
        set { if (_color.Equals(value)) return; _color = value; Changed?.Invoke(this, EventArgs.Empty); }
    }
}
