/*
 * Collects a new canvas width, height and anchor for the project. The values are returned through
 * properties when the dialog closes with DialogResult true. The constructor fills the boxes with
 * the current size and checks the top-left radio, which sets Anchor through the Checked handler.
 * On OK, invalid input is rejected and an unchanged size closes with false. Two confirmations then
 * run in order: one for dimensions above 4096, then one when CanvasResizer reports lost dots at
 * the chosen anchor. Declining either confirmation leaves the dialog open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PSet.App.Resources;
using PSet.Core.Editing;
using PSet.Core.Model;

namespace PSet.App.Views
{
    /// <summary>
    /// 編集: キャンバスサイズダイアログ。
    /// データ消失の判定は <see cref="CanvasResizer"/> に委譲する。
    /// </summary>
    public partial class CanvasSizeDialog : Window
    {
        /// <summary>推奨最大値。超えても OK はできるが警告する。</summary>
        private const int RecommendedMaxDimension = 4096;

        private readonly Project _project;

        /// <summary>適用された新しい幅(適用時のみ有効)。</summary>
        public int NewWidth { get; private set; }

        /// <summary>適用された新しい高さ(適用時のみ有効)。</summary>
        public int NewHeight { get; private set; }

        /// <summary>選択された固定点(適用時のみ有効。既定は左上)。</summary>
        public CanvasAnchor Anchor { get; private set; }

        public CanvasSizeDialog(Project project)
        {
            InitializeComponent();
            _project = project;

            CurrentSizeText.Text = string.Format(
                Strings.Dlg_CanvasSize_Current, project.Canvas.Width, project.Canvas.Height);
            WidthTextBox.Text = project.Canvas.Width.ToString();
            HeightTextBox.Text = project.Canvas.Height.ToString();

            // 既定は「左上」
            TopLeftRadio.IsChecked = true;
        }

        /// <summary>
        /// Each radio's Tag must match a CanvasAnchor member name. A tag that fails to parse leaves
        /// Anchor at its previous value.
        /// </summary>
        private void AnchorRadio_OnChecked(object sender, RoutedEventArgs e)
        {
            // 初期化時の走行(他ラジオの暗黙の解除)も含め、checked になったものだけ拾う
            if (sender is RadioButton rb && rb.Tag is string tag && Enum.TryParse(tag, out CanvasAnchor anchor))
            {
                Anchor = anchor;
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Zero, negative or non-numeric input in either box keeps the dialog open after a
            // warning, e.g. width "0" or height "abc".
            if (!int.TryParse(WidthTextBox.Text, out int newWidth) || newWidth <= 0
                || !int.TryParse(HeightTextBox.Text, out int newHeight) || newHeight <= 0)
            {
                MessageBox.Show(this, Strings.Dlg_Common_InvalidCanvasSize, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 同一サイズなら何もせず閉じる
            if (newWidth == _project.Canvas.Width && newHeight == _project.Canvas.Height)
            {
                // Assigning false closes the dialog the same way as a cancel, so the caller
                // applies nothing.
                DialogResult = false;
                return;
            }

            // 推奨最大値の確認
            if (newWidth > RecommendedMaxDimension || newHeight > RecommendedMaxDimension)
            {
                string text = string.Format(Strings.Dlg_CanvasSize_ConfirmOverRecommended,
                    RecommendedMaxDimension, RecommendedMaxDimension);
                if (MessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // 縮小で失われるドットがあるか確認
            if (CanvasResizer.WouldLoseData(_project.RootFolder, _project.Canvas.Width, _project.Canvas.Height,
                    newWidth, newHeight, Anchor, _project.Palette.CanvasDefaultIndex)
                && MessageBox.Show(this, Strings.Dlg_CanvasSize_ConfirmShrink, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes)
            {
                return;
            }

            // NewWidth and NewHeight are assigned only here, just before the true result, so their
            // values are meaningful only after the dialog returns true.
            NewWidth = newWidth;
            NewHeight = newHeight;
            DialogResult = true;
        }
    }
}
