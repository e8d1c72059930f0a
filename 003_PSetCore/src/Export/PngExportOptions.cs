/*
 * Settings that PngExporter reads for one export; Scale starts at 1, and CRT filtering also needs
 * CrtFilter set.
 */
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.Core.Export;

public sealed class PngExportOptions : IExportOptions
{
    public PngTransparencyMode TransparencyMode { get; set; }

    public Rgb24 FillColor { get; set; }

    public bool ApplyCrtFilter { get; set; }

    public CrtFilterSettings? CrtFilter { get; set; }

    public int Scale { get; set; } = 1;
}
