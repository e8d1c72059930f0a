/*
 * Settings that PngExporter reads for one export; Scale starts at 1, and CRT filtering also needs
 * CrtFilter set.
 */
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.Core.Export;

/// <summary>How transparency palette indices are handled in the PNG (FR-EXP-04).</summary>
public enum PngTransparencyMode
{
    /// <summary>Convert transparent indices to alpha = 0 (the default, FR-EXP-04).</summary>
    Alpha,

    /// <summary>Fill transparent indices with an opaque color (FR-EXP-04a).</summary>
    OpaqueFill,
}

public sealed class PngExportOptions : IExportOptions
{
    public PngTransparencyMode TransparencyMode { get; set; }

    public Rgb24 FillColor { get; set; }

    public bool ApplyCrtFilter { get; set; }

    public CrtFilterSettings? CrtFilter { get; set; }

    public int Scale { get; set; } = 1;
}
