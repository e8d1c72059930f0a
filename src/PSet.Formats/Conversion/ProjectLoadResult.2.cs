using PSet.Core.Model;

namespace PSet.Formats.Conversion;

/// <summary>
/// プロジェクト読み込みの結果（FUNC-10-3 3.3）。読み込みに成功したか
/// （<see cref="Succeeded"/>）と、成功時は復元済み <see cref="Project"/>、失敗時は分類
/// （<see cref="FailureReason"/>）とメッセージ（FUNC-10-3 3.4）を返す。補正・警告は
/// <see cref="Warnings"/> で報告する。
/// </summary>
public sealed class ProjectLoadResult
{
    /// <summary>読み込みに成功した場合は復元済みプロジェクト、失敗した場合は <see langword="null"/>。</summary>
    public Project? Project { get; }

    /// <summary>読み込みに失敗した原因分類。成功時は <see langword="null"/>。</summary>
    public ProjectLoadFailureReason? FailureReason { get; }

    /// <summary>DOC-03 3.4 に基づく失敗メッセージ。成功時は <see langword="null"/>。</summary>
    public string? FailureMessage { get; }

    /// <summary>DOC-03 3.8・3.9 に基づく補正・警告メッセージ一覧。失敗時は常に空。</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>読み込みに成功したかを返す。</summary>
    public bool Succeeded => Project != null;

    /// <summary>
    /// Succeeded depends only on project being non-null. The two factories keep Project and
    /// FailureReason mutually exclusive.
    /// </summary>
    private ProjectLoadResult(
        Project? project,
        ProjectLoadFailureReason? failureReason,
        string? failureMessage,
        IReadOnlyList<string> warnings)
    {
        Project = project;
        FailureReason = failureReason;
        FailureMessage = failureMessage;
        // Success stores the caller's list as given. Failed always passes an empty array, so
        // Warnings is never null.
        Warnings = warnings;
    }

    /// <summary>読み込みが成功した結果を生成する。</summary>
    /// <param name="project">復元済みプロジェクト。</param>
    /// <param name="warnings">補正・警告メッセージ。</param>
    public static ProjectLoadResult Success(Project project, IReadOnlyList<string> warnings)
        => new(project, null, null, warnings);

    /// <summary>読み込みが失敗した結果を生成する（DOC-03 3.4）。</summary>
    /// <param name="reason">失敗原因の分類。</param>
    /// <param name="message">失敗メッセージ。</param>
    public static ProjectLoadResult Failed(ProjectLoadFailureReason reason, string message)
        => new(null, reason, message, Array.Empty<string>());
}
