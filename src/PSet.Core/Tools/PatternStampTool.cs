/*
 * Supplies the paint value for a stamp brush by sampling the context's active pattern at each
 * dot's coordinates. Everything else is inherited from PaintToolBase, which this class configures
 * to allow restricted overwrite, an Alt eyedropper and skipping writes when unset.
 */
namespace PSet.Core.Tools;

/// <summary>
/// 選択中のパターンを、ドット座標に応じてサンプリングして押す。
/// パターンが未設定なら書き込まない。
/// </summary>
public sealed class PatternStampTool : PaintToolBase
{
    public PatternStampTool(
        int initialSize = 1,
        bool initialRestrictOverwrite = false,
        int initialOverwriteTargetIndex = 0)
        : base(initialSize, initialRestrictOverwrite, initialOverwriteTargetIndex,
               initialPixelPerfect: true)
    {
    }

    public override string Id => "patternStamp";
    public override string DisplayName => "パターンスタンプ";

    protected override bool SupportsAltEyedropper => true;
    protected override bool SkipWriteWhenUnset => true;

    /// <summary>
    /// Reads ctx.ActivePattern on every call rather than caching it. Without a pattern it returns
    /// 255 and does no sampling.
    /// </summary>
    protected override byte GetValue(ToolContext ctx, Geometry.PointI dot)
    {
        var pat = ctx.ActivePattern;
        if (pat is null) return 255;

        return Editing.PatternSampler.SampleAt(pat, dot.X, dot.Y);
    }
}
