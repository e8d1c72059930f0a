using PSet.Core.Model;

namespace PSet.Core.Services;

/// <summary>
/// Shared palette directories and single palette files.
/// </summary>
public interface IPaletteRepository
{
    /// <summary>
    /// Scans the directories in order; the last one is the user directory.
    /// </summary>
    Task<PaletteDirectoryScanResult> GetAllAsync(IReadOnlyList<string> directories);

    Task<Palette> LoadAsync(string path);

    Task SaveAsync(Palette palette, string path);
}
