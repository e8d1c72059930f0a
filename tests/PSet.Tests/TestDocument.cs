using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Model;

namespace PSet.Tests;

/// <summary>A small open document as the app holds it: project, one dot layer, undo stack on its session.</summary>
internal static class TestDocument
{
    /// <summary>Palette entry i has colour (i, i, i); the canvas default index stays 255.</summary>
    public static (Project Project, DotLayer Layer, UndoStack Undo) New(int width = 4, int height = 4)
    {
        var entries = Enumerable.Range(0, Palette.EntryCount)
            .Select(i => new PaletteEntry { Color = new Rgb24((byte)i, (byte)i, (byte)i) }).ToArray();
        var project = new Project(new CanvasInfo(width, height), DotAspect.Square, new Palette(entries));
        var layer = new DotLayer(width, height);
        project.RootFolder.Children.Add(layer);
        return (project, layer, new UndoStack(new DocumentSession(project)));
    }

    /// <summary>A dot layer added on top of the root folder, as the layer panel fills new layers.</summary>
    public static DotLayer AddLayer(Project project)
    {
        var layer = new DotLayer(project.Canvas.Width, project.Canvas.Height, project.Palette.CanvasDefaultIndex);
        project.RootFolder.Children.Add(layer);
        return layer;
    }
}
