namespace PSet.Formats.Dto;

public sealed class ReferenceSourceDto
{
    /// <summary>
    /// Entry path inside the container, such as "references/0.png".
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public string OriginalName { get; set; } = string.Empty;

    /// <summary>
    /// Image size in pixels, used for the placeholder when the image entry is missing.
    /// </summary>
    public int PixelWidth { get; set; }

    public int PixelHeight { get; set; }
}
