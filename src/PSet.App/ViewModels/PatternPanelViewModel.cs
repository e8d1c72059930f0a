/*
 * Presents the project's pattern library as thumbnail swatches and applies add, import, rename and
 * delete as undoable commands that swap the whole pattern array for a new one. Swatches are
 * rebuilt whenever the library collection changes, and the selected swatch is found again by
 * object reference afterwards. Choosing a swatch also sets the tool context's active pattern, and
 * rename and delete keep that reference from pointing at a pattern that has left the library.
 * Thumbnails first expand each dot by the aspect's pixel counts, then map palette indexes to BGRA
 * colors.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.App.Resources;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Tools;

namespace PSet.App.ViewModels;

/// <summary>
/// パターンパネルの ViewModel。パターン一覧とサムネイル、登録/読込/名前変更/削除、
/// 現在のアクティブパターン（ToolContext 側）への登録を扱う（laye.md §6、spec.md §3.5）。
/// </summary>
public sealed partial class PatternPanelViewModel : ObservableObject
{
    private readonly DocumentSession _session;
    private readonly ToolContext _toolContext;

    [ObservableProperty]
    private PatternSwatchViewModel? _selectedPattern;

    public ObservableCollection<PatternSwatchViewModel> Swatches { get; } = new();

    public PatternPanelViewModel(DocumentSession session, ToolContext toolContext)
    {
        _session = session;
        _toolContext = toolContext;

        // Every change to the library collection or the palette rebuilds all thumbnails; the dot
        // aspect and palette are read at that moment.
        _session.Project.Patterns.Patterns.CollectionChanged += (_, _) => RebuildThumbnails();
        _session.PaletteChanged += RebuildThumbnails;
        RebuildThumbnails();
    }

    public void Select(PatternSwatchViewModel? swatch)
    {
        SelectedPattern = swatch;
        // A null swatch clears both the panel selection and the active pattern.
        _toolContext.ActivePattern = swatch?.Pattern;
    }

    public string SuggestNextName()
    {
        // The number is the current count plus one, e.g. three patterns suggest the format filled
        // with 4.
        return string.Format(Strings.Vm_PatternNameFormat, _session.Project.Patterns.Patterns.Count + 1);
    }

    public void AddPattern(Pattern pattern)
    {
        var old = _session.Project.Patterns.Patterns.ToArray();
        // The old array stays intact for undo; the new pattern goes at the end.
        var next = old.Append(pattern).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターンを登録", old, next));
        _toolContext.ActivePattern = pattern;
        // Runs after Execute, so the lookup searches Swatches as they stand after the command.
        SelectSwatchFor(pattern);
    }

    public void ImportPatterns(IReadOnlyList<Pattern> imported)
    {
        // An empty import executes no command, so it adds no undo step.
        if (imported.Count == 0)
        {
            return;
        }

        var old = _session.Project.Patterns.Patterns.ToArray();
        var next = old.Concat(imported).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターンを読込", old, next));
    }

    public void RenameSelected(string newName)
    {
        // No selection or a blank or whitespace-only name leaves the library unchanged.
        if (SelectedPattern is not { } swatch || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        var oldPattern = swatch.Pattern;
        // A new object carrying the new name shares the old pixel array; the old object stays as
        // is for undo.
        var renamed = new Pattern(oldPattern.Width, oldPattern.Height, oldPattern.Pixels)
        {
            Name = newName,
        };
        var old = _session.Project.Patterns.Patterns.ToArray();
        // Replacement is by reference, so the renamed pattern keeps its position and a pattern
        // with equal content is not touched.
        var next = old.Select(p => ReferenceEquals(p, oldPattern) ? renamed : p).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターン名を変更", old, next));
        // Redirects the active pattern so it does not keep pointing at the object that left the
        // library.
        if (ReferenceEquals(_toolContext.ActivePattern, oldPattern))
        {
            _toolContext.ActivePattern = renamed;
        }

        SelectSwatchFor(renamed);
    }

    public void DeleteSelected()
    {
        if (SelectedPattern is not { } swatch)
        {
            return;
        }

        var old = _session.Project.Patterns.Patterns.ToArray();
        var next = old.Where(p => !ReferenceEquals(p, swatch.Pattern)).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターンを削除", old, next));
        // Clears the active pattern if it was the deleted one; otherwise the tool would keep a
        // pattern no longer in the library.
        if (ReferenceEquals(_toolContext.ActivePattern, swatch.Pattern))
        {
            _toolContext.ActivePattern = null;
        }
    }

    private void SelectSwatchFor(Pattern pattern)
    {
        SelectedPattern = Swatches.FirstOrDefault(s => ReferenceEquals(s.Pattern, pattern));
    }

    private void RebuildThumbnails()
    {
        var previouslySelected = SelectedPattern?.Pattern;
        Swatches.Clear();
        foreach (var pattern in _session.Project.Patterns.Patterns)
        {
            var thumbnail = PatternThumbnailRenderer.RenderPhysical(
                pattern,
                _session.Project.DotAspect,
                _session.Project.Palette);
            Swatches.Add(new PatternSwatchViewModel(pattern, thumbnail));
        }

        // ObservableCollection を丸ごと作り直すと単一要素の等価比較（ReferenceEquals）で
        // 同じパターンを引き直す必要がある。
        SelectedPattern = previouslySelected is null
            ? null
            : Swatches.FirstOrDefault(s => ReferenceEquals(s.Pattern, previouslySelected));
    }
}

public sealed class PatternSwatchViewModel
{
    public PatternSwatchViewModel(Pattern pattern, ImageSource thumbnail)
    {
        Pattern = pattern;
        Thumbnail = thumbnail;
    }

    public Pattern Pattern { get; }

    public ImageSource Thumbnail { get; }

    public string Name => Pattern.Name;
}

/// <summary>
/// Builds frozen bitmaps for pattern thumbnails from palette-indexed pixels.
/// </summary>
internal static class PatternThumbnailRenderer
{
    /// <summary>
    /// パターンの画素をドットアスペクトに従って物理ピクセルへ広げたサムネイルを作る。
    /// </summary>
    public static ImageSource RenderPhysical(Pattern pattern, DotAspect aspect, Palette palette)
    {
        return RenderPhysical(pattern.Pixels, pattern.Width, pattern.Height, aspect, palette);
    }

    /// <summary>
    /// 生ピクセル配列を受け取る汎用オーバーロード。
    /// </summary>
    public static ImageSource RenderPhysical(byte[] pixels, int width, int height, DotAspect aspect, Palette palette)
    {
        var metrics = AspectMetrics.For(aspect);
        // Example: with 2 pixels per dot across and 1 down, a 3 by 2 pattern becomes 6 by 2, and
        // dot (1, 0) fills physical pixels 2 and 3 of row 0.
        var physicalWidth = width * metrics.PixelPerDotX;
        var physicalHeight = height * metrics.PixelPerDotY;
        var physical = new byte[physicalWidth * physicalHeight];
        for (var dotY = 0; dotY < height; dotY++)
        {
            for (var dotX = 0; dotX < width; dotX++)
            {
                // Pixels are row-major with width values per row; a shorter array throws from the
                // index.
                var value = pixels[(dotY * width) + dotX];
                for (var sub = 0; sub < metrics.PixelPerDotY; sub++)
                {
                    var physicalRow = ((dotY * metrics.PixelPerDotY) + sub) * physicalWidth;
                    for (var subX = 0; subX < metrics.PixelPerDotX; subX++)
                    {
                        physical[physicalRow + (dotX * metrics.PixelPerDotX) + subX] = value;
                    }
                }
            }
        }

        return Render(physical, physicalWidth, physicalHeight, palette);
    }

    /// <summary>
    /// インデックス画素をパレット色の BGRA ビットマップにする。値 255 は透明として扱う。
    /// </summary>
    public static ImageSource Render(byte[] pixels, int width, int height, Palette palette)
    {
        var entries = palette.Entries;
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = pixels[(y * width) + x];
                var offset = ((y * width) + x) * 4;
                // The buffer starts all zero, so skipped pixels stay at alpha 0 and show as fully
                // transparent.
                if (value == 255)
                {
                    // 透明のまま残す。
                    continue;
                }

                // Any value other than 255 is used directly as a palette index, so it must be
                // within the entries array.
                var rgb = entries[value].Color;
                // Bgra32 stores blue, green, red, alpha in that byte order.
                bgra[offset + 0] = rgb.B;
                bgra[offset + 1] = rgb.G;
                bgra[offset + 2] = rgb.R;
                bgra[offset + 3] = 255;
            }
        }

        var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        // The stride is width times 4 bytes, matching the packed buffer with no row padding.
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), bgra, width * 4, 0);
        // Freezing makes the bitmap read-only so WPF can share it across threads and bindings.
        bitmap.Freeze();
        return bitmap;
    }
}
