using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Model;

namespace PSet.Core.Tools;

/// <summary>
/// Spec 21.3. Paints the active <see cref="PSet.Core.Model.Pattern"/>, sampled at each dot's
/// position. Dots are left untouched when no pattern is active.
/// </summary>
public sealed class PatternStampTool : PaintToolBase
{
    public PatternStampTool(
        int initialSize = 1,
        bool initialRestrictOverwrite = false,
        int initialOverwriteTargetIndex = 0)
        : base(initialSize, initialRestrictOverwrite, initialOverwriteTargetIndex)
    {
    }

    public override string Id => "patternStamp";

    public override string DisplayName => "パターンスタンプ";

    protected override bool SupportsAltEyedropper => true;

    protected override bool SkipWriteWhenUnset => true;

    /// <summary>
    /// Returns 255 when no pattern is active. SkipWriteWhenUnset then leaves those dots as they
    /// were instead of writing 255.
    /// </summary>
    protected override byte GetValue(ToolContext ctx, PointI dot)
    {
        Pattern? pattern = ctx.ActivePattern;
        if (pattern is null)
        {
            return 255;
        }

        // Samples by the dot's layer coordinates rather than by its offset from the stroke origin.
        return PatternSampler.SampleAt(pattern, dot.X, dot.Y);
    }
}
