/*
 * Pairs a loaded preset collection with warnings produced during loading.
 */
using PSet.Core.Presets;

namespace PSet.Core.Services;

public sealed record PresetLoadResult(PresetCollection Presets, IReadOnlyList<string> Warnings);
