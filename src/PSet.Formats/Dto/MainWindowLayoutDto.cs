namespace PSet.Formats.Dto;

public sealed class MainWindowLayoutDto
{
    public double Left { get; set; } = 100;

    public double Top { get; set; } = 100;

    public double Width { get; set; } = 1000;

    public double Height { get; set; } = 700;

    public bool Maximized { get; set; } = true;
}
