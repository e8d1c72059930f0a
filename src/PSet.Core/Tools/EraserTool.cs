/*
 * Paint tool that writes the palette's canvas default index at every dot. The work value and Alt
 * eyedropping are left to PaintToolBase, which receives the constructor options unchanged.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Tools;

public sealed class EraserTool : PaintToolBase
{
    public EraserTool(int initialSize = 1, bool initialRestrictOverwrite = false, int initialOverwriteTargetIndex = 0,
        bool initialPixelPerfect = true)
        : base(initialSize, initialRestrictOverwrite, initialOverwriteTargetIndex, initialPixelPerfect)
    {
    }

    public override string Id => "eraser";
    public override string DisplayName => "消しゴム";

    protected override byte GetValue(ToolContext ctx, PointI dot) => ctx.Project.Palette.CanvasDefaultIndex;
}
