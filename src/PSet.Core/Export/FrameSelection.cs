/*
 * ExportFrameSelection says which frames to export, and Resolve turns that into zero-based frame
 * indices or an error. ExportFrameResolution records whether the output uses numbered file names,
 * which holds for every sequence, even a one-frame one.
 */
namespace PSet.Core.Export;

/// <summary>書き出すコマ範囲の指定。</summary>
public readonly record struct ExportFrameSelection(
    ExportFrameScope Scope,
    int StartNumber,
    int EndNumber) : IEquatable<ExportFrameSelection>
{
    public ExportFrameScope Scope { get; init; } = Scope;
    /// <summary>1始まりの表示番号。対象コマ数を超える値はResolveで無効と返す。</summary>
    public int StartNumber { get; init; } = StartNumber;
    /// <summary>1始まりの表示番号。対象コマ数を超える値はResolveで無効と返す。</summary>
    public int EndNumber { get; init; } = EndNumber;

    /// <summary>
    /// Start and end are unused for CurrentFrame and AllFrames; 1, 1 only fills the fields.
    /// </summary>
    public static ExportFrameSelection CurrentFrame() => new(ExportFrameScope.CurrentFrame, 1, 1);
    public static ExportFrameSelection AllFrames() => new(ExportFrameScope.AllFrames, 1, 1);
    public static ExportFrameSelection Range(int startNumber, int endNumber) => new(ExportFrameScope.Range, startNumber, endNumber);

    /// <summary>
    /// A frameCount below 1 is OutOfRange for every scope, even before the scope is looked at.
    /// </summary>
    public ExportFrameResolution Resolve(int currentFrameIndex, int frameCount)
    {
        if (frameCount < 1)
        {
            return ExportFrameResolution.Invalid(ExportFrameError.OutOfRange);
        }

        switch (Scope)
        {
            case ExportFrameScope.CurrentFrame:
                if (currentFrameIndex < 0 || currentFrameIndex >= frameCount)
                {
                    return ExportFrameResolution.Invalid(ExportFrameError.OutOfRange);
                }
                // Only this case yields single-file naming; AllFrames on a one-frame project still
                // yields a numbered sequence.
                return ExportFrameResolution.Single(currentFrameIndex);
            case ExportFrameScope.AllFrames:
                return ExportFrameResolution.Sequence(Enumerate(0, frameCount - 1));
            case ExportFrameScope.Range:
                // Checked before bounds, so Range(5, 3) reports StartAfterEnd even when 5 exceeds
                // the frame count.
                if (StartNumber > EndNumber)
                {
                    return ExportFrameResolution.Invalid(ExportFrameError.StartAfterEnd);
                }
                if (StartNumber < 1 || EndNumber > frameCount)
                {
                    return ExportFrameResolution.Invalid(ExportFrameError.OutOfRange);
                }
                // Display numbers become indices, so Range(2, 4) with 5 frames gives 1, 2, 3.
                return ExportFrameResolution.Sequence(Enumerate(StartNumber - 1, EndNumber - 1));
            default:
                // Reached only for enum values outside the three scopes.
                throw new NotSupportedException($"Unknown {nameof(ExportFrameScope)}: {Scope}");
        }
    }

    /// <summary>
    /// Both ends are inclusive, and the list is sized exactly to the count.
    /// </summary>
    private static List<int> Enumerate(int firstIndex, int lastIndex)
    {
        var result = new List<int>(lastIndex - firstIndex + 1);
        for (int frameIndex = firstIndex; frameIndex <= lastIndex; frameIndex++)
        {
            result.Add(frameIndex);
        }
        return result;
    }
}

/// <summary>コマの解決結果。UsesSequentialNamingは単一/連続の判別に使う。</summary>
public sealed class ExportFrameResolution
{
    /// <summary>
    /// Shared by all invalid results, so their FrameIndices is always empty.
    /// </summary>
    private static readonly int[] Empty = [];

    private ExportFrameResolution(IReadOnlyList<int> frameIndices, ExportFrameError error)
    {
        FrameIndices = frameIndices;
        Error = error;
    }

    public IReadOnlyList<int> FrameIndices { get; }
    public ExportFrameError Error { get; }
    public bool IsValid => Error == ExportFrameError.None;
    public bool UsesSequentialNaming { get; private init; }

    /// <summary>
    /// Invalid results keep UsesSequentialNaming at its default of false.
    /// </summary>
    internal static ExportFrameResolution Invalid(ExportFrameError error) => new(Empty, error);
    internal static ExportFrameResolution Single(int frameIndex) => new([frameIndex], ExportFrameError.None) { UsesSequentialNaming = false };
    internal static ExportFrameResolution Sequence(IReadOnlyList<int> frameIndices) => new(frameIndices, ExportFrameError.None) { UsesSequentialNaming = true };
}
