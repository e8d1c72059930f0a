/*
 * Carries a pass or fail result with the message to show; Available always carries an empty
 * reason, and the private constructor forces use of the two factories.
 */
namespace PSet.Core.Export;

/// <summary>書き出し処理を受け付けられるかの判断。理由は利用者に見せるメッセージと同じ。</summary>
public readonly struct ExportAvailability
{
    public bool IsAvailable { get; }
    public string Reason { get; }
    private ExportAvailability(bool isAvailable, string reason) { IsAvailable = isAvailable; Reason = reason; }
    public static ExportAvailability Available() => new(true, string.Empty);
    public static ExportAvailability Unavailable(string reason) => new(false, reason);
}
