/*
 * Holds the weak, medium and strong CRT value sets, each created empty by default.
 */
namespace PSet.Formats.Dto;

public sealed class CrtPresetsDto
{
    public CrtFilterValuesDto Weak { get; set; } = new();

    public CrtFilterValuesDto Medium { get; set; } = new();

    public CrtFilterValuesDto Strong { get; set; } = new();
}
