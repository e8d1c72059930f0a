/*
 * Holds the view state for one row of the layer hierarchy panel, built from a LayerNode plus the
 * current frame, palette and display settings. The constructor and RefreshThumbnail work out
 * whether the node applies at the given frame, then render the thumbnail from that result.
 * Observable fields become notifying properties through the toolkit's source generator. Name,
 * visibility, lock and clipping values are getters that read the node each time they are accessed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PSet.Core.Model;

namespace PSet.App.ViewModels
{
    /// <summary>
    /// 階層表示の 1 行分のビュー状態を保持します。
    /// マスターデータを持たない表示専用オブジェクトです。
    /// </summary>
    public sealed partial class LayerNodeViewModel : ObservableObject
    {
        /// <summary>
        /// The generator turns each of these fields into a public property (for example Thumbnail)
        /// that raises PropertyChanged when it is set.
        /// </summary>
        [ObservableProperty] private System.Windows.Media.ImageSource? _thumbnail;
        [ObservableProperty] private bool _isAppliedAtCurrentFrame;
        [ObservableProperty] private bool _isEffectivelyAppliedAtCurrentFrame;
        [ObservableProperty] private bool _isSelected;
        /// <summary>
        /// Starts true; nothing in this class changes it.
        /// </summary>
        [ObservableProperty] private bool _isShownInPanel = true;

        public LayerNodeViewModel(
            LayerNode node,
            int indentLevel,
            int frameIndex,
            Palette palette,
            byte passThroughIndex,
            bool isExpanded,
            DotAspect aspect,
            bool useChecker,
            Rgb24 solidBackground,
            WorkPalette? workPalette = null)
        {
            Node = node;
            IndentLevel = indentLevel;
            IsExpanded = isExpanded;
            // This must come before the render, which receives its negation as an argument.
            IsAppliedAtCurrentFrame = node.IsAppliedAt(frameIndex);
            IsEffectivelyAppliedAtCurrentFrame = node.IsEffectivelyAppliedAt(frameIndex);
            Thumbnail = LayerThumbnailRenderer.Render(node, frameIndex, palette, !IsAppliedAtCurrentFrame, aspect, useChecker, solidBackground, passThroughIndex, workPalette);
        }

        public LayerNode Node { get; }
        public int IndentLevel { get; }
        public string Name => Node.Name;

        public bool IsVisible => Node.IsVisible;
        public bool IsLocked => Node.IsLocked;
        /// <summary>
        /// True only when the lock is inherited from an ancestor, not set on the node itself.
        /// </summary>
        public bool IsLockedByAncestor => Node.IsEffectivelyLocked && !Node.IsLocked;
        public bool IsFolder => Node is LayerFolder;
        public bool IsReferenceLayer => Node is ReferenceLayer;
        public bool IsDotLayer => Node is DotLayer;
        public bool IsClippedRow => Node is DotLayer { IsClipped: true };
        public bool IsClipTransparent => Node is DotLayer { IsClipTransparent: true };
        public int FolderIndent => IndentLevel;
        /// <summary>
        /// Clipped dot layers get one extra indent step, kept separate from the folder depth in
        /// FolderIndent.
        /// </summary>
        public int ClipIndent => IsClippedRow ? 1 : 0;
        /// <summary>
        /// Fixed at construction; it has no setter.
        /// </summary>
        public bool IsExpanded { get; }

        /// <summary>
        /// サムネイルを再描画します（現在フレームの可視状態が変わった時）。
        /// </summary>
        public void RefreshThumbnail(int frameIndex, Palette palette, byte passThroughIndex, DotAspect aspect, bool useChecker, Rgb24 solidBackground, WorkPalette? workPalette = null)
        {
            // This repeats the constructor's order, so the thumbnail always uses the freshly
            // computed applied state.
            IsAppliedAtCurrentFrame = Node.IsAppliedAt(frameIndex);
            IsEffectivelyAppliedAtCurrentFrame = Node.IsEffectivelyAppliedAt(frameIndex);
            Thumbnail = LayerThumbnailRenderer.Render(Node, frameIndex, palette, !IsAppliedAtCurrentFrame, aspect, useChecker, solidBackground, passThroughIndex, workPalette);
        }
    }
}
