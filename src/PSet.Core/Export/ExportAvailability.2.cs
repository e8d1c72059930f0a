namespace PSet.Core.Export;

/// <summary>Whether an exporter can operate on the current project (FR-EXP-04).</summary>
public readonly struct ExportAvailability
{
    public bool IsAvailable { get; }
    public string Reason { get; }

    private ExportAvailability(bool isAvailable, string reason)
    {
        IsAvailable = isAvailable;
        Reason = reason;
    }

    /// <summary>
    /// Reason is empty when available and only carries meaning when IsAvailable is false.
    /// </summary>
    public static ExportAvailability Available() => new(true, string.Empty);

    public static ExportAvailability Unavailable(string reason) => new(false, reason);
}
