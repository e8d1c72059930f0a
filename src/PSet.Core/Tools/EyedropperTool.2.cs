/*
 * Reads the palette index under the pointer and makes it the primary index. The value comes either
 * from the active layer's cel in the current frame or from an edit-mode composite of the top-level
 * non-reference layers. Pointer down starts a drag and picks, moves keep picking only while the
 * drag is active, and pointer up or deactivation ends it. Pick is static, so the fill tool reuses
 * it for Alt-click sampling.
 */
using System.Linq;
using PSet.Core.Composite;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Tools;

public sealed class EyedropperTool : IEditTool
{
    private readonly EyedropperToolOptions _options;
    /// <summary>
    /// True between pointer down and pointer up or deactivation; while false, pointer moves do
    /// nothing.
    /// </summary>
    private bool _isDragging;

    public EyedropperTool(EyedropperSource initialSource = EyedropperSource.ActiveLayer)
    {
        _options = new EyedropperToolOptions { Source = initialSource };
    }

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

    public void OnDeactivating(ToolContext ctx)
    {
        _isDragging = false;
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
        _isDragging = true;
        Pick(ctx, e, _options.Source);
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        Pick(ctx, e, _options.Source);
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
        _isDragging = false;
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
    }

    public void OnCancel(ToolContext ctx)
    {
    }

    public void OnCommit(ToolContext ctx)
    {
    }

    // ------------------------------------------------------------ 色の取得

    public static void Pick(ToolContext ctx, ToolPointerEventArgs e,
        EyedropperSource source = EyedropperSource.ActiveLayer)
    {
        if (!e.IsInsideCanvas)
        {
            return;
        }

        // Holding Alt forces the composite even when the source is ActiveLayer.
        byte index = (source == EyedropperSource.Composite || e.Modifiers.HasFlag(ToolModifiers.Alt))
            ? PickFromComposite(ctx, e.Dot)
            : PickFromActiveLayer(ctx, e.Dot);

        // 透明（キャンバス背面）は主色へ反映しない。
        if (index == ctx.Project.Palette.CanvasDefaultIndex)
        {
            return;
        }

        ctx.PrimaryIndex = index;
    }

    private static byte PickFromActiveLayer(ToolContext ctx, PointI dot)
    {
        // An active node that is not a DotLayer, including a missing id, yields the transparent
        // value, so Pick leaves the primary index unchanged.
        if (ctx.Project.RootFolder.FindById(ctx.Project.ActiveLayerId) is not DotLayer layer)
        {
            return ctx.Project.Palette.CanvasDefaultIndex;
        }

        // 未作画セルは存在しないため透明として扱う。
        if (!layer.Cels.TryGet(ctx.Project.ViewState.CurrentFrameIndex, out PixelBuffer? buffer))
        {
            return ctx.Project.Palette.CanvasDefaultIndex;
        }

        // TryGet succeeded, so buffer is set; Pick's IsInsideCanvas check is what keeps the dot in
        // range.
        return buffer![dot.X, dot.Y];
    }

    private static byte PickFromComposite(ToolContext ctx, PointI dot)
    {
        CanvasInfo canvas = ctx.Project.Canvas;
        // 下絵は最終結果へ含めない。
        var layers = ctx.Project.RootFolder.Children
            .Where(n => n is not ReferenceLayer)
            .ToList();
        // The whole canvas is composed on each call, so dragging in composite mode rebuilds the
        // image on every pointer move.
        PixelBuffer composite = IndexCompositor.Composite(layers, new SizeI(canvas.Width, canvas.Height),
            RenderMode.Edit, ctx.Project.ViewState.CurrentFrameIndex, ctx.Project.Palette.CanvasDefaultIndex);
        return composite[dot.X, dot.Y];
    }
}
