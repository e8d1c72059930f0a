/*
 * Keeps track of which editing tool is active and routes selection changes through the shared
 * ToolContext. The registry's list is read once in the constructor, and its first tool is
 * activated there. SelectTool then controls every later switch: it commits any floating content,
 * deactivates the old tool and activates the new one, in that order. Size and overwrite-target
 * commands act only when the active tool's options are PaintToolOptions; other tools ignore them.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PSet.Core.Tools;

namespace PSet.App.ViewModels;

/// <summary>
/// ツールボックス（ツール選択と上書き先）のViewModel。
/// </summary>
public sealed partial class ToolboxViewModel : ObservableObject
{
    private readonly ToolContext _toolContext;

    [ObservableProperty]
    private IEditTool _activeTool;

    public IReadOnlyList<IEditTool> Tools { get; }
    public ToolContext Context => _toolContext;

    public ToolboxViewModel(ToolRegistry registry, ToolContext toolContext)
    {
        _toolContext = toolContext;
        Tools = registry.Tools;
        // The registry must supply at least one tool, because the first entry becomes active
        // before any selection happens.
        _activeTool = Tools[0];
        _activeTool.OnActivated(_toolContext);
    }

    public void SelectTool(string id)
    {
        IEditTool? next = null;
        foreach (IEditTool tool in Tools)
        {
            if (tool.Id == id)
            {
                next = tool;
                break;
            }
        }

        // An id that matches no tool is ignored, and the current tool stays active.
        if (next is null)
        {
            return;
        }

        if (ReferenceEquals(next, ActiveTool))
        {
            // Choosing the active TransformTool again re-runs its activation when it has no handle
            // bounds, so it can pick up a target again.
            if (next is TransformTool transform && !transform.GetHandleBounds(_toolContext).HasValue)
            {
                transform.OnActivated(_toolContext);
            }
            return;
        }

        // Floating content is committed and both notifications are raised before the old tool is
        // deactivated, so the outgoing tool never sees an uncommitted float.
        if (_toolContext.Floating.IsFloating)
        {
            (System.Guid layerId, PSet.Core.Geometry.RectI dirty)? committed =
                _toolContext.Floating.Commit(_toolContext.Undo, _toolContext.Project.Selection);
            _toolContext.NotifyFloatingChanged();
            if (committed is { } c)
            {
                _toolContext.NotifyPixelsChanged(c.layerId, c.dirty);
            }
        }

        ActiveTool.OnDeactivating(_toolContext);
        ActiveTool = next;
        ActiveTool.OnActivated(_toolContext);
    }

    public void PickColorAt(PSet.Core.Geometry.PointI dot, bool isInsideCanvas, ToolModifiers modifiers)
    {
        // Uses the first EyedropperTool in the list; when there is none, picking does nothing.
        EyedropperTool? eyedropper = null;
        foreach (IEditTool tool in Tools)
        {
            if (tool is EyedropperTool candidate) { eyedropper = candidate; break; }
        }

        if (eyedropper is null)
        {
            return;
        }

        // Always acts as a left-button pick, using the eyedropper's configured Source.
        ToolPointerEventArgs args =
            new(dot, isInsideCanvas, modifiers, ToolButton.Left);
        EyedropperTool.Pick(_toolContext, args, eyedropper.Source);
    }

    [RelayCommand]
    private void SelectToolById(string id) => SelectTool(id);

    [RelayCommand]
    public void DecreaseActiveToolSize() => AdjustActiveToolSize(-1);

    [RelayCommand]
    public void IncreaseActiveToolSize() => AdjustActiveToolSize(+1);

    private void AdjustActiveToolSize(int delta)
    {
        if (ActiveTool.Options is PaintToolOptions po)
        {
            po.Size += delta;
        }
    }

    [RelayCommand]
    private void SetOverwriteTargetToPrimary()
        => SetOverwriteTargetIndex(_toolContext.PrimaryIndex);

    public void SetOverwriteTargetIndex(int index)
    {
        if (ActiveTool.Options is PaintToolOptions po)
        {
            po.OverwriteTargetIndex = index;
        }
    }
}
