/*
 * Picks colours into the primary dot, either from the active layer's cel for the current frame or
 * from an edit composite of the layers. A press picks at once and sets a dragging flag, and moves
 * pick again only while that flag is set; releasing the pointer or deactivating the tool clears
 * it. The static Pick holds the sampling rules so other tools can call it. The source choice lives
 * in an options object that notifies bindings when it changes.
 */
using System.ComponentModel;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Tools;

/// <summary>
/// スポイト。押下中はドラッグしても取得を続ける。
/// 取得元はオプション(<see cref="EyedropperToolOptions.Source"/>)で切り替える。
/// </summary>
public sealed class EyedropperTool : IEditTool
{
    private readonly EyedropperToolOptions _options;
    /// <summary>
    /// True between pointer down and pointer up; it decides whether a move picks.
    /// </summary>
    private bool _isDragging;

    public EyedropperTool(EyedropperSource initialSource = EyedropperSource.ActiveLayer) =>
        _options = new EyedropperToolOptions { Source = initialSource };

    public string Id => "eyedropper";
    public string DisplayName => "スポイト";
    public ToolCursor Cursor => ToolCursor.Eyedropper;
    public IToolOptions Options => _options;

    public EyedropperSource Source
    {
        get => _options.Source;
        set => _options.Source = value;
    }

    public void OnActivated(ToolContext ctx)
    {
    }

    public void OnDeactivating(ToolContext ctx) => _isDragging = false;

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        _isDragging = true;
        Pick(ctx, e, _options.Source);
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!_isDragging) return;
        Pick(ctx, e, _options.Source);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e) => _isDragging = false;

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
    }

    public void OnCancel(ToolContext ctx)
    {
    }

    public void OnCommit(ToolContext ctx)
    {
    }

    /// <summary>
    /// e のドットの値を取り込む。source が Composite か Alt 押下なら合成結果から、それ以外はアクティブレイヤーから取る。
    /// ドットの Work が非0なら PrimaryWork にその値を入れ、PrimaryIndex は変更しない。
    /// キャンバス外なら何もしない。
    /// </summary>
    public static void Pick(ToolContext ctx, ToolPointerEventArgs e, EyedropperSource source = EyedropperSource.ActiveLayer)
    {
        if (!e.IsInsideCanvas) return;
        (byte index, byte work) = source == EyedropperSource.Composite
                                   || e.Modifiers.HasFlag(ToolModifiers.Alt)
            ? PickFromComposite(ctx, e.Dot)
            : PickFromActiveLayer(ctx, e.Dot);
        if (work != 0)
        {
            ctx.PrimaryWork = work;
            return;
        }
        if (index == ctx.Project.Palette.CanvasDefaultIndex) return; // 背景は取り込まない
        // Work is cleared before the index is set, so a plain colour pick replaces any earlier
        // work selection.
        ctx.PrimaryWork = 0;
        ctx.PrimaryIndex = index;
    }

    // アクティブレイヤーが DotLayer でない、または現在フレームにセルが無ければ背景色を返す。
    private static (byte Index, byte Work) PickFromActiveLayer(ToolContext ctx, PointI dot)
    {
        var defaultIndex = ctx.Project.Palette.CanvasDefaultIndex;
        // Only a DotLayer has cels, so any other layer or a missing id yields the canvas default
        // index with work 0, which Pick then ignores.
        if (ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId) is not DotLayer layer)
            return (defaultIndex, 0);
        if (!layer.Cels.TryGet(ctx.Project.ViewState.CurrentFrameIndex, out var buffer))
            return (defaultIndex, 0);
        return (buffer[dot.X, dot.Y], buffer.GetWork(dot.X, dot.Y));
    }

    // 参照レイヤーを除いたレイヤーを編集用に合成し、その結果から取る。
    private static (byte Index, byte Work) PickFromComposite(ToolContext ctx, PointI dot)
    {
        var canvas = ctx.Project.Canvas;
        var frameIndex = ctx.Project.ViewState.CurrentFrameIndex;
        // The composite is rebuilt over the whole canvas on every call, so every drag move pays
        // for a full composite. Only top-level reference layers are filtered out here; the rest go
        // to IndexCompositor in Edit mode with the current frame and the canvas default index.
        var buffer = IndexCompositor.Composite(
            ctx.Project.RootFolder.Children.Where(n => n is not ReferenceLayer).ToList(),
            new SizeI(canvas.Width, canvas.Height), RenderMode.Edit, frameIndex,
            ctx.Project.Palette.CanvasDefaultIndex, null);
        return (buffer[dot.X, dot.Y], buffer.GetWork(dot.X, dot.Y));
    }
}

/// <summary>同期専用(UIスレッドのバインディング更新で同期評価される。ロック不要)。</summary>
public sealed class EyedropperToolOptions : IToolOptions, INotifyPropertyChanged
{
    private EyedropperSource _source;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>スポイトの取得元。</summary>
    public EyedropperSource Source
    {
        get => _source;
        set
        {
            // Equal assignments return early, so bindings receive no redundant PropertyChanged.
            if (_source == value) return;
            _source = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source)));
        }
    }
}
