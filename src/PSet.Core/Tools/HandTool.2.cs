/*
 * Tool with no options and empty handlers for every pointer, modifier, cancel and commit callback,
 * so clicks made with it change nothing in the project. It supplies only its id, display name and
 * hand cursor.
 */
namespace PSet.Core.Tools;

/// <summary>手のひらツール。描画編集は行わず、ビュー変換の起点を担う（Design.md 4.3.4）。</summary>
public sealed class HandTool : IEditTool
{
    public string Id => "hand";
    public string DisplayName => "手のひら";
    public ToolCursor Cursor => ToolCursor.Hand;
    public IToolOptions Options => EmptyToolOptions.Instance;

    public void OnActivated(ToolContext ctx)
    {
    }

    public void OnDeactivating(ToolContext ctx)
    {
    }

    public void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e)
    {
    }

    public void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e)
    {
    }

    public void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e)
    {
    }

    public void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers)
    {
    }

    public void OnCancel(ToolContext ctx)
    {
    }

    public void OnCommit(ToolContext ctx)
    {
    }
}
