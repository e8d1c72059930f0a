/*
 * Hosts the layer-by-frame grid and routes input to the view model. The grid keeps a fixed
 * layer-name column and adds one template column per entry in FrameNumbers, rebuilding them
 * whenever that collection changes. Rows come through a filtered view that hides reference layers.
 * Mouse handlers walk up the visual tree to find the row and the frame index stored in a cell's
 * Tag, then drive a begin, continue and end drag sequence on the view model while the mouse is
 * captured. Closing only hides the window unless ForceClose is used, and the content can be lent
 * out for docking and returned.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PSet.App.Converters;
using PSet.App.Resources;
using PSet.App.ViewModels;
using PSet.Core.Model;
using PSet.Core.Tools;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Cursors = System.Windows.Input.Cursors;
using DataGridRow = System.Windows.Controls.DataGridRow;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;

namespace PSet.App.Views;

/// <summary>
/// タイムラインウィンドウ。レイヤー×フレームのグリッドとフレーム操作ツールを搭載している。
/// </summary>
public partial class TimelineWindow : Window {
  /// <summary>
  /// UpdateDockToggleAppearance also looks up each key with "Fill" appended, to set the button Tag.
  /// </summary>
  private const string IconDockKey = "IconPanelDock";
  private const string IconUndockKey = "IconPanelDetach";

  /// <summary>
  /// Rebind replaces this field. Frame column bindings name the view model as Source, so they keep
  /// the instance that was current when the columns were built.
  /// </summary>
  private TimelineWindowViewModel _viewModel;
  /// <summary>
  /// Only ForceClose sets this; until then, Window_OnClosing cancels every close.
  /// </summary>
  private bool _allowClose;
  /// <summary>
  /// Set from a press on a cell until the left button is released. The move and up handlers ignore
  /// input unless a cell drag is in progress.
  /// </summary>
  private bool _isDraggingCell;
  /// <summary>
  /// Holds the root element handed out by TakeContent. It is non-null exactly while docked, and
  /// Rebind uses it to reach content that is outside this window's tree.
  /// </summary>
  private FrameworkElement? _dockedContent;

  // セルプレビューの表示サイズの上限（論理px）
  private const double CellPreviewMaxSize = 240.0;

  /// <summary>
  /// Wraps Layers.Rows so the filter can drop rows without touching the source collection. The same
  /// instance is reused; Rebind only changes its Source.
  /// </summary>
  private readonly CollectionViewSource _rowsViewSource = new();

  // フレーム列で使う各コンバーターは共有インスタンスを使う
  private static readonly TimelineCellStateConverter CellStateConverter = new();
  /// <summary>
  /// Each frame column passes its own index as ConverterParameter, so one converter instance serves
  /// every column.
  /// </summary>
  private static readonly TimelineHeaderHighlightConverter HeaderHighlightConverter = new();
  private static readonly TimelineCellHighlightConverter CellHighlightConverter = new();

  /// <summary>
  /// The filter is attached before BindFrameGridRows so that the first view is already filtered.
  /// InitializeComponent must run first because FrameGrid is used below.
  /// </summary>
  public TimelineWindow(TimelineWindowViewModel viewModel) {
    InitializeComponent();
    _viewModel = viewModel;
    DataContext = _viewModel;
    _viewModel.FrameNumbers.CollectionChanged += OnFrameNumbersChanged;
    IsVisibleChanged += OnIsVisibleChanged;

    _rowsViewSource.Filter += RowsViewSource_OnFilter;
    BindFrameGridRows();
    RebuildFrameColumns();
  }

  /// <summary>
  /// 参照レイヤー（ReferenceLayer）の行はDataGridに出さない。
  /// </summary>
  private void RowsViewSource_OnFilter(object sender, FilterEventArgs e) {
    // Accepts any item that is not a LayerNodeViewModel. A row is rejected only when its Node is a
    // ReferenceLayer.
    e.Accepted = e.Item is not LayerNodeViewModel row || row.Node is not ReferenceLayer;
  }

  private void BindFrameGridRows() {
    _rowsViewSource.Source = _viewModel.Layers.Rows;
    FrameGrid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding { Source = _rowsViewSource });
  }

  /// <summary>
  /// ウィンドウを作り直さず、中身のViewModelだけを差し替える。
  /// </summary>
  public void Rebind(TimelineWindowViewModel viewModel) {
    // Topmost is bound to the view model, so the flag is carried over or the window would lose its
    // current setting.
    viewModel.IsTopmost = _viewModel.IsTopmost;
    // Unsubscribes the old collection so that its frame changes no longer rebuild this grid.
    _viewModel.FrameNumbers.CollectionChanged -= OnFrameNumbersChanged;
    _viewModel = viewModel;
    DataContext = _viewModel;
    // Docked content no longer inherits this window's DataContext, so it needs the new view model
    // set directly.
    if (_dockedContent != null) {
      _dockedContent.DataContext = _viewModel;
    }
    _viewModel.FrameNumbers.CollectionChanged += OnFrameNumbersChanged;
    BindFrameGridRows();
    RebuildFrameColumns();
    // The visibility has not changed, so OnIsVisibleChanged will not activate the new view model;
    // it is done here instead.
    if (IsVisible) {
      _viewModel.SetActive(true);
    }
  }

  /// <summary>
  /// 表示状態に合わせてViewModelのアクティブ状態を切り替える。
  /// </summary>
  private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
    // コンテンツがドック中（親ウィンドウに移動済み）のときはこのウィンドウの表示状態に従わない
    if (IsContentDocked) {
      return;
    }
    // For example, Hide() makes the view model inactive and Show() makes it active again.
    _viewModel.SetActive(IsVisible);
  }

  /// <summary>コンテンツが親ウィンドウに収まっているか。</summary>
  public bool IsContentDocked => _dockedContent != null;

  /// <summary>
  /// The button only raises this event. Moving the content is left to the handler, through
  /// TakeContent and ReturnContent.
  /// </summary>
  public event Action? DockToggleRequested;

  private void ToggleDock_OnClick(object sender, RoutedEventArgs e) {
    DockToggleRequested?.Invoke();
  }

  /// <summary>コンテンツをこのウィンドウから切り離してドックに渡す。</summary>
  public FrameworkElement TakeContent() {
    // Call this only while the content is in the window, because a second call finds Content null.
    FrameworkElement content = (FrameworkElement)Content;
    Content = null;
    // Once the content is removed from the window it stops inheriting DataContext, so it is set
    // explicitly here.
    content.DataContext = _viewModel;
    _dockedContent = content;
    // The topmost checkbox is hidden while docked; ReturnContent shows it again.
    TopmostCheckBox.Visibility = Visibility.Collapsed;
    UpdateDockToggleAppearance();
    return content;
  }

  /// <summary>ドックから切り離したコンテンツをこのウィンドウに戻す。</summary>
  public void ReturnContent(FrameworkElement content) {
    _dockedContent = null;
    // Clearing the local value lets the content inherit the window's DataContext again, which
    // Rebind keeps current.
    content.ClearValue(DataContextProperty);
    Content = content;
    TopmostCheckBox.Visibility = Visibility.Visible;
    UpdateDockToggleAppearance();
  }

  private void UpdateDockToggleAppearance() {
    // For example, while docked this picks IconPanelDetach and IconPanelDetachFill. If a resource
    // is missing or there is no Application, null is assigned.
    string key = IsContentDocked ? IconUndockKey : IconDockKey;
    DockToggleButton.Content = Application.Current?.TryFindResource(key);
    DockToggleButton.Tag = Application.Current?.TryFindResource(key + "Fill");
    DockToggleButton.ToolTip = IsContentDocked ? Strings.Tl_UndockTip : Strings.Tl_DockTip;
  }

  /// <summary>アプリケーション終了時に閉じ操作を許可してウィンドウを破棄する。</summary>
  public void ForceClose() {
    _allowClose = true;
    Close();
  }

  private void Window_OnClosing(object? sender, CancelEventArgs e) {
    if (_allowClose) {
      return;
    }
    // ウィンドウは破棄せず非表示に戻し、再表示時に状態を保つ
    e.Cancel = true;
    // Hiding fires IsVisibleChanged, which deactivates the view model while keeping the window and
    // its state.
    Hide();
  }

  /// <summary>
  /// このウィンドウがアクティブなときのキー操作を処理する。
  /// Ctrl+←/→はフレーム移動、Ctrl+Shift+←/→は先頭/末尾フレームへ、Ctrl+Enterで再生/停止する。
  /// Ctrlなしのスペースはテキスト入力欄にフォーカスがないときだけ再生/停止する。
  /// </summary>
  private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e) {
    // Ctrl takes precedence. Ctrl+Space goes to HandleControlShortcut, which does not handle it,
    // so nothing happens.
    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
      HandleControlShortcut(e);
    }
    else if (e.Key == Key.Space && !e.IsRepeat && !IsTextBoxFocused()) {
      _viewModel.TogglePlayback();
      e.Handled = true;
    }
  }

  /// <summary>Ctrl+キー操作のフレーム移動（左右）・先頭/末尾フレーム（Shift+左右）・再生/停止（Enter）を行う。</summary>
  private void HandleControlShortcut(KeyEventArgs e) {
    bool isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
    bool handled = true;
    bool moveFocusAway = true;
    switch (e.Key) {
      // The Shift cases must come before the plain Left and Right cases, because the switch takes
      // the first match. Otherwise Ctrl+Shift+Left would step back only one frame.
      case Key.Left when isShift:
        _viewModel.MoveToFirstFrame();
        break;
      case Key.Right when isShift:
        _viewModel.MoveToLastFrame();
        break;
      case Key.Left:
        _viewModel.MoveToPreviousFrame();
        break;
      case Key.Right:
        _viewModel.MoveToNextFrame();
        break;
      // A repeated Enter falls to default and stays unhandled.
      case Key.Enter when !e.IsRepeat:
        // 再生/停止ではフォーカスを移さない
        _viewModel.TogglePlayback();
        moveFocusAway = false;
        break;
      default:
        handled = false;
        break;
    }
    if (!handled) {
      return;
    }
    e.Handled = true;
    if (moveFocusAway) {
      // Focusing the window means later shortcut keys are not taken by a text box.
      MoveFocusAwayFromInputs();
    }
  }

  /// <summary>編集可能なテキスト入力欄がフォーカスされているか。</summary>
  private static bool IsTextBoxFocused() {
    // A read-only TextBox does not count, so the space bar still toggles playback there.
    return Keyboard.FocusedElement is TextBox { IsReadOnly: false };
  }

  /// <summary>
  /// ウィンドウ全体でのマウスダウンを捉え、
  /// テキスト入力欄以外がマウス操作されるとフォーカスをテキスト入力欄から外す。
  /// </summary>
  private void RootPanel_OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
    // Clicks inside a TextBox, or inside any of its visual children, keep the focus where it is.
    if (FindAncestorOrSelf<TextBox>(e.OriginalSource as DependencyObject) != null) {
      return;
    }
    MoveFocusAwayFromInputs();
  }

  /// <summary>テキスト入力欄からフォーカスを外し、ショートカットキー操作が受け取れる状態にする。</summary>
  private void MoveFocusAwayFromInputs() {
    Keyboard.Focus(this);
  }

  private static T? FindAncestorOrSelf<T>(DependencyObject? source) where T : DependencyObject {
    // Checks the element itself first, then each visual parent up to the root, and returns the
    // nearest match.
    for (DependencyObject? current = source; current != null; current = VisualTreeHelper.GetParent(current)) {
      if (current is T match) {
        return match;
      }
    }
    return null;
  }

  private void OnFrameNumbersChanged(object? sender, NotifyCollectionChangedEventArgs e) {
    RebuildFrameColumns();
  }

  /// <summary>
  /// Only the count of FrameNumbers matters, not its values. For example, three entries produce
  /// columns 1 to 3 carrying frame indices 0 to 2.
  /// </summary>
  private void RebuildFrameColumns() {
    // Columns[0] は固定のレイヤー名列。フレーム列は Columns[1..] に並ぶ。
    while (FrameGrid.Columns.Count > 1) {
      FrameGrid.Columns.RemoveAt(FrameGrid.Columns.Count - 1);
    }
    for (int frameIndex = 0; frameIndex < _viewModel.FrameNumbers.Count; frameIndex++) {
      FrameGrid.Columns.Add(BuildFrameColumn(frameIndex));
    }
  }

  private DataGridTemplateColumn BuildFrameColumn(int frameIndex) {
    // フレーム番号（1始まり表記）はヘッダに出す
    var header = new FrameworkElementFactory(typeof(Border));
    header.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
    header.SetValue(Border.PaddingProperty, new Thickness(2));
    // The header background is recomputed each time CurrentFrameIndex changes, using this column's
    // index.
    header.SetBinding(Border.BackgroundProperty, new Binding(nameof(TimelineWindowViewModel.CurrentFrameIndex)) {
      Source = _viewModel,
      Converter = HeaderHighlightConverter,
      ConverterParameter = frameIndex
    });
    // フレーム全体での右クリックメニュー（コピー・貼り付け・後続フレームへの貼り付け）
    header.SetValue(FrameworkElement.ContextMenuProperty, BuildFrameHeaderContextMenu(frameIndex));
    // Marking the event handled keeps the DataGrid from also processing the header click.
    header.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) => {
      FrameGrid.Focus();
      _viewModel.SelectFrame(frameIndex);
      e.Handled = true;
    }));

    var headerLabel = new FrameworkElementFactory(typeof(TextBlock));
    // Indices are zero-based and labels are one-based, so index 0 shows "1".
    headerLabel.SetValue(TextBlock.TextProperty, (frameIndex + 1).ToString());
    headerLabel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
    header.AppendChild(headerLabel);

    // セルの背景は現在フレームとの関係からTimelineCellHighlightConverterで決める
    var cell = new FrameworkElementFactory(typeof(Border));
    // TryHitCell and CellToolTip_OnOpening read the frame index from this Tag.
    cell.SetValue(Border.TagProperty, frameIndex);
    cell.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
    cell.SetBinding(Border.BackgroundProperty, new Binding(nameof(TimelineWindowViewModel.CurrentFrameIndex)) {
      Source = _viewModel,
      Converter = CellHighlightConverter,
      ConverterParameter = frameIndex
    });
    // セルにマウスを合わせると、そのセルが指す図面の縮小プレビューをツールチップで表示する
    cell.SetValue(FrameworkElement.ToolTipProperty, new ToolTip());
    cell.AddHandler(FrameworkElement.ToolTipOpeningEvent, new ToolTipEventHandler(CellToolTip_OnOpening));
    var cellText = new FrameworkElementFactory(typeof(TextBlock));
    // The binding goes to the row's Node, and the converter receives the frame index as its
    // parameter.
    cellText.SetBinding(TextBlock.TextProperty, new Binding(nameof(LayerNodeViewModel.Node)) {
      Converter = CellStateConverter,
      ConverterParameter = frameIndex
    });
    cellText.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
    cellText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
    cell.AppendChild(cellText);

    return new DataGridTemplateColumn {
      Width = 32,
      CanUserResize = false,
      CanUserSort = false,
      HeaderTemplate = new DataTemplate { VisualTree = header },
      CellTemplate = new DataTemplate { VisualTree = cell }
    };
  }

  /// <summary>フレームヘッダの右クリックメニュー（コピー・貼り付け・後続フレームへの貼り付け）。</summary>
  private ContextMenu BuildFrameHeaderContextMenu(int frameIndex) {
    var copy = new MenuItem { Header = Strings.Tl_CopyCel };
    // The menu items pass this column's index, while the toolbar buttons call the overloads that
    // take no frame.
    copy.Click += (_, _) => _viewModel.CopyCels(frameIndex);
    var paste = new MenuItem { Header = Strings.Tl_PasteCel };
    paste.SetBinding(MenuItem.IsEnabledProperty, new Binding(nameof(TimelineWindowViewModel.CanPasteCel)) { Source = _viewModel });
    paste.Click += (_, _) => _viewModel.PasteCels(frameIndex);
    var pasteFollowing = new MenuItem { Header = Strings.Tl_PasteCelToFollowing };
    pasteFollowing.SetBinding(MenuItem.IsEnabledProperty, new Binding(nameof(TimelineWindowViewModel.CanPasteCel)) { Source = _viewModel });
    pasteFollowing.Click += (_, _) => _viewModel.PasteCelsToFollowingFrames(frameIndex);

    var menu = new ContextMenu();
    menu.Items.Add(copy);
    menu.Items.Add(paste);
    menu.Items.Add(pasteFollowing);
    return menu;
  }

  /// <summary>セル操作ボタン（コピー/貼り付け/後続フレームへの貼り付け）。</summary>
  private void CopyCels_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.CopyCels();
  }

  private void PasteCels_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.PasteCels();
  }

  private void PasteCelsToFollowing_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.PasteCelsToFollowingFrames();
  }

  /// <summary>
  /// セルツールチップを開く直前に呼ばれ、マウス位置のフレームが指す図面の縮小プレビューを表示する。
  /// プレビューが得られないセルではツールチップを開かない。
  /// </summary>
  private void CellToolTip_OnOpening(object sender, ToolTipEventArgs e) {
    // Returns without setting Handled, so in this case the tooltip still opens with whatever
    // content it already has.
    if (sender is not FrameworkElement cell || cell.ToolTip is not ToolTip tip) {
      return;
    }
    if (cell.DataContext is not LayerNodeViewModel row || cell.Tag is not int frameIndex
        || _viewModel.RenderCelPreview(row.Node, frameIndex) is not { } preview) {
      e.Handled = true;  // ツールチップを開かない
      return;
    }
    // Fits the longer side to 240. For example, a 120×60 preview gets scale 2 and is shown at
    // 240×120, while a 480×240 preview gets scale 0.5.
    double scale = CellPreviewMaxSize / Math.Max(preview.Width, preview.Height);
    var image = new System.Windows.Controls.Image {
      Source = preview.Image,
      Width = preview.Width * scale,
      Height = preview.Height * scale,
      Stretch = System.Windows.Media.Stretch.Fill
    };
    // Nearest-neighbour scaling keeps pixel edges sharp when a small preview is enlarged.
    RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
    tip.Content = image;
  }

  /// <summary>
  /// コンテキストメニューの項目から、メニューの配置先の行の ViewModel を取り出す。
  /// （右クリックメニューはセルの DataContext を継承しないため、PlacementTarget 経由で解決する）
  /// </summary>
  private static LayerNodeViewModel? ResolveRow(object sender) {
    // Returns null unless the sender is a MenuItem whose direct parent is a ContextMenu.
    FrameworkElement? owner = sender is MenuItem item && item.Parent is ContextMenu menu
      ? menu.PlacementTarget as FrameworkElement
      : null;
    return owner?.DataContext as LayerNodeViewModel;
  }


  /// <summary>左ボタンの押下でセルにカーソルがあるとき、その行/フレーム位置から範囲選択のドラッグを始める。</summary>
  private void FrameGrid_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
    var source = e.OriginalSource as DependencyObject;
    // レイヤー名列の左ボタン押下ではその行のレイヤーを選ぶ（押下中の修飾キーを渡す）
    if (TryHitLayerColumn(source, out LayerNodeViewModel? layerRow)) {
      e.Handled = true;
      FrameGrid.Focus();
      _viewModel.SelectLayerRow(layerRow!.Node, CurrentToolModifiers());
      return;
    }
    // Presses outside cells are not marked handled, so the DataGrid handles them as usual.
    if (!TryHitCell(source, out LayerNodeViewModel? row, out int frameIndex)) {
      return;
    }
    e.Handled = true;
    // 押下中はキャプチャしてドラッグの範囲選択をグリッド外に出ても続ける
    Mouse.Capture(FrameGrid);
    FrameGrid.Focus();
    _isDraggingCell = true;
    _viewModel.BeginCellDrag(row!.Node, frameIndex);
  }

  /// <summary>現在押されているModifierKeysからツール用の修飾キーを作る。</summary>
  private static ToolModifiers CurrentToolModifiers() {
    // Each of Shift, Ctrl and Alt is checked on its own, so combinations such as Shift+Alt are
    // combined into one value.
    ToolModifiers modifiers = ToolModifiers.None;
    if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) {
      modifiers |= ToolModifiers.Shift;
    }
    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) {
      modifiers |= ToolModifiers.Ctrl;
    }
    if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt) {
      modifiers |= ToolModifiers.Alt;
    }
    return modifiers;
  }

  private static bool TryHitLayerColumn(DependencyObject? source, out LayerNodeViewModel? row) {
    row = null;
    for (DependencyObject? current = source; current != null; current = VisualTreeHelper.GetParent(current)) {
      // The layer-name TextBlock in the XAML carries this Tag. The nearest tagged element decides,
      // and if its DataContext is not a row the method stops with false.
      if (current is FrameworkElement { Tag: string tag } element && tag.Equals("LayerColumn", StringComparison.Ordinal)) {
        if (element.DataContext is not LayerNodeViewModel layerRow) {
          return false;
        }
        row = layerRow;
        return true;
      }
    }
    return false;
  }

  private void FrameGrid_OnPreviewMouseMove(object sender, MouseEventArgs e) {
    if (!_isDraggingCell) {
      return;
    }
    // The button can be released where the grid never sees it, for example after capture is lost,
    // so the drag is ended here in that case.
    if (e.LeftButton != MouseButtonState.Pressed) {
      _isDraggingCell = false;
      if (Mouse.Captured == FrameGrid) {
        Mouse.Capture(null);
      }
      _viewModel.EndCellDrag();
      return;
    }
    Point position = e.GetPosition(FrameGrid);
    // While the mouse is captured, events arrive at the grid itself, so the element under the
    // pointer is found by hit-testing. Positions that are not over a cell are skipped, and the
    // drag keeps its last cell.
    if (!TryHitCell(VisualTreeHelper.HitTest(FrameGrid, position)?.VisualHit, out LayerNodeViewModel? row, out int frameIndex)) {
      return;
    }
    _viewModel.ContinueCellDrag(row!.Node, frameIndex);
  }

  private void FrameGrid_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
    if (!_isDraggingCell) {
      return;
    }
    _isDraggingCell = false;
    // Releasing capture lets other elements receive mouse input again.
    Mouse.Capture(null);
    _viewModel.EndCellDrag();
  }

  /// <summary>Ctrl+C（セルのコピー）/Ctrl+V（貼り付け）。フォーカスがグリッド上のときだけ効く。</summary>
  private void FrameGrid_OnKeyDown(object sender, KeyEventArgs e) {
    // Requires exactly Ctrl, so Ctrl+Shift+C is ignored. The window's preview handler leaves C and
    // V unhandled, so they reach this handler.
    if (Keyboard.Modifiers != ModifierKeys.Control) {
      return;
    }
    switch (e.Key) {
      case Key.C:
        _viewModel.CopyCels();
        e.Handled = true;
        break;
      case Key.V:
        _viewModel.PasteCels();
        e.Handled = true;
        break;
    }
  }

  /// <summary>
  /// マウスダウンが発生した要素から、含まれている行と、セルのTagに持たせたフレーム番号を辿る。
  /// </summary>
  private static bool TryHitCell(DependencyObject? source, out LayerNodeViewModel? row, out int frameIndex) {
    row = null;
    frameIndex = -1;
    FrameworkElement? cell = null;
    LayerNodeViewModel? cellRow = null;
    for (DependencyObject? current = source; current != null; current = VisualTreeHelper.GetParent(current)) {
      // The first element with an int Tag is kept, and only the cell Borders set one. The row
      // comes from the enclosing DataGridRow, and the walk stops once both are found.
      if (cell == null && current is FrameworkElement { Tag: int }) {
        cell = (FrameworkElement)current;
      }
      if (current is DataGridRow { Item: LayerNodeViewModel r }) {
        cellRow = r;
      }
      if (cell != null && cellRow != null) {
        break;
      }
    }
    // A press on a column header has no DataGridRow above it, so it fails here.
    if (cell == null || cellRow == null) {
      return false;
    }
    row = cellRow;
    frameIndex = (int)cell.Tag;
    return true;
  }

  /// <summary>
  /// The buttons from here on pass no frame index, so each acts on the view model's own current
  /// frame or selection.
  /// </summary>
  private void InsertEmptyFrame_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.InsertEmptyFrame();
  }

  private void InsertDuplicateFrame_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.InsertDuplicateFrame();
  }

  private void RemoveFrame_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.RemoveCurrentFrame();
  }

  private void MoveFrameBackward_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.MoveFrameBackward();
  }

  private void MoveFrameForward_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.MoveFrameForward();
  }

  private void SelectFirstFrame_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.MoveToFirstFrame();
  }

  private void SelectPreviousFrame_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.MoveToPreviousFrame();
  }

  private void SelectNextFrame_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.MoveToNextFrame();
  }

  private void SelectLastFrame_OnClick(object sender, RoutedEventArgs e) {
    _viewModel.MoveToLastFrame();
  }
}
