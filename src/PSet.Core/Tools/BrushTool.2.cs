/*
 * Paint tool whose written value is the context's primary index narrowed to a byte. Size and
 * overwrite-restriction settings go straight to PaintToolBase, and Alt-eyedropper support is
 * turned on.
 */
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Tools;

public sealed class BrushTool : PaintToolBase
{
    public BrushTool(int initialSize = 1, bool initialRestrictOverwrite = false, int initialOverwriteTargetIndex = 0)
        : base(initialSize, initialRestrictOverwrite, initialOverwriteTargetIndex)
    {
    }

    public override string Id => "brush";
    public override string DisplayName => "ブラシ";

    protected override byte GetValue(ToolContext ctx, PointI dot) => (byte)ctx.PrimaryIndex;

    protected override bool SupportsAltEyedropper => true;
}
