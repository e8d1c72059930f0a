/*
 * Holds the outcome of loading one .pset: either a project with its correction warnings, or a
 * failure reason and message with no project. The constructor is private, so results come only
 * from Success and Failed. Success sets the project and its warnings. Failed leaves the project
 * null and fills the reason and message with an empty warning list, so Succeeded tells the two
 * apart.
 */
using PSet.Core.Model;

namespace PSet.Formats.Conversion;

/// <summary>
/// 1つの<c>.pset</c>の読み込み結果（DOC-03 3.10）：成功（正規化済みプロジェクト＋警告集合）
/// または拒否（失敗理由）。
/// </summary>
public sealed class ProjectLoadResult
{
    /// <summary>
    /// 正規化済みの<see cref="Project"/>。<see langword="null"/>のときは
    /// <see cref="FailureReason"/>が非nullである（成功／失敗の判定は<see cref="Succeeded"/>）。
    /// </summary>
    public Project? Project { get; }

    /// <summary>
    /// 失敗時の理由種別（<see cref="ProjectLoadFailureReason"/>）。成功時は <see langword="null"/>。
    /// </summary>
    public ProjectLoadFailureReason? FailureReason { get; }

    /// <summary>失敗時の詳細メッセージ。成功時は <see langword="null"/>。</summary>
    public string? FailureMessage { get; }

    /// <summary>読み込み時に補正した事項の警告（失敗時は空）。</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>読み込みに成功しているか（<see cref="Project"/> が非nullか）。</summary>
    public bool Succeeded => Project is not null;

    /// <summary>
    /// Nothing is checked here; the two factories are what keep Project and FailureReason from both
    /// being set.
    /// </summary>
    private ProjectLoadResult(Project? project, ProjectLoadFailureReason? failureReason, string? failureMessage, IReadOnlyList<string> warnings)
    {
        Project = project;
        FailureReason = failureReason;
        FailureMessage = failureMessage;
        Warnings = warnings;
    }

    /// <summary>読み込みに成功したときに使う。</summary>
    public static ProjectLoadResult Success(Project project, IReadOnlyList<string> warnings) =>
        new ProjectLoadResult(project, null, null, warnings);

    /// <summary>読み込みを拒否したときに使う。</summary>
    public static ProjectLoadResult Failed(ProjectLoadFailureReason reason, string message) =>
        new ProjectLoadResult(null, reason, message, Array.Empty<string>());
}
