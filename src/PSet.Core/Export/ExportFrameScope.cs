/*
 * Which frames an export covers: the current one, all, or a range.
 */
namespace PSet.Core.Export;

public enum ExportFrameScope
{
    CurrentFrame,
    AllFrames,
    Range,
}
