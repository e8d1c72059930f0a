/*
 * Gathers the whole state of one open document: canvas size, dot aspect, palette, work palette,
 * layer tree, patterns, animation, view settings, active layer and current selection. ViewState
 * holds the editor's per-document view settings: zoom step, scroll position, grids and their
 * colour, onion skin, preview mode and current frame. The collections and sub-objects are created
 * by the constructor and exposed without setters, so they are edited in place. The canvas, palette
 * and dot aspect are supplied by the caller.
 */
using PSet.Core.Geometry;
using PSet.Core.Selection;

namespace PSet.Core.Model;

/// <summary>エディタのキャンバス上の視点状態。</summary>
public sealed class ViewState
{
    /// <summary>ズーム段階のインデックス。</summary>
    public int ZoomLevelIndex { get; set; } = 5;

    /// <summary>水平スクロール位置。</summary>
    public double ScrollX { get; set; }

    /// <summary>垂直スクロール位置。</summary>
    public double ScrollY { get; set; }

    /// <summary>ドットグリッドの表示状態。</summary>
    public bool ShowDotGrid { get; set; } = true;

    /// <summary>ガイドグリッドの表示状態。</summary>
    public bool ShowGuideGrid { get; set; } = true;

    /// <summary>ガイドグリッドの横分割数。</summary>
    public int GuideGridX { get; set; } = 8;

    /// <summary>ガイドグリッドの縦分割数。</summary>
    public int GuideGridY { get; set; } = 8;

    /// <summary>ドットグリッド／ガイドグリッド共通の表示色。</summary>
    public Rgb24 GridColor { get; set; } = new(74, 132, 255);

    /// <summary>前フレームのオニオンスキン表示。DOC-02 3.11.5。</summary>
    public bool ShowOnionSkinPrevious { get; set; }

    /// <summary>次フレームのオニオンスキン表示。</summary>
    public bool ShowOnionSkinNext { get; set; }

    /// <summary>プレビュー表示モード。DOC-02 3.11.2。</summary>
    public PreviewMode PreviewMode { get; set; }

    /// <summary>現在のフレーム位置（DOC-02 3.11 / 3.11.5）。</summary>
    public int CurrentFrameIndex { get; set; }
}

/// <summary>1つのPSet編集文書の状態（DOC-02 3.2）。</summary>
public sealed class Project
{
    /// <summary>指定したキャンバス・ドット比・パレットでプロジェクトを初期化する。</summary>
    /// <param name="canvas">キャンバスサイズ。</param>
    /// <param name="dotAspect">画面ドット比。</param>
    /// <param name="palette">既定パレット。</param>
    public Project(CanvasInfo canvas, DotAspect dotAspect, Palette palette)
    {
        // A new document starts at format version 1; the value can be set afterwards.
        FormatVersion = 1;
        // The canvas is only stored; nothing here sizes layers or cels from it.
        Canvas = canvas;
        DotAspect = dotAspect;
        Palette = palette;
        // The work palette always starts as the generated hue wheel; it has no setter, so its
        // entries are edited in place.
        WorkPalette = WorkPalette.CreateDefault();
        // The root starts empty; adding layers to its Children sets their Parent to it.
        RootFolder = new LayerFolder();
        Patterns = new PatternLibrary();
        // Starts with one frame at the default 12 fps.
        Animation = new AnimationInfo();
        ViewState = new ViewState();
        ActiveLayerId = Guid.Empty;
    }

    /// <summary>.psetフォーマットのバージョン番号。</summary>
    public int FormatVersion { get; set; }

    /// <summary>キャンバスサイズ（幅・高さ）。</summary>
    public CanvasInfo Canvas { get; internal set; }

    /// <summary>画面ドット比。</summary>
    public DotAspect DotAspect { get; set; }

    /// <summary>現在のパレット。</summary>
    public Palette Palette { get; set; }

    /// <summary>作業パレット（32エントリ。DOC-02 4.5.1）。</summary>
    public WorkPalette WorkPalette { get; }

    /// <summary>出力プロファイルID。nullは「出力プロファイルなし」（DOC-02 4.3）。</summary>
    public string? OutputProfileId { get; set; }

    /// <summary>ルートフォルダ。</summary>
    public LayerFolder RootFolder { get; }

    /// <summary>パターン登録バッファ。</summary>
    public PatternLibrary Patterns { get; }

    /// <summary>アニメーション情報。</summary>
    public AnimationInfo Animation { get; }

    /// <summary>キャンバスの視点状態。</summary>
    public ViewState ViewState { get; }

    /// <summary>アクティブなレイヤーのId。</summary>
    public Guid ActiveLayerId { get; set; }

    /// <summary>現在有効な選択範囲マスク。</summary>
    public ISelectionMask? Selection { get; set; }

    /// <summary>未保存の変更があるかどうか。</summary>
    public bool IsDirty { get; set; }
}
