/*
 * The editing canvas: shows the canvas view model's bands, onion skins, floating preview and
 * overlays, turns mouse input into dot coordinates for the active tool, zooms and scrolls the
 * viewport, and pans while Space is held or with the hand tool. A Space press that did not pan is reported as a tap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PSet.App.ViewModels;
using PSet.Core.Geometry;
using PSet.Core.Tools;

namespace PSet.App.Views;

public partial class CanvasView : UserControl
{
    /// <summary>
    /// True from a fresh Space press until its release; a press typed into a TextBox never sets it.
    /// </summary>
    private bool _spaceHeld;
    /// <summary>
    /// Cleared on each fresh Space press and set by any pan start, so a release without a pan
    /// counts as a tap.
    /// </summary>
    private bool _spacePanned;
    /// <summary>
    /// Non-null while a pan drag runs; holds the press point in Scroller coordinates.
    /// </summary>
    private Point? _panStart;
    /// <summary>
    /// Scroll offsets at the pan start, which the drag moves opposite the pointer.
    /// </summary>
    private Point _panStartOffset;
    /// <summary>
    /// Blocks a second button press from starting another stroke before the first is released.
    /// </summary>
    private bool _toolPressed;

    public CanvasView()
    {
        InitializeComponent();
        Surface.MouseDown += Surface_OnMouseDown;
        Surface.MouseMove += Surface_OnMouseMove;
        Surface.MouseUp += Surface_OnMouseUp;
        Surface.MouseLeave += (_, _) => StatusBar?.SetPointerDot(null);
        Scroller.PreviewMouseWheel += Scroller_OnPreviewMouseWheel;
        // The key hooks go on the hosting window so Space is seen wherever focus is; the window is
        // looked up on Loaded, once the control is part of it.
        Loaded += (_, _) =>
        {
            var window = Window.GetWindow(this);
            window.PreviewKeyDown += Window_OnPreviewKeyDown;
            window.PreviewKeyUp += Window_OnPreviewKeyUp;
        };
    }

    public StatusBarViewModel? StatusBar { get; set; }

    public ToolboxViewModel? Toolbox { get; set; }

    /// <summary>Raised when a tool stroke begins (mouse pressed over the canvas) and ends.</summary>
    public event Action? StrokeStarted;

    public event Action? StrokeEnded;

    /// <summary>Raised when Space is released without having panned the view.</summary>
    public event Action? SpaceTapped;

    private CanvasViewModel? ViewModel => DataContext as CanvasViewModel;

    public void CenterCanvasInViewport()
    {
        // Layout is updated first so extent and viewport reflect a zoom just applied; centring
        // scrolls to half the overflow, e.g. extent 1000 and viewport 600 give offset 200.
        Scroller.UpdateLayout();
        Scroller.ScrollToHorizontalOffset((Scroller.ExtentWidth - Scroller.ViewportWidth) / 2);
        Scroller.ScrollToVerticalOffset((Scroller.ExtentHeight - Scroller.ViewportHeight) / 2);
    }

    public void ZoomToFit()
    {
        ViewModel?.ZoomToFit(new Size(Scroller.ViewportWidth, Scroller.ViewportHeight));
        CenterCanvasInViewport();
    }

    public void ZoomTo100AtViewportCenter() => ZoomKeepingCenter(() => ViewModel?.ZoomTo100Command.Execute(null));

    public void ZoomInAtViewportCenter() => ZoomKeepingCenter(() => ViewModel?.ZoomInCommand.Execute(null));

    public void ZoomOutAtViewportCenter() => ZoomKeepingCenter(() => ViewModel?.ZoomOutCommand.Execute(null));

    /// <summary>Shows the transform handles of the active transform tool, or hides them.</summary>
    public void RefreshTransformHandlesOverlay()
    {
        TransformHandles.Bounds = Toolbox?.ActiveTool is TransformTool transform ? transform.GetHandleBounds(Toolbox.Context) : null;
    }

    /// <summary>The point of the canvas under the viewport centre stays there across the zoom.</summary>
    private void ZoomKeepingCenter(Action zoom)
    {
        // Fraction of the extent under the viewport centre, e.g. offset 200, viewport 600 and
        // extent 1000 give 0.5; an empty extent uses the middle.
        double x = Scroller.ExtentWidth > 0 ? (Scroller.HorizontalOffset + Scroller.ViewportWidth / 2) / Scroller.ExtentWidth : 0.5;
        double y = Scroller.ExtentHeight > 0 ? (Scroller.VerticalOffset + Scroller.ViewportHeight / 2) / Scroller.ExtentHeight : 0.5;
        zoom();
        Scroller.UpdateLayout();
        // The same fraction is mapped onto the new extent, e.g. 0.5 of 2000 minus 300 gives offset
        // 700.
        Scroller.ScrollToHorizontalOffset(x * Scroller.ExtentWidth - Scroller.ViewportWidth / 2);
        Scroller.ScrollToVerticalOffset(y * Scroller.ExtentHeight - Scroller.ViewportHeight / 2);
    }

    private void Scroller_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Ctrl+wheel zooms one step; the plain wheel scrolls.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || ViewModel is null)
        {
            return;
        }
        ZoomKeepingCenter(() => ViewModel.ZoomAtCursor(e.Delta));
        // Handled keeps the scroller from also scrolling on this wheel turn.
        e.Handled = true;
    }

    private ToolPointerEventArgs PointerArgs(MouseEventArgs e, ToolButton button)
    {
        var vm = ViewModel!;
        Point p = e.GetPosition(Surface);
        // Floor keeps points left of or above the canvas negative, e.g. x -0.5 with cell width 8
        // gives -1 rather than 0, so they count as outside.
        var dot = new PointI((int)Math.Floor(p.X / vm.CellWidth), (int)Math.Floor(p.Y / vm.CellHeight));
        // Outside points still reach the tool, flagged by inside, since capture keeps moves coming
        // while the pointer is off the canvas.
        bool inside = dot.X >= 0 && dot.Y >= 0 && dot.X < vm.CanvasDotWidth && dot.Y < vm.CanvasDotHeight;
        return new ToolPointerEventArgs(dot, inside, CurrentModifiers(), button);
    }

    private static ToolModifiers CurrentModifiers()
    {
        ModifierKeys keys = Keyboard.Modifiers;
        var modifiers = ToolModifiers.None;
        if ((keys & ModifierKeys.Shift) != 0) modifiers |= ToolModifiers.Shift;
        if ((keys & ModifierKeys.Control) != 0) modifiers |= ToolModifiers.Ctrl;
        if ((keys & ModifierKeys.Alt) != 0) modifiers |= ToolModifiers.Alt;
        return modifiers;
    }

    private void Surface_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        // Space, the middle button or the hand tool pans the view instead of reaching the tool.
        if (_spaceHeld || e.ChangedButton == MouseButton.Middle || Toolbox?.ActiveTool is HandTool)
        {
            _panStart = e.GetPosition(Scroller);
            _panStartOffset = new Point(Scroller.HorizontalOffset, Scroller.VerticalOffset);
            // Any pan sets this, so releasing Space after a drag is not reported as a tap.
            _spacePanned = true;
            // Capture keeps move and up events coming when the pointer leaves the surface
            // mid-drag.
            Surface.CaptureMouse();
            e.Handled = true;
            return;
        }
        if (Toolbox is null || ViewModel is null || _toolPressed)
        {
            return;
        }
        _toolPressed = true;
        Surface.CaptureMouse();
        StrokeStarted?.Invoke();
        // Only the right button maps to Right; the middle one pans above, and every other button
        // draws as Left.
        Toolbox.ActiveTool.OnPointerDown(Toolbox.Context, PointerArgs(e, e.ChangedButton == MouseButton.Right ? ToolButton.Right : ToolButton.Left));
        // Handles are refreshed after each tool call, as the call may change the transform tool's
        // handle bounds.
        RefreshTransformHandlesOverlay();
        e.Handled = true;
    }

    private void Surface_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }
        // A running pan takes over moves entirely and leaves the status bar's pointer dot as it
        // was.
        if (_panStart is { } start)
        {
            Point now = e.GetPosition(Scroller);
            // The offset moves against the drag, so dragging right by 50 from offset 200 scrolls
            // to 150.
            Scroller.ScrollToHorizontalOffset(_panStartOffset.X - (now.X - start.X));
            Scroller.ScrollToVerticalOffset(_panStartOffset.Y - (now.Y - start.Y));
            return;
        }
        // Right is reported only while that button is held; a plain hover reports Left.
        var args = PointerArgs(e, e.RightButton == MouseButtonState.Pressed ? ToolButton.Right : ToolButton.Left);
        StatusBar?.SetPointerDot(args.IsInsideCanvas ? args.Dot : null);
        if (_toolPressed && Toolbox is not null)
        {
            Toolbox.ActiveTool.OnPointerMove(Toolbox.Context, args);
            RefreshTransformHandlesOverlay();
        }
    }

    private void Surface_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A pan ends on any button release, not only the one that started it.
        if (_panStart is not null)
        {
            _panStart = null;
            Surface.ReleaseMouseCapture();
            return;
        }
        if (!_toolPressed || Toolbox is null)
        {
            return;
        }
        _toolPressed = false;
        Surface.ReleaseMouseCapture();
        Toolbox.ActiveTool.OnPointerUp(Toolbox.Context, PointerArgs(e, e.ChangedButton == MouseButton.Right ? ToolButton.Right : ToolButton.Left));
        RefreshTransformHandlesOverlay();
        // Fires after the tool's up handling and the handle refresh, closing the StrokeStarted of
        // the same press.
        StrokeEnded?.Invoke();
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space typed into a TextBox is left alone so text entry keeps its spaces.
        if (e.Key != Key.Space || e.OriginalSource is TextBox)
        {
            return;
        }
        // Auto-repeat leaves the state as it is, so holding Space and then dragging still counts
        // as a pan.
        if (!e.IsRepeat)
        {
            _spaceHeld = true;
            _spacePanned = false;
        }
        // Repeats are handled too, so a held Space does not reach other controls.
        e.Handled = true;
    }

    private void Window_OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // A release whose press was ignored, such as one in a TextBox, passes through untouched.
        if (e.Key != Key.Space || !_spaceHeld)
        {
            return;
        }
        _spaceHeld = false;
        e.Handled = true;
        // A tap is a release with no pan since the fresh press.
        if (!_spacePanned)
        {
            SpaceTapped?.Invoke();
        }
    }
}
