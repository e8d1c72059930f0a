/*
 * Turns project and canvas state into status-bar texts for binding. Zoom, canvas info, output size
 * and selection texts are computed whenever they are read. The zoom and canvas texts are
 * re-announced when the canvas view model reports a zoom or size change. The pointer readout, tool
 * hint and transient message are observable fields that callers set through the public methods. A
 * one-shot dispatcher timer clears each transient message three seconds after it was last shown.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.App.Resources;
using PSet.App.Services;
using PSet.Core;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Services;
using PSet.Core.Tools;
using System.Windows.Media;
using System.Windows.Threading;

namespace PSet.App.ViewModels;

/// <summary>
/// ステータスバーの表示内容. ポインタ位置のドット座標/インデックス色、ズーム率、
/// キャンバス情報、選択範囲サイズ、出力PNG(A列)サイズ、アクティブツールの操作ヒント、
/// 一時メッセージを保持する(AGENTS.md「3. ステータスバー」、ADR-0018)。
/// ツールのステータス文言は<c>Tools/</c>が知らずApp側で解決する(ADR-0002、AP-024)。
/// </summary>
public sealed partial class StatusBarViewModel : ObservableObject, IStatusReporter, IStatusTextReporter
{
    private readonly CanvasViewModel _canvas;
    private readonly Project _project;
    private readonly DispatcherTimer _transientMessageTimer;

    public StatusBarViewModel(DocumentSession session, CanvasViewModel canvas)
    {
        _project = session.Project;
        _canvas = canvas;
        // Change notifications for ZoomPercentText, CanvasInfoText and OutputSizeText depend on
        // this subscription, because those properties have no backing fields of their own.
        _canvas.PropertyChanged += OnCanvasPropertyChanged;

        _transientMessageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The handler stops the timer so that it fires once per message instead of clearing
        // repeatedly every three seconds.
        _transientMessageTimer.Tick += (_, _) =>
        {
            _transientMessageTimer.Stop();
            TransientMessage = string.Empty;
        };
    }

    /// <summary>ズーム率(%)の表示用テキスト。</summary>
    public string ZoomPercentText => $"{_canvas.ZoomPercent}%";

    /// <summary>キャンバス情報(A列の大きさ＋ドット比)の表示用テキスト (F-021 / ADR-0014)。</summary>
    public string CanvasInfoText
        => string.Format(Strings.Status_CanvasInfoFormat,
            _project.Canvas.Width, _project.Canvas.Height,
            DescribeAspect(_project.DotAspect));

    /// <summary>出力PNG(A列)の大きさ "→ PNG W × H" の表示用テキスト (AGENTS.md「3. ステータスバー」)。</summary>
    public string OutputSizeText
    {
        get
        {
            // The PNG size is the canvas size in dots times the pixels per dot on each axis. For
            // example, a 32 × 32 canvas with 2 pixels per dot across and 1 down gives "→ PNG 64 ×
            // 32".
            var metrics = AspectMetrics.For(_project.DotAspect);
            int pngWidth = _project.Canvas.Width * metrics.PixelPerDotX;
            int pngHeight = _project.Canvas.Height * metrics.PixelPerDotY;
            return $"→ PNG {pngWidth} × {pngHeight}";
        }
    }

    /// <summary>選択範囲の外接矩形の幅×高さの表示用テキスト。選択がなければnull。</summary>
    public string? SelectionText
    {
        get
        {
            var mask = _project.Selection;
            // A missing selection and an empty selection both produce null instead of a "0 × 0"
            // text.
            if (mask is null || mask.IsEmpty)
                return null;
            // This is the bounding rectangle of the mask, not the count of selected dots. An
            // L-shaped selection reports the size of its enclosing box.
            return string.Format(Strings.Status_SelectionFormat, mask.Bounds.Width, mask.Bounds.Height);
        }
    }

    /// <summary>ポインタのドット座標の表示用テキスト</summary>
    [ObservableProperty] private string _dotCoordinateText = "-, -";

    /// <summary>ポインタ位置のインデックス値の表示用テキスト</summary>
    [ObservableProperty] private string _indexValueText = "－";

    /// <summary>ポインタ位置のインデックス色スウォッチの色</summary>
    [ObservableProperty] private Brush _indexColor = Brushes.Transparent;

    /// <summary>アクティブツールの操作ヒント (AP-030)</summary>
    [ObservableProperty] private string _toolGuidanceText = string.Empty;

    /// <summary>成功メッセージなどの一時メッセージ</summary>
    [ObservableProperty] private string _transientMessage = string.Empty;

    /// <summary>
    /// ポインタのドット座標を更新する。キャンバスから外れたらnull。
    /// インデックスはキャンバスから求め、インデックス色は現在のパレット色で表示する。
    /// </summary>
    public void SetPointerDot(PointI? dot)
    {
        if (dot is PointI p)
        {
            DotCoordinateText = $"{p.X}, {p.Y}";
            // The index is read from the canvas view model at the dot, so p is expected to lie
            // inside the canvas. Off-canvas positions arrive as null instead.
            byte index = _canvas.GetIndexAt(p);
            // A dot holding the canvas default index is shown as unset, with a dash and a
            // transparent swatch, even though that index is a real palette entry.
            if (index == _project.Palette.CanvasDefaultIndex)
            {
                // キャンバスデフォルト色の上が「未設定」。
                IndexValueText = "－";
                IndexColor = Brushes.Transparent;
            }
            else
            {
                IndexValueText = index.ToString();
                // The byte index selects the palette entry directly, and a new brush is created on
                // each pointer update that lands on a set dot.
                Rgb24 color = _project.Palette.Entries[index].Color;
                IndexColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(
                    color.R, color.G, color.B));
            }
        }
        else
        {
            DotCoordinateText = "-, -";
            IndexValueText = "－";
            IndexColor = Brushes.Transparent;
        }
    }

    /// <summary>成功メッセージID(保存成功だけ)を定義文言に解決して一時表示する(IStatusReporter.md「3.2」)。</summary>
    public void ShowMessage(StatusMessageId id)
        => ShowText(StatusMessages.Resolve(id));

    /// <summary>即時エラーなどの解決済みテキストを一時表示する(IStatusReporter.md「5.」/ IStatusTextReporter.md「2.」)。</summary>
    public void ShowText(string text)
    {
        TransientMessage = text;
        // Stopping before starting restarts the countdown. A newer message replaces the old one
        // and still gets the full three seconds.
        _transientMessageTimer.Stop();
        _transientMessageTimer.Start();
    }

    /// <summary>ツール切替時にアクティブツールの操作ヒントを再通知する (AGENTS.md「3. ステータスバー」)。</summary>
    public void UpdateToolGuidance(IEditTool tool)
        => ToolGuidanceText = ResolveToolGuidance(tool.Id);

    /// <summary>ツールIDを操作ヒント文言に解決する(AP-024 ADR-0002: 文言解決はApp層)。静的=検査用。</summary>
    internal static string ResolveToolGuidance(string toolId)
        => toolId switch
        {
            "brush" => Strings.Status_GuideBrush,
            "eraser" => Strings.Status_GuideEraser,
            "patternStamp" => Strings.Status_GuidePatternStamp,
            "fill" => Strings.Status_GuideFill,
            "eyedropper" => Strings.Status_GuideEyedropper,
            "select" => Strings.Status_GuideSelect,
            "magicWand" => Strings.Status_GuideMagicWand,
            "move" => Strings.Status_GuideMove,
            "transform" => Strings.Status_GuideTransform,
            "hand" => Strings.Status_GuideHand,
            _ => string.Empty,
        };

    private void OnCanvasPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other canvas property changes are ignored. The zoom text depends only on ZoomPercent.
        if (e.PropertyName == nameof(CanvasViewModel.ZoomPercent))
            OnPropertyChanged(nameof(ZoomPercentText));
        else if (e.PropertyName
                 is nameof(CanvasViewModel.CanvasDotWidth)
                 or nameof(CanvasViewModel.CanvasDotHeight)
                 or nameof(CanvasViewModel.CellWidth)
                 or nameof(CanvasViewModel.CellHeight))
        {
            // Both texts read the project canvas and dot aspect. Canvas dot-size or cell-size
            // changes are the signal that those values may have changed.
            OnPropertyChanged(nameof(CanvasInfoText));
            OnPropertyChanged(nameof(OutputSizeText));
        }
    }

    /// <summary>
    /// An aspect without a localised name falls back to its enum name, so the canvas info text is
    /// never left blank.
    /// </summary>
    private static string DescribeAspect(DotAspect aspect) => aspect switch
    {
        DotAspect.Square => Strings.Aspect_Square,
        DotAspect.Tall => Strings.Aspect_Tall,
        DotAspect.Wide15 => Strings.Aspect_Wide15,
        _ => aspect.ToString(),
    };
}
