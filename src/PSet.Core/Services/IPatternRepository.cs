using PSet.Core.Model;

namespace PSet.Core.Services;

/// <summary>
/// Shared pattern directory and pattern library files.
/// </summary>
public interface IPatternRepository
{
    Task<PatternDirectoryScanResult> GetAllAsync(string directory);

    /// <summary>
    /// Patterns whose id is in <paramref name="existingIds"/> are handled by the converter.
    /// </summary>
    Task<PatternImportResult> LoadAsync(string path, IReadOnlySet<Guid> existingIds);

    Task SaveAsync(PatternLibrary library, string name, string path);
}
