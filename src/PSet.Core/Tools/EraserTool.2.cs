/*
 * Paint tool that writes the palette's canvas default index, which the eyedropper treats as
 * transparent. Brush size and overwrite settings are handled by PaintToolBase.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Tools;

public sealed class EraserTool : PaintToolBase
{
    public EraserTool(int initialSize = 1, bool initialRestrictOverwrite = false, int initialOverwriteTargetIndex = 0)
        : base(initialSize, initialRestrictOverwrite, initialOverwriteTargetIndex)
    {
    }

    public override string Id => "eraser";
    public override string DisplayName => "消しゴム";

    protected override byte GetValue(ToolContext ctx, PointI dot) => ctx.Project.Palette.CanvasDefaultIndex;
}
