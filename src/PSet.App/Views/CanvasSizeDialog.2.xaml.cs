/*
 * Collects a new canvas width, height and anchor for a project and closes only once the input has
 * been checked. The constructor fills the text boxes with the current size and checks the top-left
 * radio button. The OK handler rejects bad numbers and treats an unchanged size as a cancel. It
 * asks for confirmation on very large sizes or when pixel data would be lost, and publishes the
 * size only on success.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PSet.Core.Editing;
using PSet.Core.Model;

namespace PSet.App.Views;

/// <summary>Dialog for changing the canvas pixel size.</summary>
public partial class CanvasSizeDialog : Window
{
    /// <summary>
    /// This is a soft limit: if either dimension goes above it, the user gets a Yes/No question
    /// instead of a hard rejection, so 5000 × 100 asks first.
    /// </summary>
    private const int RecommendedMaxDimension = 4096;

    private readonly Project _project;

    /// <summary>Gets the new canvas width the user chose.</summary>
    public int NewWidth { get; private set; }

    /// <summary>Gets the new canvas height the user chose.</summary>
    public int NewHeight { get; private set; }

    /// <summary>Gets where the old image is placed within the new canvas.</summary>
    public CanvasAnchor Anchor { get; private set; }

    /// <summary>Creates the dialog for the given project.</summary>
    /// <param name="project">The project whose canvas size is being changed.</param>
    public CanvasSizeDialog(Project project)
    {
        InitializeComponent();
        _project = project;
        CurrentSizeText.Text = $"現在: {project.Canvas.Width} × {project.Canvas.Height} ドット";
        WidthTextBox.Text = project.Canvas.Width.ToString();
        HeightTextBox.Text = project.Canvas.Height.ToString();
        TopLeftRadio.IsChecked = true;
    }

    private void AnchorRadio_OnChecked(object sender, RoutedEventArgs e)
    {
        // Reads the radio button's string Tag as a CanvasAnchor name. A missing Tag or a name that
        // does not match leaves Anchor as it was.
        if (sender is RadioButton { Tag: string tag } && Enum.TryParse(tag, out CanvasAnchor anchor))
        {
            Anchor = anchor;
        }
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Non-numeric, zero or negative input shows a warning and keeps the dialog open. Because
        // of short-circuiting, the height is parsed only after the width is valid.
        if (!int.TryParse(WidthTextBox.Text, out int width) || width <= 0
            || !int.TryParse(HeightTextBox.Text, out int height) || height <= 0)
        {
            MessageBox.Show(this, "キャンバスサイズを正しく入力してください。", "キャンバスサイズ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An unchanged size closes the dialog with false, so NewWidth and NewHeight stay at 0.
        if (width == _project.Canvas.Width && height == _project.Canvas.Height)
        {
            DialogResult = false;
            return;
        }

        if (width > RecommendedMaxDimension || height > RecommendedMaxDimension)
        {
            var result = MessageBox.Show(
                this,
                $"推奨上限（{RecommendedMaxDimension} × {RecommendedMaxDimension} ドット）を超えるサイズです。多くのメモリを使用する可能性があります。続行しますか？",
                "キャンバスサイズ",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // Asks the resizer whether the new size and anchor would drop pixels on the root folder,
        // with the palette's default canvas index also passed in. Answering No keeps the dialog
        // open.
        if (CanvasResizer.WouldLoseData(
            _project.RootFolder,
            _project.Canvas.Width,
            _project.Canvas.Height,
            width,
            height,
            Anchor,
            _project.Palette.CanvasDefaultIndex))
        {
            var result = MessageBox.Show(
                this,
                "サイズの縮小により失われるドットデータがあります。続行しますか？",
                "キャンバスサイズ",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // These are the only assignments to these properties, made just before DialogResult true
        // closes the dialog.
        NewWidth = width;
        NewHeight = height;
        DialogResult = true;
    }
}
