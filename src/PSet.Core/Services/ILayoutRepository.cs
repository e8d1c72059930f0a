namespace PSet.Core.Services;

/// <summary>
/// The layout settings file (UI state at last exit).
/// </summary>
public interface ILayoutRepository
{
    /// <summary>
    /// A missing file gives default layout settings.
    /// </summary>
    Task<LayoutSettings> LoadAsync(string path);

    Task SaveAsync(LayoutSettings layout, string path);
}
