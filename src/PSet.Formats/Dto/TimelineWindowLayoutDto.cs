namespace PSet.Formats.Dto;

public sealed class TimelineWindowLayoutDto
{
    public double? Left { get; set; }

    public double? Top { get; set; }

    public double Width { get; set; } = 720;

    public double Height { get; set; } = 420;

    public bool Visible { get; set; }

    public bool Topmost { get; set; }

    public bool Docked { get; set; }

    public double DockHeight { get; set; } = 240;
}
