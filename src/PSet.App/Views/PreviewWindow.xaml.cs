/*
 * Hosts the preview of the current picture and forwards window events to PreviewWindowViewModel,
 * which holds the preview settings. Closing only hides the window unless ForceClose was called, so
 * the same instance can be shown again. Visibility changes switch the view model active or
 * inactive and pass it the scroll viewport size. The DPI scale is sent on load, on DPI change and
 * on rebind. A middle-button drag pans the scroll viewer, and background, CRT and color choices go
 * to the view model's async methods.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PSet.App.ViewModels;
using PSet.Core.Model;
using PSet.Core.Services;

namespace PSet.App.Views;

/// <summary>
/// 作成中の絵をプレビュー表示するウインドウ。背景（市松模様／単色）や CRT 風の表示を
/// 切り替えられます。
/// </summary>
public partial class PreviewWindow : System.Windows.Window
{
    /// <summary>
    /// Not readonly: Rebind swaps in another view model while the window stays open.
    /// </summary>
    private PreviewWindowViewModel _viewModel;
    /// <summary>
    /// Set only by ForceClose. While it is false, the Closing handler cancels the close and hides
    /// the window.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Pan state captured on middle-button press: the mouse position relative to the window and the
    /// scroll offsets at that moment.
    /// </summary>
    private bool _isPanning;
    private Point _panStartMouse;
    private double _panStartHorizontalOffset;
    private double _panStartVerticalOffset;

    public PreviewWindow(PreviewWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        IsVisibleChanged += OnIsVisibleChanged;
        // The scale is sent again on load and whenever the window's DPI changes.
        Loaded += (_, _) => UpdateRenderScale();
        DpiChanged += (_, _) => UpdateRenderScale();
    }

    /// <summary>
    /// DPI 倍率をレンダラーに渡す。
    /// </summary>
    private void UpdateRenderScale()
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        _viewModel.SetRenderScale(dpi.DpiScaleX, dpi.DpiScaleY);
    }

    /// <summary>
    /// 表示するビューモデルを差し替える。最前面表示とズームの選択は引き継ぐ。
    /// </summary>
    public void Rebind(PreviewWindowViewModel viewModel)
    {
        // The choices are copied into the new view model before it becomes the DataContext, so
        // bindings read the copied values.
        viewModel.IsTopmost = _viewModel.IsTopmost;
        viewModel.ZoomChoice = _viewModel.ZoomChoice;
        _viewModel = viewModel;
        DataContext = _viewModel;
        UpdateRenderScale();
        // A hidden window gets no activation here; OnIsVisibleChanged activates the view model
        // once the window is shown.
        if (IsVisible)
        {
            _viewModel.SetActive(true);
            _viewModel.SetViewport(new Size(Scroller.ActualWidth, Scroller.ActualHeight));
        }
    }

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding deactivates the view model. Showing activates it and sends the scroller's current
        // size.
        _viewModel.SetActive(IsVisible);
        if (IsVisible)
        {
            _viewModel.SetViewport(new Size(Scroller.ActualWidth, Scroller.ActualHeight));
        }
    }

    private void Window_OnClosing(object sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }
        // Cancelling the close and hiding keeps the window and its view model for the next time it
        // is shown.
        e.Cancel = true;
        Hide();
    }

    private void Scroller_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _viewModel.SetViewport(e.NewSize);
    }

    private void Scroller_OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only the middle button pans; other buttons are left to the content.
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }
        _isPanning = true;
        _panStartMouse = e.GetPosition(this);
        _panStartHorizontalOffset = Scroller.HorizontalOffset;
        _panStartVerticalOffset = Scroller.VerticalOffset;
        Scroller.Cursor = Cursors.Hand;
        // Capture keeps move and up events coming while the pointer is outside the scroller.
        System.Windows.Input.Mouse.Capture(Scroller);
        // Marking the preview event handled stops the middle click from reaching the content.
        e.Handled = true;
    }

    private void Scroller_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }
        Point current = e.GetPosition(this);
        // Offsets are computed from the start point and move opposite to the drag, so the content
        // follows the pointer: with a start offset of 100 and a drag 30 to the right, the offset
        // becomes 70.
        Scroller.ScrollToHorizontalOffset(_panStartHorizontalOffset - (current.X - _panStartMouse.X));
        Scroller.ScrollToVerticalOffset(_panStartVerticalOffset - (current.Y - _panStartMouse.Y));
    }

    private void Scroller_OnMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }
        _isPanning = false;
        Scroller.Cursor = Cursors.Arrow;
        // Releasing capture returns mouse events to normal routing.
        System.Windows.Input.Mouse.Capture(null);
    }

    private async void CheckerBackground_OnChecked(object sender, RoutedEventArgs e)
    {
        await _viewModel.SetBackgroundKindAsync(PreviewBackgroundKind.Checkerboard);
    }

    private async void SolidBackground_OnChecked(object sender, RoutedEventArgs e)
    {
        await _viewModel.SetBackgroundKindAsync(PreviewBackgroundKind.Color);
    }

    private async void Crt_OnChecked(object sender, RoutedEventArgs e)
    {
        await _viewModel.SetCrtEnabledAsync(true);
    }

    private async void Crt_OnUnchecked(object sender, RoutedEventArgs e)
    {
        await _viewModel.SetCrtEnabledAsync(false);
    }

    private async void CrtSettings_OnClick(object sender, RoutedEventArgs e)
    {
        // NotifyCrtSettingsChanged is handed to the dialog. The settings are saved only when Edit
        // returns true.
        if (CrtSettingsDialog.Edit(this, _viewModel.CrtSettings, _viewModel.NotifyCrtSettingsChanged))
        {
            await _viewModel.SaveCrtSettingsAsync();
        }
    }

    private async void BackgroundColor_OnClick(object sender, RoutedEventArgs e)
    {
        // Only R, G and B are read from BackgroundColor. The view model is updated only if the
        // picker returns true.
        Rgb24 current = new Rgb24(_viewModel.BackgroundColor.R, _viewModel.BackgroundColor.G, _viewModel.BackgroundColor.B);
        if (ColorPickerWindow.PickColor(this, current, out Rgb24 picked))
        {
            await _viewModel.SetBackgroundColorAsync(picked);
        }
    }
}
