/*
 * Contract every edit tool implements: identity, cursor and options for the UI, activation
 * lifecycle, pointer and modifier events from the input layer, and cancel/commit requests.
 */
namespace PSet.Core.Tools;

/// <summary>編集ツールの共通インターフェース。</summary>
public interface IEditTool
{
    string Id { get; }
    string DisplayName { get; }
    ToolCursor Cursor { get; }
    IToolOptions Options { get; }

    void OnActivated(ToolContext ctx);
    void OnDeactivating(ToolContext ctx);

    void OnPointerDown(ToolContext ctx, ToolPointerEventArgs e);
    void OnPointerMove(ToolContext ctx, ToolPointerEventArgs e);
    void OnPointerUp(ToolContext ctx, ToolPointerEventArgs e);

    void OnModifiersChanged(ToolContext ctx, ToolModifiers modifiers);
    void OnCancel(ToolContext ctx);
    void OnCommit(ToolContext ctx);
}
