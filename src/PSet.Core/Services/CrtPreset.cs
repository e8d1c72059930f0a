/*
 * Five CRT presets: Off, Recommended, then Weak, Medium and Strong.
 */
namespace PSet.Core.Services;

public enum CrtPreset
{
    Off,
    Recommended,
    Weak,
    Medium,
    Strong,
}
