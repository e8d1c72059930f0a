using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.Core;
using PSet.Core.Commands;
using PSet.Core.Model;
using PSet.Core.Tools;

namespace PSet.App.ViewModels;

public sealed partial class PaletteViewModel : ObservableObject
{
    private readonly DocumentSession _session;
    private readonly ToolContext _toolContext;

    public ObservableCollection<PaletteSwatchViewModel> Swatches { get; } = new();

    /// <summary>Active index in the palette. Source of truth for primary color.</summary>
    [ObservableProperty] private int _selectedIndex;

    /// <summary>
    /// When true, the palette panel shows every entry regardless of its
    /// <see cref="PaletteEntry.ShowInPalette"/> flag (editor-only mode).
    /// </summary>
    [ObservableProperty] private bool _showAllEntries;

    public PaletteViewModel(DocumentSession session, ToolContext toolContext)
    {
        _session = session;
        _toolContext = toolContext;

        // Re-render when the palette changes (colors, layout).
        _session.PaletteChanged += RebuildSwatches;

        // Sync indicator while pipettes (or other tools) pick the primary.
        _session.PrimaryIndexChanged += index => SelectedIndex = index;

        // Swatches are built before the first selection. On an empty palette SelectIndex(0) is
        // ignored and nothing becomes primary.
        RebuildSwatches();
        SelectIndex(0);
    }

    /// <summary>
    /// User clicked swatch <paramref name="index"/>. Sets the tool
    /// context's primary index (the indexed-map fill source); the
    /// <see cref="SelectedIndex"/> indicator follows via the session event.
    /// </summary>
    public void SelectIndex(int index)
    {
        // Out-of-range clicks are ignored without error.
        if (index < 0 || index >= _session.Project.Palette.Entries.Length) return;
        _toolContext.PrimaryIndex = index;
    }

    /// <summary>
    /// Update one palette entry atomically via <see cref="PaletteChangeCommand"/>.
    /// Each call is one undoable step.
    /// </summary>
    public void EditEntry(int index, PaletteEntrySnapshot newValue, string label = "パレットエントリの変更")
    {
        // index is not range-checked here. One outside the palette throws when it is written into
        // the copied array.
        var oldSnap = PaletteSnapshot.From(_session.Project.Palette);
        // ToArray makes a new array, so writing into it leaves oldSnap's entries intact for undo.
        var entries = oldSnap.Entries.ToArray();
        entries[index] = newValue;
        var newSnap = oldSnap with { Entries = entries };
        _toolContext.Undo.Execute(new PaletteChangeCommand(label, oldSnap, newSnap));
    }

    /// <summary>Toggle the transparent flag at <paramref name="index"/>.</summary>
    public void ToggleTransparent(int index)
    {
        var oldSnap = PaletteSnapshot.From(_session.Project.Palette);
        var entries = oldSnap.Entries.ToArray();
        // Same copy-then-write pattern as EditEntry; only the transparent flag of this entry
        // changes.
        entries[index] = entries[index] with { IsTransparent = !entries[index].IsTransparent };
        var newSnap = oldSnap with { Entries = entries };
        _toolContext.Undo.Execute(new PaletteChangeCommand("透明として扱う", oldSnap, newSnap));
    }

    /// <summary>Apply a full palette swap (used by import actions).</summary>
    public void ReplaceAllEntries(IReadOnlyList<PaletteEntrySnapshot> newEntries, byte newCanvasDefaultIndex, string label)
    {
        var oldSnap = PaletteSnapshot.From(_session.Project.Palette);
        // Copied into an array so that later changes to the caller's list do not reach the
        // snapshot.
        var newSnap = new PaletteSnapshot(newEntries.ToArray(), newCanvasDefaultIndex);
        _toolContext.Undo.Execute(new PaletteChangeCommand(label, oldSnap, newSnap));
    }

    /// <summary>Update CanvasDefaultIndex as one undoable step.</summary>
    public void SetCanvasDefaultIndex(byte newIndex, string label = "キャンバスデフォルト色として設定")
    {
        var oldSnap = PaletteSnapshot.From(_session.Project.Palette);
        var newSnap = oldSnap with { CanvasDefaultIndex = newIndex };
        _toolContext.Undo.Execute(new PaletteChangeCommand(label, oldSnap, newSnap));
    }

    public Color GetColor(int index)
    {
        var entries = _session.Project.Palette.Entries;
        // Out-of-range indices yield Transparent. In-range entries always come back opaque,
        // whatever their transparent flag.
        if (index < 0 || index >= entries.Length) return Colors.Transparent;
        var c = entries[index].Color;
        return Color.FromRgb(c.R, c.G, c.B);
    }

    private void RebuildSwatches()
    {
        // Swatches are not one per entry, because hidden entries are skipped. A swatch's Index is
        // its palette index, not its position in Swatches.
        Swatches.Clear();
        var palette = _session.Project.Palette;
        var entries = palette.Entries;
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            if (!entry.ShowInPalette && !ShowAllEntries) continue;

            var brush = new SolidColorBrush(Color.FromRgb(entry.Color.R, entry.Color.G, entry.Color.B));
            Swatches.Add(new PaletteSwatchViewModel(i, brush, entry.IsTransparent,
                isCanvasDefault: i == palette.CanvasDefaultIndex,
                isShowInPalette: entry.ShowInPalette));
        }
    }

    /// <summary>
    /// Which entries are hidden depends on ShowAllEntries, so flipping it must rebuild the
    /// swatches.
    /// </summary>
    partial void OnShowAllEntriesChanged(bool value) => RebuildSwatches();
}

/// <summary>
/// One swatch in the palette panel: the palette index, its display brush
/// and the flags shown on the swatch.
/// </summary>
public sealed class PaletteSwatchViewModel
{
    public PaletteSwatchViewModel(int index, Brush brush, bool isTransparent, bool isCanvasDefault, bool isShowInPalette)
    {
        Index = index;
        Brush = brush;
        IsTransparent = isTransparent;
        IsCanvasDefault = isCanvasDefault;
        IsShowInPalette = isShowInPalette;
    }

    public int Index { get; }
    public Brush Brush { get; }
    public bool IsTransparent { get; }
    public bool IsCanvasDefault { get; }
    public bool IsShowInPalette { get; }
}
