/*
 * Pastes a clipboard image as a new reference layer, and copies, cuts or deletes pixels of the
 * active dot layer for the current frame. Pasting tries a PNG stream on the clipboard first, then
 * the generic clipboard image, and converts either one to a tightly packed Bgra32 byte array. Copy
 * and cut share one region rule from TryGetMoveScopedRegion: the bounds of a non-empty selection,
 * otherwise the whole cel. Cut and delete add the clear to the undo history through
 * CelWriteExecutor. The layer-panel handlers hand their work to the layers view model.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using Microsoft.Win32;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Tools;
using PSet.Formats;
using PSet.Formats.Dto;
using PSet.App.ViewModels;
using System.Windows.Input;
using PSet.App.Views;

namespace PSet.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The version comes from the assembly name and falls back to "0.0.0" when the assembly carries
    /// no version.
    /// </summary>
    private static readonly ApplicationInfoDto ApplicationInfo = new()
    {
        Name = "pSet",
        Version = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "0.0.0",
    };

    /// <summary>
    /// A null gesture becomes an empty string, and the handler is attached to Click before the item
    /// is returned.
    /// </summary>
    internal static MenuItem CreateMenuItem(string header, string gesture, RoutedEventHandler handler, bool isEnabled = true)
    {
        var mi = new MenuItem
        {
            Header = header,
            InputGestureText = gesture ?? string.Empty,
            IsEnabled = isEnabled,
        };
        mi.Click += handler;
        return mi;
    }

    /// <summary>
    /// Returns quietly when nothing on the clipboard decodes or the large-size prompt is declined.
    /// Only the listed exception types become an error dialog showing the exception message; any
    /// other exception propagates.
    /// </summary>
    private void PasteImageAsReferenceLayer()
    {
        try
        {
            var decoded = TryDecodeClipboardImage();
            if (decoded is null)
            {
                return;
            }

            // Receives the decoded pixel size, and a false result cancels the paste before any
            // layer is added.
            if (!ConfirmLargeReferenceImage(decoded.Width, decoded.Height))
            {
                return;
            }

            _viewModel.Layers.AddReferenceLayer(decoded, PSet.App.Resources.Strings.Main_ClipboardLayerName);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or NotSupportedException or ArgumentException or OutOfMemoryException)
        {
            System.Windows.MessageBox.Show(this, string.Format(PSet.App.Resources.Strings.Main_ClipboardPasteFailed, ex.Message),
                PSet.App.Resources.Strings.Main_ReferencePasteTitle,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns null when neither source gives an image. PNG data that is missing, is not a Stream
    /// or has no frames falls through to the generic image path.
    /// </summary>
    private static DecodedImage? TryDecodeClipboardImage()
    {
        var data = System.Windows.Clipboard.GetDataObject();
        if (data?.GetDataPresent("PNG") == true)
        {
            if (data.GetData("PNG") is Stream pngStream)
            {
                // OnLoad decodes the whole frame into memory during construction, so the pixels
                // stay readable after the clipboard stream is released.
                var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
                    pngStream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count > 0)
                {
                    return BitmapSourceToDecodedImage(decoder.Frames[0]);
                }
            }
        }

        if (!System.Windows.Clipboard.ContainsImage())
        {
            return null;
        }

        if (System.Windows.Clipboard.GetImage() is not { } source)
        {
            return null;
        }

        return BitmapSourceToDecodedImage(source);
    }

    /// <summary>WPF の <see cref="System.Windows.Media.Imaging.BitmapSource"/> をストレート Bgra32 の <see cref="DecodedImage"/> に変換する。</summary>
    private static DecodedImage BitmapSourceToDecodedImage(System.Windows.Media.Imaging.BitmapSource source)
    {
        // Any other format is converted to Bgra32 with no palette and an alpha threshold of 0, so
        // the byte layout below is always four bytes per pixel.
        if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
        {
            source = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        }

        int w = source.PixelWidth;
        int h = source.PixelHeight;
        // Rows are packed with no padding. A 3x2 image has a 12-byte stride and a 24-byte buffer.
        int stride = w * BgraBytesPerPixel;
        var bytes = new byte[h * stride];
        source.CopyPixels(bytes, stride, 0);
        // This must run after CopyPixels, because it inspects and rewrites the copied alpha bytes.
        ForceOpaqueIfAlphaLooksUnused(bytes);
        return new DecodedImage { Bgra = bytes, Width = w, Height = h };
    }

    /// <summary>
    /// WPF クリップボードから得た BGRA は A=0 が並びがちで、形式上はストレートでも実質「全面 0 = 完全透明」扱いになる。
    /// 全バイトの alpha が 0 の場合は不透明 (255) に上書きする。
    /// </summary>
    private static void ForceOpaqueIfAlphaLooksUnused(byte[] bgra)
    {
        // Alpha bytes sit at offsets 3, 7, 11 and so on. The first nonzero alpha leaves the buffer
        // untouched. For an 8-byte buffer with both alphas 0, offsets 3 and 7 become 255. An empty
        // buffer is left as it is.
        for (int i = 3; i < bgra.Length; i += BgraBytesPerPixel)
        {
            if (bgra[i] != 0)
            {
                return;
            }
        }

        for (int i = 3; i < bgra.Length; i += BgraBytesPerPixel)
        {
            bgra[i] = 255;
        }
    }

    /// <summary>
    /// Does nothing when no dot layer is active or the region is empty. The selection acts as a
    /// mask only when it is non-empty, so without one the whole cel rectangle is copied.
    /// </summary>
    private void CopySelectionToClipboard()
    {
        var c = _viewModel.Toolbox.Context;
        if (!TryGetMoveScopedRegion(c.Project, out var layer, out var rect))
        {
            return;
        }

        var sel = c.Project.Selection;
        ISelectionMask? mask = sel is { IsEmpty: false } ? sel : null;
        // The same frame, rect and mask go into both the pixel read and the work read.
        var pixels = SelectionEditOperations.ReadPixels(layer, c.Project.ViewState.CurrentFrameIndex, rect, mask, c.Project.Palette.CanvasDefaultIndex);
        var work = ClipboardSupport.DotDataClipboardFormat.ReadWork(layer, c.Project.ViewState.CurrentFrameIndex, rect, mask);
        // The clipboard data records the rect's origin, the palette and the canvas default index
        // along with the pixels.
        ClipboardSupport.DotDataClipboardFormat.Write(
            pixels,
            rect.Width,
            rect.Height,
            rect.X,
            rect.Y,
            c.Project.Palette,
            c.Project.Palette.CanvasDefaultIndex,
            work);
    }

    /// <summary>
    /// The frame index is read once, so the clipboard copy and the clear target the same frame.
    /// </summary>
    private void CutSelectionToClipboard()
    {
        var c = _viewModel.Toolbox.Context;
        if (!TryGetMoveScopedRegion(c.Project, out var layer, out var rect))
        {
            return;
        }

        // The lock check comes before the clipboard write, so a refused cut leaves the clipboard
        // unchanged.
        if (layer.IsEffectivelyLocked)
        {
            _viewModel.StatusBar.ShowText(PSet.App.Resources.Strings.Main_Status_CannotCutLocked);
            return;
        }

        int frame = c.Project.ViewState.CurrentFrameIndex;
        var sel = c.Project.Selection;
        ISelectionMask? mask = sel is { IsEmpty: false } ? sel : null;
        var pixels = SelectionEditOperations.ReadPixels(layer, frame, rect, mask, c.Project.Palette.CanvasDefaultIndex);
        var work = ClipboardSupport.DotDataClipboardFormat.ReadWork(layer, frame, rect, mask);
        ClipboardSupport.DotDataClipboardFormat.Write(
            pixels,
            rect.Width,
            rect.Height,
            rect.X,
            rect.Y,
            c.Project.Palette,
            c.Project.Palette.CanvasDefaultIndex,
            work);

        // The clear runs only after the clipboard write, so the pixels are captured before they
        // are removed. It goes through the undo stack in c.Undo.
        var clear = SelectionEditOperations.ClearRegion(
            layer,
            frame,
            rect,
            mask,
            "切り取り",
            c.Project.Palette.CanvasDefaultIndex);
        CelWriteExecutor.Execute(c.Undo, layer, clear);
    }

    /// <summary>
    /// Unlike copy and cut, this needs a non-empty selection and clears only inside its mask, over
    /// the selection bounds.
    /// </summary>
    private void DeleteSelection()
    {
        var c = _viewModel.Toolbox.Context;
        var sel = c.Project.Selection;
        if (sel is null || sel.IsEmpty)
        {
            return;
        }

        if (c.Project.RootFolder.FindById(c.Project.ActiveLayerId) is not DotLayer layer)
        {
            return;
        }

        if (layer.IsEffectivelyLocked)
        {
            _viewModel.StatusBar.ShowText(PSet.App.Resources.Strings.Main_Status_CannotDeleteLocked);
            return;
        }

        if (!layer.IsVisible)
        {
            // 非表示の Dot 層にはドット削除しない（誤操作防止）
            _viewModel.StatusBar.ShowText(PSet.App.Resources.Strings.Main_Status_CannotDeleteHidden);
            return;
        }

        var cmd = SelectionEditOperations.ClearRegion(
            layer,
            c.Project.ViewState.CurrentFrameIndex,
            sel.Bounds,
            sel,
            "削除",
            c.Project.Palette.CanvasDefaultIndex);
        CelWriteExecutor.Execute(c.Undo, layer, cmd);
    }

    /// <summary>移動ツールスナップショットと同じスコープ: 選択が空なら Dot 層矩形、非空なら選択矩形（画素＋ワーク用）。</summary>
    private static bool TryGetMoveScopedRegion(Project project, out DotLayer layer, out RectI rect)
    {
        // Both out values are set before any check, so callers must ignore them when the method
        // returns false.
        layer = null!;
        rect = default;
        if (project.RootFolder.FindById(project.ActiveLayerId) is not DotLayer dot)
        {
            return false;
        }

        layer = dot;
        // GetOrCreate is called on the current frame only to get the cel size for the no-selection
        // case.
        var cel = layer.Cels.GetOrCreate(project.ViewState.CurrentFrameIndex);
        var sel = project.Selection;
        // With no selection and a 32x16 cel, rect is (0, 0, 32, 16). An empty rect makes the
        // method return false.
        rect = sel is { IsEmpty: false } ? sel.Bounds : new RectI(0, 0, cel.Width, cel.Height);
        return !rect.IsEmpty;
    }

    /// <summary>
    /// Each layer-panel button forwards to a single call on the layers view model and does no
    /// checks of its own.
    /// </summary>
    private void AddFolder_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        _viewModel.Layers.AddFolder();
    }

    private void DuplicateLayer_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        _viewModel.Layers.DuplicateActive();
    }

    private void ToggleClipping_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        _viewModel.Layers.ToggleClippingActive();
    }

    private void DeleteLayer_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The warning appears only when a selected layer is non-empty. Any answer other than Yes
        // cancels, and empty layers are deleted without asking.
        if (_viewModel.Layers.IsAnySelectedNonEmpty()
            && System.Windows.MessageBox.Show(this,
                PSet.App.Resources.Strings.Main_DeleteLayerConfirm,
                PSet.App.Resources.Strings.Main_DeleteLayerTitle,
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        _viewModel.Layers.DeleteSelected();
    }

    /// <summary>
    /// The preview event reaches this handler before the slider's own mouse handling, so the drag
    /// begins before the value changes.
    /// </summary>
    private void LayerOpacitySlider_OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _viewModel.Layers.BeginActiveOpacityDrag();
    }

    /// <summary>
    /// The commit on release pairs with the begin on press, bracketing the slider drag.
    /// </summary>
    private void LayerOpacitySlider_OnPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _viewModel.Layers.CommitActiveOpacityDrag();
    }
}
