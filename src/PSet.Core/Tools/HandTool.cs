/*
 * Tool that only supplies an id, a display name, the hand cursor and the shared empty options.
 * Every lifecycle and pointer handler is empty, so it never changes the project itself.
 */
using PSet.Core.Geometry;

namespace PSet.Core.Tools;

public sealed class HandTool : IEditTool
{
    public string Id => "hand";
    public string DisplayName => "手のひら";
    public ToolCursor Cursor => ToolCursor.Hand;
    public IToolOptions Options => EmptyToolOptions.Instance;

    public void OnActivated(ToolContext ctx) { }
    public void OnDeactivating(ToolContext ctx) { }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e) { }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e) { }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e) { }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers) { }
    public void OnCancel(ToolContext ctx) { }
    public void OnCommit(ToolContext ctx) { }
}
