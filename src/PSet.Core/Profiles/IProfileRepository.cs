namespace PSet.Core.Profiles;

/// <summary>
/// Hardware profiles loaded at start-up.
/// </summary>
public interface IProfileRepository
{
    IReadOnlyList<HardwareProfile> GetAll();

    /// <summary>
    /// Returns null when no profile has this id.
    /// </summary>
    HardwareProfile? FindById(string id);
}
