/*
 * Code-behind for the timeline window. It shows a frame grid whose rows are the view model's layer
 * rows minus reference layers, with one generated template column per frame number after a fixed
 * first column. Keyboard shortcuts, button clicks and header clicks are forwarded to the view
 * model. A left press on a frame cell captures the mouse and drives BeginCellDrag, then
 * ContinueCellDrag on moves, then EndCellDrag. Visibility changes drive SetActive and SetViewport,
 * and Rebind swaps in a new view model while carrying over the topmost and zoom settings. Closing
 * only hides the window unless ForceClose is used.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PSet.App.Converters;
using PSet.App.ViewModels;
using PSet.Core.Model;

namespace PSet.App.Views;

public partial class TimelineWindow : Window
{
    /// <summary>
    /// Static instances are shared by every generated column; each column tells them apart through
    /// a ConverterParameter holding its own frame index.
    /// </summary>
    private static readonly TimelineCellStateConverter CellStateConverter = new();
    private static readonly TimelineHeaderHighlightConverter HeaderHighlightConverter = new();
    private static readonly TimelineCellHighlightConverter CellHighlightConverter = new();

    private TimelineWindowViewModel _viewModel;
    /// <summary>
    /// Set only by ForceClose; while it is false, Window_OnClosing cancels the close and hides the
    /// window instead.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True from a left press on a frame cell until the button is released or capture is lost;
    /// mouse moves are ignored while it is false.
    /// </summary>
    private bool _isDraggingCell;
    /// <summary>
    /// Filtered view over the current view model's layer rows; BindFrameGridRows points it at the
    /// new rows whenever the view model changes.
    /// </summary>
    private readonly CollectionViewSource _rowsViewSource = new();

    public TimelineWindow(TimelineWindowViewModel viewModel)
    {
        this.InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        // Rebind removes this handler from the old view model, so only the current model's frame
        // list triggers column rebuilds.
        _viewModel.FrameNumbers.CollectionChanged += OnFrameNumbersChanged;
        IsVisibleChanged += OnIsVisibleChanged;
        _rowsViewSource.Filter += RowsViewSource_OnFilter;
        FrameGrid.LostMouseCapture += FrameGrid_OnLostMouseCapture;
        BindFrameGridRows();
        RebuildFrameColumns();

        // The render scale depends on the monitor DPI, which is read once the window has loaded
        // and read again when the DPI changes.
        Loaded += (_, _) => UpdateRenderScale();
        DpiChanged += (_, _) => UpdateRenderScale();
    }

    private void UpdateRenderScale()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        _viewModel.SetRenderScale(dpi.DpiScaleX, dpi.DpiScaleY);
    }

    private void RowsViewSource_OnFilter(object sender, FilterEventArgs e)
    {
        // Only reference-layer rows are hidden; every other item is accepted, including items that
        // are not LayerNodeViewModel.
        e.Accepted = !(e.Item is LayerNodeViewModel { Node: ReferenceLayer });
    }

    private void BindFrameGridRows()
    {
        _rowsViewSource.Source = _viewModel.Layers.Rows;
        // Binding with the CollectionViewSource as Source makes WPF use its filtered view as the
        // grid's items, so the reference-layer filter applies.
        FrameGrid.SetBinding(
            System.Windows.Controls.ItemsControl.ItemsSourceProperty,
            new System.Windows.Data.Binding { Source = _rowsViewSource });
    }

    public void Rebind(TimelineWindowViewModel viewModel)
    {
        // The user's topmost and zoom settings are copied to the new model before the old one is
        // dropped.
        viewModel.IsTopmost = _viewModel.IsTopmost;
        viewModel.ZoomChoice = _viewModel.ZoomChoice;

        // The old model is detached first and deactivated only if it was active, that is, while
        // the window is shown.
        _viewModel.FrameNumbers.CollectionChanged -= OnFrameNumbersChanged;
        if (IsVisible)
        {
            _viewModel.SetActive(false);
        }

        _viewModel = viewModel;
        DataContext = _viewModel;
        _viewModel.FrameNumbers.CollectionChanged += OnFrameNumbersChanged;
        BindFrameGridRows();
        RebuildFrameColumns();

        // Activation follows visibility, as in OnIsVisibleChanged: a hidden window leaves the new
        // model inactive until it is shown.
        if (IsVisible)
        {
            _viewModel.SetActive(true);
            // No SizeChanged event fires on rebind, so the new model gets the scroller's current
            // size directly.
            _viewModel.SetViewport(new Size(PlaybackScroller.ActualWidth, PlaybackScroller.ActualHeight));
        }
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding deactivates the model; showing reactivates it and sends the scroller size, which
        // may have changed while the window was hidden.
        _viewModel.SetActive(IsVisible);
        if (IsVisible)
        {
            _viewModel.SetViewport(new Size(PlaybackScroller.ActualWidth, PlaybackScroller.ActualHeight));
        }
    }

    private void PlaybackScroller_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _viewModel.SetViewport(e.NewSize);
    }

    public double PreviewHeight
    {
        // Before layout ActualHeight is 0, so the getter falls back to the row's declared height
        // value.
        get => PreviewRow.ActualHeight > 0 ? PreviewRow.ActualHeight : PreviewRow.Height.Value;
        // The setter clamps to the row's minimum: with MinHeight 80, setting 50 gives a height of
        // 80.
        set => PreviewRow.Height = new GridLength(Math.Max(PreviewRow.MinHeight, value));
    }

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    private void Window_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        // Cancelling and hiding keeps the window and its view model alive, so the window can be
        // shown again.
        e.Cancel = true;
        Hide();
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Every Ctrl combination goes to HandleControlShortcut and returns, so Ctrl+Space does not
        // toggle playback.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            HandleControlShortcut(e);
            return;
        }

        // Space toggles playback once per press, not on auto-repeat, and not while an editable
        // TextBox has focus, so typed spaces reach the text.
        if (e.Key == Key.Space && !e.IsRepeat && !IsTextBoxFocused())
        {
            _viewModel.TogglePlayback();
            e.Handled = true;
        }
    }

    private void HandleControlShortcut(KeyEventArgs e)
    {
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var handled = true;
        var moveFocusAway = true;
        // Case order matters: the shift-guarded arrows are tested before the plain ones, so
        // Ctrl+Shift+Left jumps to the first frame instead of stepping back.
        switch (e.Key)
        {
            case Key.Left when shift:
                _viewModel.MoveToFirstFrame();
                break;
            case Key.Right when shift:
                _viewModel.MoveToLastFrame();
                break;
            case Key.Left:
                _viewModel.MoveToPreviousFrame();
                break;
            case Key.Right:
                _viewModel.MoveToNextFrame();
                break;
            // Ctrl+Enter toggles playback without moving focus; a repeated Enter falls to default
            // and is left unhandled.
            case Key.Enter when !e.IsRepeat:
                _viewModel.TogglePlayback();
                moveFocusAway = false;
                break;
            default:
                handled = false;
                break;
        }

        // Unrecognised Ctrl keys are not marked handled, so other handlers and controls still
        // receive them.
        if (!handled)
        {
            return;
        }

        e.Handled = true;
        if (moveFocusAway)
        {
            // Pulling focus off text inputs after frame navigation means a later Space is not
            // blocked by IsTextBoxFocused.
            MoveFocusAwayFromInputs();
        }
    }

    private static bool IsTextBoxFocused()
    {
        // Read-only text boxes do not count, so Space still toggles playback while one of them has
        // focus.
        return Keyboard.FocusedElement is System.Windows.Controls.TextBox { IsReadOnly: false };
    }

    private void RootPanel_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click inside a TextBox keeps focus there for editing; any other click in the panel
        // moves keyboard focus to the window.
        if (FindAncestorOrSelf<System.Windows.Controls.TextBox>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        MoveFocusAwayFromInputs();
    }

    private void MoveFocusAwayFromInputs()
    {
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Walks up visual parents starting from the source itself; returns null for a null source or
    /// when no ancestor matches.
    /// </summary>
    private static T? FindAncestorOrSelf<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T match)
            {
                return match;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    private void OnFrameNumbersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RebuildFrameColumns();
    }

    private void RebuildFrameColumns()
    {
        // Column 0 is kept. The frame columns are rebuilt completely on any change to the frame
        // list rather than updated one by one.
        while (FrameGrid.Columns.Count > 1)
        {
            FrameGrid.Columns.RemoveAt(FrameGrid.Columns.Count - 1);
        }

        // Column index follows frame index: three frame numbers give frame columns for indices 0,
        // 1 and 2.
        for (var index = 0; index < _viewModel.FrameNumbers.Count; index++)
        {
            FrameGrid.Columns.Add(BuildFrameColumn(index));
        }
    }

    private DataGridTemplateColumn BuildFrameColumn(int frameIndex)
    {
        var headerCell = new FrameworkElementFactory(typeof(Border));
        headerCell.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        headerCell.SetValue(Border.PaddingProperty, new Thickness(2));
        // The converter compares CurrentFrameIndex with this column's frameIndex to highlight the
        // header of the current frame.
        headerCell.SetBinding(Border.BackgroundProperty, new Binding("CurrentFrameIndex")
        {
            Source = _viewModel,
            Converter = HeaderHighlightConverter,
            ConverterParameter = frameIndex
        });
        // A header click selects its frame and is marked handled, so the grid does not act on the
        // same press.
        headerCell.AddHandler(UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                _viewModel.SelectFrame(frameIndex);
                e.Handled = true;
            }));
        var numberText = new FrameworkElementFactory(typeof(TextBlock));
        // Header labels are one-based: frame index 0 shows "1".
        numberText.SetValue(TextBlock.TextProperty, (frameIndex + 1).ToString());
        numberText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        headerCell.AppendChild(numberText);

        var cellBorder = new FrameworkElementFactory(typeof(Border));
        // The int Tag is what TryHitCell looks for to recognise a frame cell and read its frame
        // index, so drag hit-testing depends on it.
        cellBorder.SetValue(FrameworkElement.TagProperty, frameIndex);
        cellBorder.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        cellBorder.SetBinding(Border.BackgroundProperty, new Binding("CurrentFrameIndex")
        {
            Source = _viewModel,
            Converter = CellHighlightConverter,
            ConverterParameter = frameIndex
        });

        var cellText = new FrameworkElementFactory(typeof(TextBlock));
        // The row's Node is converted to this frame's cell text, with the frame index passed as
        // parameter.
        cellText.SetBinding(TextBlock.TextProperty, new Binding("Node")
        {
            Converter = CellStateConverter,
            ConverterParameter = frameIndex
        });
        cellText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cellText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        cellBorder.AppendChild(cellText);

        var column = new DataGridTemplateColumn
        {
            Width = 32,
            CanUserResize = false,
            CanUserSort = false,
            HeaderTemplate = new DataTemplate { VisualTree = headerCell },
            CellTemplate = new DataTemplate { VisualTree = cellBorder }
        };

        return column;
    }

    private void FrameGrid_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that do not land in a frame cell of a layer row pass through to the grid
        // untouched.
        if (!TryHitCell(e.OriginalSource as DependencyObject, out var row, out var frameIndex))
        {
            return;
        }

        // Capturing the mouse on the grid keeps move and release events arriving even when the
        // pointer leaves the grid.
        e.Handled = true;
        Mouse.Capture(FrameGrid);
        _isDraggingCell = true;
        _viewModel.BeginCellDrag(row!.Node, frameIndex);
    }

    private void FrameGrid_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingCell)
        {
            return;
        }

        // Under capture, events come from the grid itself, so the pointer position is hit-tested
        // to find the element actually under it.
        var position = e.GetPosition(FrameGrid);
        var hitResult = VisualTreeHelper.HitTest(FrameGrid, position);
        // Moves over areas that are not cells are ignored, so the drag keeps its last cell.
        if (!TryHitCell(hitResult?.VisualHit, out var row, out var frameIndex))
        {
            return;
        }

        _viewModel.ContinueCellDrag(row!.Node, frameIndex);
    }

    private void FrameGrid_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingCell)
        {
            return;
        }

        // The flag is cleared before releasing capture, because Mouse.Capture(null) raises
        // LostMouseCapture, and its handler then returns early instead of calling EndCellDrag a
        // second time.
        _isDraggingCell = false;
        Mouse.Capture(null);
        _viewModel.EndCellDrag();
    }

    private void FrameGrid_OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (!_isDraggingCell)
        {
            return;
        }

        // Capture lost without a button release still ends the drag exactly once.
        _isDraggingCell = false;
        _viewModel.EndCellDrag();
    }

    /// <summary>
    /// Walks up from the source. The nearest ancestor-or-self element with an int Tag is taken as
    /// the cell, and a DataGridRow whose item is a LayerNodeViewModel as the row. The walk stops
    /// once both are found. It returns false, with row null and frameIndex -1, if either one is
    /// missing.
    /// </summary>
    private static bool TryHitCell(DependencyObject? source, out LayerNodeViewModel? row, out int frameIndex)
    {
        row = null;
        frameIndex = -1;

        FrameworkElement? cellElement = null;
        LayerNodeViewModel? rowItem = null;
        var current = source;
        while (current is not null)
        {
            if (cellElement is null && current is FrameworkElement frameworkElement && frameworkElement.Tag is int)
            {
                cellElement = frameworkElement;
            }

            if (current is DataGridRow gridRow && gridRow.Item is LayerNodeViewModel rowViewModel)
            {
                rowItem = rowViewModel;
            }

            if (cellElement is not null && rowItem is not null)
            {
                break;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        if (cellElement is null || rowItem is null)
        {
            return false;
        }

        row = rowItem;
        frameIndex = (int)cellElement.Tag!;
        return true;
    }

    /// <summary>
    /// The toolbar handlers below forward directly to view model commands and keep no local state.
    /// </summary>
    private void InsertEmptyFrame_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.InsertEmptyFrame();
    }

    private void InsertDuplicateFrame_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.InsertDuplicateFrame();
    }

    private void RemoveFrame_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.RemoveCurrentFrame();
    }

    private void MoveFrameBackward_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.MoveFrameBackward();
    }

    private void MoveFrameForward_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.MoveFrameForward();
    }

    private void SelectPreviousFrame_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.MoveToPreviousFrame();
    }

    private void SelectNextFrame_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.MoveToNextFrame();
    }

    private void PlayForward_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PlayForward();
    }

    private void PlayReverse_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.PlayReverse();
    }

    private void Stop_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Stop();
    }
}
