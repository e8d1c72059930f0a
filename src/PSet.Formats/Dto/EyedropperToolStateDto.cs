namespace PSet.Formats.Dto;

public sealed class EyedropperToolStateDto
{
    /// <summary>
    /// The EyedropperSource member name; unknown text falls back on load.
    /// </summary>
    public string? Source { get; set; }
}
