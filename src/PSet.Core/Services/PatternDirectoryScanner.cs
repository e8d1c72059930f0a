/*
 * Result records for a pattern directory scan: libraries found, plus warnings.
 */
namespace PSet.Core.Services;

public sealed record PatternDirectoryScanResult(
    IReadOnlyList<SavedPatternLibrary> Libraries,
    IReadOnlyList<string> Warnings);

public sealed record SavedPatternLibrary(
    string Path,
    string Name,
    int PatternCount);
