/*
 * Result of checking an export frame range: none, out of range, or reversed.
 */
namespace PSet.Core.Export;

public enum ExportFrameError
{
    None,
    OutOfRange,
    StartAfterEnd,
}
