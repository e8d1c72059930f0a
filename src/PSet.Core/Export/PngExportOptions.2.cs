using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.Core.Export;

/// <summary>Options for the PNG exporter (FR-EXP-02 / FR-EXP-04).</summary>
public sealed class PngExportOptions : IExportOptions
{
    /// <summary>Integer upscale factor, 1–16 (FR-EXP-02).</summary>
    public int Scale { get; set; } = 1;

    /// <summary>
    /// Defaults to Alpha as the first enum member. Only the nearest-neighbour path reads this and
    /// FillColor. Scale is not checked when set; Export rejects values outside 1–16.
    /// </summary>
    public PngTransparencyMode TransparencyMode { get; set; }

    /// <summary>Fill color used when <see cref="TransparencyMode"/> is OpaqueFill.</summary>
    public Rgb24 FillColor { get; set; }

    /// <summary>
    /// FR-EXP-10c: applies the CRT telecine filter instead of the nearest-neighbour scaling path.
    /// Transparency handling is ignored in this mode; region selection and scale are respected.
    /// </summary>
    public bool ApplyCrtFilter { get; set; }

    /// <summary>Settings for the CRT filter; the filter is skipped when this is null.</summary>
    public CrtFilterSettings? CrtFilter { get; set; }
}
