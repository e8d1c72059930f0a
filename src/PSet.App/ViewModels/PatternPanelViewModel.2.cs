using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Tools;

namespace PSet.App.ViewModels;

// =====================================================================
// PatternPanelViewModel — the list of reusable pattern bitmaps.
//
// What this owns:
//   - The collection of swatches the user can pick as the active pattern.
//   - The currently-selected swatch (drives the tool's ActivePattern only).
//
// What it does NOT own:
//   - The active pattern itself — that lives on ToolContext so every tool
//     can read it without ferrying through the panel. The panel writes
//     into ToolContext on selection.
//   - Disk IO — the ImportPatterns method here only mutates the
//     underlying PatternLibrary.
// =====================================================================
public sealed partial class PatternPanelViewModel : ObservableObject
{
    private readonly DocumentSession _session;
    private readonly ToolContext _toolContext;

    public ObservableCollection<PatternSwatchViewModel> Swatches { get; } = new();

    [ObservableProperty] private PatternSwatchViewModel? _selectedPattern;

    public PatternPanelViewModel(DocumentSession session, ToolContext toolContext)
    {
        _session = session;
        _toolContext = toolContext;

        // Listen to the current project's pattern collection. Cheap — on
        // each change we rebuild the swatch ObservableCollection so the UI
        // sees a clean state.
        _session.Project.Patterns.Patterns.CollectionChanged += (_, _) => RebuildThumbnails();
        _session.PaletteChanged += RebuildThumbnails;
        RebuildThumbnails();
    }

    /// <summary>
    /// Select a swatch as the active pattern. Pass null to deselect.
    /// </summary>
    public void Select(PatternSwatchViewModel? swatch)
    {
        // Setting SelectedPattern alone never touches ActivePattern. Go through Select to keep
        // both in step.
        SelectedPattern = swatch;
        _toolContext.ActivePattern = swatch?.Pattern;
    }

    /// <summary>
    /// Suggest a default name for the next registered pattern.
    /// Format: "パターン" + 1-based index.
    /// </summary>
    public string SuggestNextName() => $"パターン{_session.Project.Patterns.Patterns.Count + 1}";

    /// <summary>
    /// Append a pattern to the library via an undoable command, make it
    /// the active pattern and select its swatch.
    /// </summary>
    public void AddPattern(Pattern pattern)
    {
        var oldList = _session.Project.Patterns.Patterns.ToArray();
        // The same instance may be appended twice; reference matching then finds only its first
        // swatch.
        var newList = oldList.Append(pattern).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターンを登録", oldList, newList));
        _toolContext.ActivePattern = pattern;
        // Looked up after Execute, because before it the new pattern has no swatch. If none exists
        // then, the selection becomes null.
        SelectSwatchFor(pattern);
    }

    /// <summary>Append every pattern in <paramref name="imported"/> via an undoable command.</summary>
    public void ImportPatterns(IReadOnlyList<Pattern> imported)
    {
        // An empty import adds no undo step.
        if (imported.Count == 0) return;
        var oldList = _session.Project.Patterns.Patterns.ToArray();
        var newList = oldList.Concat(imported).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターンを読込", oldList, newList));
    }

    /// <summary>Rename the currently selected swatch and register the change in the undo stack.</summary>
    public void RenameSelected(string newName)
    {
        var selected = SelectedPattern;
        if (selected is null) return;
        if (string.IsNullOrWhiteSpace(newName)) return;

        var oldPattern = selected.Pattern;
        // A new instance rather than a change to the old one, so oldList in the undo command keeps
        // the old name.
        var renamed = new Pattern(oldPattern.Width, oldPattern.Height, oldPattern.Pixels) { Name = newName };

        var oldList = _session.Project.Patterns.Patterns.ToArray();
        // Matching by reference replaces only this instance, never another pattern with equal
        // pixels or name.
        var newList = oldList.Select(p => ReferenceEquals(p, oldPattern) ? renamed : p).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターン名を変更", oldList, newList));

        // Tools must not keep pointing at an instance that is no longer in the library.
        if (ReferenceEquals(_toolContext.ActivePattern, oldPattern))
            _toolContext.ActivePattern = renamed;
        // A rebuild cannot keep this selection because it matches the old instance, so the renamed
        // swatch is selected here.
        SelectSwatchFor(renamed);
    }

    /// <summary>Delete the currently selected swatch via an undoable command.</summary>
    public void DeleteSelected()
    {
        var selected = SelectedPattern;
        if (selected is null) return;

        var oldList = _session.Project.Patterns.Patterns.ToArray();
        // Every occurrence of this instance is removed.
        var newList = oldList.Where(p => !ReferenceEquals(p, selected.Pattern)).ToArray();
        _toolContext.Undo.Execute(new PatternLibraryCommand("パターンを削除", oldList, newList));

        if (ReferenceEquals(_toolContext.ActivePattern, selected.Pattern))
            _toolContext.ActivePattern = null;
    }

    private void SelectSwatchFor(Pattern pattern)
        => SelectedPattern = Swatches.FirstOrDefault(s => ReferenceEquals(s.Pattern, pattern));

    private void RebuildThumbnails()
    {
        // Preserve the selection across a rebuild by matching on reference,
        // so the visible state stays consistent with ActivePattern.
        var previouslySelected = SelectedPattern?.Pattern;
        Swatches.Clear();
        foreach (var pattern in _session.Project.Patterns.Patterns)
        {
            // Physical-pixel render so a non-square-pixel project shows the
            // pattern with its true width:height aspect rather than
            // looking square.
            var thumb = PatternThumbnailRenderer.RenderPhysical(pattern, _session.Project.DotAspect, _session.Project.Palette);
            Swatches.Add(new PatternSwatchViewModel(pattern, thumb));
        }
        // Only SelectedPattern is restored; ActivePattern is left as it is.
        SelectedPattern = previouslySelected is null
            ? null
            : Swatches.FirstOrDefault(s => ReferenceEquals(s.Pattern, previouslySelected));
    }
}

/// <summary>
/// One swatch in the pattern panel. Wraps the underlying Pattern and the
/// rendered ImageSource. Lets the ListBox item template stay declarative.
/// </summary>
public sealed class PatternSwatchViewModel
{
    public PatternSwatchViewModel(Pattern pattern, System.Windows.Media.ImageSource thumbnail)
    {
        Pattern = pattern;
        Thumbnail = thumbnail;
    }

    public Pattern Pattern { get; }
    public System.Windows.Media.ImageSource Thumbnail { get; }
    public string Name => Pattern.Name;
}
