/*
 * Paint tool that writes the primary dot's palette index and work value at every dot and allows
 * Alt eyedropping. The size, overwrite restriction, target index and pixel-perfect options pass
 * straight to PaintToolBase.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Tools;

public sealed class BrushTool : PaintToolBase
{
    public BrushTool(int initialSize = 1, bool initialRestrictOverwrite = false, int initialOverwriteTargetIndex = 0,
        bool initialPixelPerfect = true)
        : base(initialSize, initialRestrictOverwrite, initialOverwriteTargetIndex, initialPixelPerfect)
    {
    }

    public override string Id => "brush";
    public override string DisplayName => "ブラシ";

    protected override byte GetValue(ToolContext ctx, PointI dot) => ctx.PrimaryDot.Index;
    protected override byte GetWork(ToolContext ctx, PointI dot) => ctx.PrimaryDot.Work;
    protected override bool SupportsAltEyedropper => true;
}
