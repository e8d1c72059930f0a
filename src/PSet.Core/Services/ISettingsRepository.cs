namespace PSet.Core.Services;

/// <summary>
/// The application settings file.
/// </summary>
public interface ISettingsRepository
{
    /// <summary>
    /// A missing file gives default settings.
    /// </summary>
    Task<AppSettings> LoadAsync(string path);

    Task SaveAsync(AppSettings settings, string path);
}
