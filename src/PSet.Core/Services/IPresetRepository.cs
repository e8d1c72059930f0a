using PSet.Core.Presets;

namespace PSet.Core.Services;

/// <summary>
/// The preset collection file.
/// </summary>
public interface IPresetRepository
{
    /// <summary>
    /// A missing file gives an empty collection.
    /// </summary>
    Task<PresetLoadResult> LoadAsync(string path);

    Task SaveAsync(PresetCollection presets, string path);
}
