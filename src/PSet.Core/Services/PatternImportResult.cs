/*
 * Carries imported patterns, their library name and any import warnings.
 */
using PSet.Core.Model;

namespace PSet.Core.Services;

public sealed record PatternImportResult(
    IReadOnlyList<Pattern> Patterns,
    string LibraryName,
    IReadOnlyList<string> Warnings);
