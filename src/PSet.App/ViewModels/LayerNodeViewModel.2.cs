/*
 * Presents one layer node in the project tree. Most properties read the wrapped node directly or
 * pattern-match its type, so they reflect the node at read time but raise no change notifications.
 * Only Thumbnail, IsAppliedAtCurrentFrame and IsSelected are observable, generated by the toolkit
 * from the annotated fields. The constructor and RefreshThumbnail run the same sequence: evaluate
 * whether the node applies at the given frame, then render the thumbnail, passing the negated
 * applied state together with the palette and pass-through index.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.Core.Model;

namespace PSet.App.ViewModels;

/// <summary>プロジェクトツリーに表示するレイヤーの ViewModel 表現。</summary>
public sealed partial class LayerNodeViewModel : ObservableObject
{
    /// <summary>対応する Core レイヤー。</summary>
    public LayerNode Node { get; }

    /// <summary>ツリー描画時のインデント階層。</summary>
    public int IndentLevel { get; }

    /// <summary>レイヤー名。</summary>
    public string Name => Node.Name;

    /// <summary>可視状態。</summary>
    public bool IsVisible => Node.IsVisible;

    /// <summary>ロック状態。</summary>
    public bool IsLocked => Node.IsLocked;

    /// <summary>フォルダかどうか。</summary>
    public bool IsFolder => Node is LayerFolder;

    /// <summary>参照レイヤーかどうか。</summary>
    public bool IsReferenceLayer => Node is ReferenceLayer;

    /// <summary>ドットレイヤーかどうか。</summary>
    public bool IsDotLayer => Node is DotLayer;

    /// <summary>現在フレームのサムネイル画像。</summary>
    [ObservableProperty]
    private ImageSource? _thumbnail;

    /// <summary>クリッピングレイヤーかどうか。</summary>
    public bool IsClippedRow => Node is DotLayer { IsClipped: true };

    /// <summary>ドットレイヤーのクリッピング透明設定が有効かどうか。</summary>
    public bool IsClipTransparent => Node is DotLayer { IsClipTransparent: true };

    /// <summary>フォルダ名のインデント。</summary>
    public int FolderIndent => IndentLevel;

    /// <summary>クリッピング行のインデント。</summary>
    public int ClipIndent => IsClippedRow ? 1 : 0;

    /// <summary>フォルダが展開状態かどうか。</summary>
    public bool IsExpanded { get; }

    /// <summary>種類を表すアイコン文字。</summary>
    public string TypeIconText => Node switch
    {
        LayerFolder => "📁",
        ReferenceLayer => "🖼",
        _ => string.Empty
    };

    /// <summary>現在フレームでのレイヤー操作対象状態。</summary>
    [ObservableProperty]
    private bool _isAppliedAtCurrentFrame;

    /// <summary>選択状態。</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Core レイヤーから ViewModel を初期化する。</summary>
    public LayerNodeViewModel(
        LayerNode node,
        int indentLevel,
        int frameIndex,
        Palette palette,
        byte passThroughIndex,
        bool isExpanded)
    {
        Node = node;
        IndentLevel = indentLevel;
        // IsExpanded is get-only and fixed here, so a different expansion state needs a new view
        // model instance.
        IsExpanded = isExpanded;
        // This must run before rendering, because the renderer receives its negation. Rendering
        // first would pass true from the field's default false, whatever the frame.
        IsAppliedAtCurrentFrame = node.IsAppliedAt(frameIndex);
        Thumbnail = LayerThumbnailRenderer.Render(
            node, frameIndex, palette, !IsAppliedAtCurrentFrame, passThroughIndex);
    }

    /// <summary>現在フレームを再評価してサムネイルと状態を更新する。</summary>
    public void RefreshThumbnail(int frameIndex, Palette palette, byte passThroughIndex)
    {
        // Assigning through the generated properties raises change notifications only when a value
        // differs, so bound rows update after a frame change.
        IsAppliedAtCurrentFrame = Node.IsAppliedAt(frameIndex);
        Thumbnail = LayerThumbnailRenderer.Render(
            Node, frameIndex, palette, !IsAppliedAtCurrentFrame, passThroughIndex);
    }
}
