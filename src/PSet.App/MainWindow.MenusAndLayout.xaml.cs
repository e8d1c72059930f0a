/*
 * Handles the main window's menu commands and layout work: it applies edited environment settings
 * and saves them, creates the preview and timeline windows on first use, shows, hides, floats and
 * re-docks the layer, palette and pattern panels, and records or restores every window's bounds.
 * ApplyLayout stores the preview, timeline and floating-panel layouts in fields that the Restore
 * methods and the lazy window factories read later, so it has to run before them at startup.
 * CaptureLayout reads the same fields and the live controls to build the layout that gets saved.
 * Panel state lives in the _is…PanelVisible flags, the remembered heights and the _floatingPanels
 * dictionary, and each show, hide, float or dock path updates all three and then the splitters.
 * Opening a project, creating one or quitting first asks about unsaved changes, while canvas
 * resizing and dot-aspect changes go through the undo stack. The palette and pattern panel
 * handlers open their dialogs and hand each result to the palette or pattern view model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PSet.App.Bootstrap;
using PSet.App.Resources;
using PSet.App.Services;
using PSet.App.ViewModels;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Model;
using PSet.Core.Services;
using PSet.Core.Tools;

namespace PSet.App;

public partial class MainWindow
{
    /// <summary>
    /// Edit reports whether anything changed and, separately, whether the language changed. When
    /// nothing changed, the method returns without applying or saving anything.
    /// </summary>
    private async void EnvironmentSettings_OnClick(object sender, RoutedEventArgs e)
    {
        var changed = Views.EnvironmentSettingsDialog.Edit(this, _appSettings, out var languageChanged);
        if (!changed)
        {
            return;
        }

        // 設定の即時反映。
        _viewModel.Toolbox.Context.Undo.MaxDepth = _appSettings.UndoLimit;

        // Color.FromRgb always yields an opaque color, so only the stored color's R, G and B reach
        // the preview background.
        var bg = _appSettings.PreviewBackground.Color;
        _viewModel.Preview.BackgroundKind = _appSettings.PreviewBackground.Kind;
        _viewModel.Preview.BackgroundColor = Color.FromRgb(bg.R, bg.G, bg.B);

        // Saved only after the live objects are updated. The language itself is not reapplied
        // here, so the status bar just says it takes effect after a restart.
        await _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile);
        if (languageChanged)
        {
            _viewModel.StatusBar.ShowText(Strings.Status_LanguageAppliedOnRestart);
        }
    }

    // ----- プレビューウインドウの遅延生成 -----

    private Views.PreviewWindow GetOrCreatePreviewWindow()
    {
        // The window is built once and then reused, so the bounds, view-model settings and event
        // handlers below are applied exactly once per session.
        if (_previewWindow is not null)
        {
            return _previewWindow;
        }

        var window = new Views.PreviewWindow(_viewModel.Preview) { Owner = this };
        // Bounds come from _previewLayout, which ApplyLayout sets. Topmost and zoom are pushed
        // into the shared view model rather than into the window.
        ApplyPreviewWindowBounds(window, _previewLayout);
        _viewModel.Preview.IsTopmost = _previewLayout.Topmost;
        _viewModel.Preview.ZoomChoice = _previewLayout.ZoomChoice;
        // Keeps the menu check and the toolbar toggle in step with the window whichever path shows
        // or hides it, including the auto-show on playback.
        window.IsVisibleChanged += (_, _) =>
        {
            PreviewMenuItem.IsChecked = window.IsVisible;
            PreviewToggle.IsChecked = window.IsVisible;
        };
        _previewWindow = window;
        return window;
    }

    /// <summary>
    /// Playback only ever opens the preview; a stop or pause leaves the window as it is.
    /// </summary>
    private void OnPlaybackChanged(object? sender, EventArgs e)
    {
        if (_playback is null || !_playback.IsPlaying)
        {
            return;
        }

        var preview = GetOrCreatePreviewWindow();
        if (!preview.IsVisible)
        {
            preview.Show();
        }
    }

    // ----- タイムラインウインドウの遅延生成 -----

    private Views.TimelineWindow GetOrCreateTimelineWindow()
    {
        if (_timelineWindow is not null)
        {
            return _timelineWindow;
        }

        // Same lazy pattern as the preview window, using _timelineLayout for the bounds.
        var window = new Views.TimelineWindow(_viewModel.Timeline) { Owner = this };
        ApplyTimelineWindowBounds(window, _timelineLayout);
        _viewModel.Timeline.IsTopmost = _timelineLayout.Topmost;
        window.IsVisibleChanged += (_, _) =>
        {
            // While the content is docked in the main window, the separate window's own visibility
            // says nothing about whether the timeline is on screen, so the checks are left alone.
            if (window.IsContentDocked)
            {
                return;
            }

            TimelineMenuItem.IsChecked = window.IsVisible;
            TimelineToggle.IsChecked = window.IsVisible;
        };
        // The dock/undock request from inside the timeline window goes to ToggleTimelineDock,
        // which this file does not contain.
        window.DockToggleRequested += ToggleTimelineDock;
        _timelineWindow = window;
        return window;
    }

    /// <summary>
    /// Already-created preview or timeline windows are not moved here; only the stored layouts
    /// change, and they are used when those windows are first created or captured.
    /// </summary>
    public void ApplyLayout(LayoutSettings layout)
    {
        ApplyMainWindowBounds(layout.MainWindow);
        // The saved width is floored at the column's MinWidth. For example, with a MinWidth of 180
        // a saved width of 120 becomes 180.
        RightPanelColumn.Width = new GridLength(Math.Max(RightPanelColumn.MinWidth, layout.RightPanelWidth));
        // The heights are stored before the visibility calls below, because those calls use them
        // for the palette and pattern rows.
        _lastPaletteHeight = layout.PanelHeights.Palette;
        _lastPatternHeight = layout.PanelHeights.Pattern;
        _previewLayout = layout.PreviewWindow;
        _timelineLayout = layout.TimelineWindow;
        _floatingPanelLayouts = layout.FloatingPanels;
        ApplyLayerPanelVisibility(layout.PanelVisibility.Layer);
        ApplyPalettePanelVisibility(layout.PanelVisibility.Palette, _lastPaletteHeight);
        ApplyPatternPanelVisibility(layout.PanelVisibility.Pattern, _lastPatternHeight);
    }

    /// <summary>起動時: 前回プレビューウインドウを開いた状態だったら再表示する (PREVIEW-P02/P03)。</summary>
    public void RestorePreviewWindowIfNeeded(PreviewWindowLayout previewLayout)
    {
        if (!previewLayout.Visible)
        {
            return;
        }

        // 生成後、表示。IsVisibleChanged でメニュー/ボタンのチェック状態も上書き。
        GetOrCreatePreviewWindow().Show();
    }

    /// <summary>起動時: 前回ドッキングしていたら埋め込み、浮かせたままだったら別ウインドウで再表示する
    /// (TIMELINE-P04)。</summary>
    public void RestoreTimelineWindowIfNeeded(TimelineWindowLayout timelineLayout)
    {
        // The dock height is remembered even when the timeline starts floating, so a later dock
        // and the next capture reuse it.
        _timelineDockHeight = timelineLayout.DockHeight;
        if (timelineLayout.Docked)
        {
            // Docked case: the window is created because it owns the content to embed, but it is
            // not shown. Visibility is applied to the dock slot instead.
            DockTimeline(GetOrCreateTimelineWindow());
            SetTimelineDockVisible(timelineLayout.Visible);
            return;
        }

        if (!timelineLayout.Visible)
        {
            return;
        }

        // 生成後、表示。IsVisibleChanged でメニュー/ボタンのチェック状態も上書き。
        GetOrCreateTimelineWindow().Show();
    }

    private void ResetLayout_OnClick(object sender, RoutedEventArgs e)
    {
        // Defaults replace the stored preview and timeline layouts. Any window already open takes
        // only the default size below; its position is kept.
        ApplyLayout(new LayoutSettings());
        if (_previewWindow is not null)
        {
            _previewWindow.Width = _previewLayout.Width;
            _previewWindow.Height = _previewLayout.Height;
        }

        if (_timelineWindow is not null)
        {
            _timelineWindow.Width = _timelineLayout.Width;
            _timelineWindow.Height = _timelineLayout.Height;
        }
    }

    private void ToggleLayerPanel_OnClick(object sender, RoutedEventArgs e)
    {
        // 切り離し中のパネルはメニュー操作で戻す (二重表示を避ける)。
        if (_floatingPanels.ContainsKey(DockedPanel.Layer))
        {
            DockPanelBack(DockedPanel.Layer);
            return;
        }

        ApplyLayerPanelVisibility(!_isLayerPanelVisible);
    }

    private void TogglePalettePanel_OnClick(object sender, RoutedEventArgs e)
    {
        if (_floatingPanels.ContainsKey(DockedPanel.Palette))
        {
            DockPanelBack(DockedPanel.Palette);
            return;
        }

        // Before hiding, the row's current height is saved so that showing the panel again
        // restores a height the user dragged. A zero ActualHeight (not laid out yet) keeps the
        // previous value.
        if (_isPalettePanelVisible && PalettePanelRow.ActualHeight > 0)
        {
            _lastPaletteHeight = PalettePanelRow.ActualHeight;
        }

        ApplyPalettePanelVisibility(!_isPalettePanelVisible, _lastPaletteHeight);
    }

    private void SelectedPatternSwatch_OnClick(object sender, RoutedEventArgs e)
    {
        // 切り離して開いているときはそのウインドウを見せる/前面に出す。
        if (_floatingPanels.TryGetValue(DockedPanel.Pattern, out var floating))
        {
            floating.Activate();
            return;
        }

        // When the panel is docked but hidden, it is shown at its remembered height before the
        // swatch list gets focus.
        if (!_isPatternPanelVisible)
        {
            ApplyPatternPanelVisibility(true, _lastPatternHeight);
        }

        PatternSwatchScroller.Focus();
    }

    private void TogglePatternPanel_OnClick(object sender, RoutedEventArgs e)
    {
        if (_floatingPanels.ContainsKey(DockedPanel.Pattern))
        {
            DockPanelBack(DockedPanel.Pattern);
            return;
        }

        if (_isPatternPanelVisible && PatternPanelRow.ActualHeight > 0)
        {
            _lastPatternHeight = PatternPanelRow.ActualHeight;
        }

        ApplyPatternPanelVisibility(!_isPatternPanelVisible, _lastPatternHeight);
    }

    /// <summary>レイヤーパネルの表示をパネル/メニュー/行に反映する。全パネルの表示切り替え
    /// からも呼ばれる。</summary>
    private void ApplyLayerPanelVisibility(bool visible)
    {
        // The layer row is star-sized and takes the leftover height, whereas the palette and
        // pattern rows get fixed pixel heights.
        _isLayerPanelVisible = visible;
        LayerPanelBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        LayerPanelRow.Height = visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // MinHeight drops to 0 when hidden; otherwise the row could not collapse to zero.
        LayerPanelRow.MinHeight = visible ? LayerPanelMinHeight : 0;
        LayerPanelMenuItem.IsChecked = visible;
        UpdatePanelSplitters();
    }

    private void ApplyPalettePanelVisibility(bool visible, double height)
    {
        _isPalettePanelVisible = visible;
        PalettePanelBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PalettePanelRow.Height = visible ? new GridLength(height) : new GridLength(0);
        // With a 120-pixel minimum, a remembered height of 80 is laid out at 120. The remembered
        // value itself stays 80 until it is captured again from ActualHeight.
        PalettePanelRow.MinHeight = visible ? PalettePanelMinHeight : 0;
        PalettePanelMenuItem.IsChecked = visible;
        UpdatePanelSplitters();
    }

    private void ApplyPatternPanelVisibility(bool visible, double height)
    {
        _isPatternPanelVisible = visible;
        PatternPanelBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PatternPanelRow.Height = visible ? new GridLength(height) : new GridLength(0);
        PatternPanelRow.MinHeight = visible ? PatternPanelMinHeight : 0;
        PatternPanelMenuItem.IsChecked = visible;
        UpdatePanelSplitters();
    }

    // ----- 右パネルの切り離し/ドッキング復帰 -----

    /// <summary>起動時: 前回切り離していたパネルを切り離した状態で復元する。</summary>
    public void RestoreFloatingPanelsIfNeeded()
    {
        // Reads _floatingPanelLayouts, so it depends on ApplyLayout having run. Panels not marked
        // as floating stay docked as ApplyLayout left them.
        foreach (var panel in new[] { DockedPanel.Layer, DockedPanel.Palette, DockedPanel.Pattern })
        {
            if (FloatingLayoutOf(panel).Floating)
            {
                FloatPanel(panel);
            }
        }
    }

    private FloatingPanelLayout FloatingLayoutOf(DockedPanel panel) => panel switch
    {
        DockedPanel.Layer => _floatingPanelLayouts.Layer,
        DockedPanel.Palette => _floatingPanelLayouts.Palette,
        DockedPanel.Pattern => _floatingPanelLayouts.Pattern,
        _ => throw new ArgumentOutOfRangeException(nameof(panel), panel, null),
    };

    /// <summary>切り離し中のパネルは実測のウインドウ位置・サイズ、ドッキング中のパネルは次回切り離し
    /// 用に記憶している値をそのまま採る。</summary>
    private FloatingPanelLayout CaptureFloatingPanelLayout(DockedPanel panel)
    {
        // A docked panel returns its remembered floating geometry with Floating cleared, so the
        // position used at its last float survives a restart.
        var current = FloatingLayoutOf(panel);
        if (!_floatingPanels.TryGetValue(panel, out var window))
        {
            current.Floating = false;
            return current;
        }

        // If the window has not been measured yet (ActualWidth or ActualHeight is 0), the
        // requested Width and Height are stored instead.
        return new FloatingPanelLayout
        {
            Floating = true,
            Left = window.Left,
            Top = window.Top,
            Width = window.ActualWidth > 0 ? window.ActualWidth : window.Width,
            Height = window.ActualHeight > 0 ? window.ActualHeight : window.Height,
        };
    }

    private void FloatLayerPanel_OnClick(object sender, RoutedEventArgs e) => FloatPanel(DockedPanel.Layer);

    private void FloatPalettePanel_OnClick(object sender, RoutedEventArgs e) => FloatPanel(DockedPanel.Palette);

    private void FloatPatternPanel_OnClick(object sender, RoutedEventArgs e) => FloatPanel(DockedPanel.Pattern);

    private Border PanelBorderOf(DockedPanel panel) => panel switch
    {
        DockedPanel.Layer => LayerPanelBorder,
        DockedPanel.Palette => PalettePanelBorder,
        DockedPanel.Pattern => PatternPanelBorder,
        _ => throw new ArgumentOutOfRangeException(nameof(panel), panel, null),
    };

    /// <summary>
    /// The grid rows the borders return to on docking. They must match the row order of
    /// RightPanelGrid.
    /// </summary>
    private int PanelRowOf(DockedPanel panel) => panel switch
    {
        DockedPanel.Layer => 0,
        DockedPanel.Palette => 2,
        DockedPanel.Pattern => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(panel), panel, null),
    };

    private MenuItem PanelMenuItemOf(DockedPanel panel) => panel switch
    {
        DockedPanel.Layer => LayerPanelMenuItem,
        DockedPanel.Palette => PalettePanelMenuItem,
        DockedPanel.Pattern => PatternPanelMenuItem,
        _ => throw new ArgumentOutOfRangeException(nameof(panel), panel, null),
    };

    private string PanelTitleOf(DockedPanel panel) => panel switch
    {
        DockedPanel.Layer => Strings.Menu_Layer,
        DockedPanel.Palette => Strings.Menu_Palette,
        DockedPanel.Pattern => Strings.Menu_Pattern,
        _ => throw new ArgumentOutOfRangeException(nameof(panel), panel, null),
    };

    /// <summary>
    /// Re-showing the palette or pattern panel uses the last remembered height, not a fresh
    /// measurement.
    /// </summary>
    private void SetDockedPanelVisible(DockedPanel panel, bool visible)
    {
        switch (panel)
        {
            case DockedPanel.Layer:
                ApplyLayerPanelVisibility(visible);
                break;
            case DockedPanel.Palette:
                ApplyPalettePanelVisibility(visible, _lastPaletteHeight);
                break;
            case DockedPanel.Pattern:
                ApplyPatternPanelVisibility(visible, _lastPatternHeight);
                break;
        }
    }

    /// <summary>パネルを独立ウインドウへ移して切り離す。</summary>
    private void FloatPanel(DockedPanel panel)
    {
        // A panel that is already floating is ignored, so the border is never moved twice.
        if (_floatingPanels.ContainsKey(panel))
        {
            return;
        }

        var border = PanelBorderOf(panel);
        // Hiding the docked state first clears the visibility flag, collapses the row and updates
        // the splitters. This collapses the border, so its Visibility is set back to Visible after
        // removal.
        SetDockedPanelVisible(panel, false);

        // 箱 (Border) をウインドウへそのまま移すので、パネルは現在の UI 状態を保ったまま行き来する。
        RightPanelGrid.Children.Remove(border);
        border.Visibility = Visibility.Visible;
        border.BorderThickness = new Thickness(0); // ウインドウ境界の罫線を重ねない

        var layout = FloatingLayoutOf(panel);
        var window = new Views.FloatingPanelWindow
        {
            Owner = this, // 最小化・フォーカスを親ウインドウに連動させる
            Title = PanelTitleOf(panel),
            DataContext = _viewModel,
            Content = border,
            Width = layout.Width,
            Height = layout.Height,
        };
        // A stored position is used only when both Left and Top are present; otherwise the
        // window's default startup location applies. Unlike the preview window, this position is
        // not clamped to the screen.
        if (layout.Left is { } left && layout.Top is { } top)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
        }

        // The handler captures this panel value, so each floating window re-docks only its own
        // panel.
        window.ReturnRequested += () => DockPanelBack(panel);
        // While floating, the panel's _is…PanelVisible flag stays false, so the menu is checked by
        // hand here. ToggleAllPanels and the captured PanelVisibility therefore leave floating
        // panels out.
        _floatingPanels[panel] = window;
        PanelMenuItemOf(panel).IsChecked = true;
        window.Show();
    }

    private void DockPanelBack(DockedPanel panel)
    {
        if (!_floatingPanels.TryGetValue(panel, out var window))
        {
            return;
        }

        // The entry is removed before the window closes, so any later lookup already treats the
        // panel as docked.
        _floatingPanels.Remove(panel);

        // 閉じる前に記憶して、次回も同じ場所で切り離せるようにする。
        var layout = FloatingLayoutOf(panel);
        layout.Floating = false;
        layout.Left = window.Left;
        layout.Top = window.Top;
        if (window.ActualWidth > 0)
        {
            layout.Width = window.ActualWidth;
        }

        if (window.ActualHeight > 0)
        {
            layout.Height = window.ActualHeight;
        }

        var border = PanelBorderOf(panel);

        // ウインドウは先に Content を外して箱を手元に戻してから閉じる。
        window.Content = null;
        window.ForceClose();

        // Only the left edge line is restored for the docked look; FloatPanel cleared every edge.
        border.BorderThickness = new Thickness(1, 0, 0, 0);
        Grid.SetRow(border, PanelRowOf(panel));
        RightPanelGrid.Children.Add(border);
        // Docking always shows the panel, at its remembered height.
        SetDockedPanelVisible(panel, true);
    }

    /// <summary>メインウインドウを閉じるとき、切り離し中のパネルのウインドウから箱を外して
    /// 閉じる。</summary>
    private void CloseFloatingPanels()
    {
        // The borders are detached but not returned to the grid, because this runs only when the
        // main window closes. The dictionary is cleared after the loop because it cannot be
        // changed while its Values are being enumerated.
        foreach (var window in _floatingPanels.Values)
        {
            window.Content = null;
            window.ForceClose();
        }

        _floatingPanels.Clear();
    }

    /// <summary>レイヤー/パレット/パターン の表示状態に合わせてスプリッターを調整する。
    /// 隣り合う両方のパネルが表示されているときだけ、その間のスプリッターを表示する。切り離し/ドッキングも
    /// 表示状態で決まるのでここを通る。</summary>
    private void UpdatePanelSplitters()
    {
        // Example: layer hidden, palette and pattern visible gives only the palette/pattern
        // splitter, and its row shrinks to zero when it is not needed.
        var layerPaletteSplitterVisible = _isLayerPanelVisible && _isPalettePanelVisible;
        LayerPaletteSplitter.Visibility = layerPaletteSplitterVisible ? Visibility.Visible : Visibility.Collapsed;
        LayerPaletteSplitterRow.Height = layerPaletteSplitterVisible ? GridLength.Auto : new GridLength(0);

        var palettePatternSplitterVisible = _isPalettePanelVisible && _isPatternPanelVisible;
        PalettePatternSplitter.Visibility = palettePatternSplitterVisible ? Visibility.Visible : Visibility.Collapsed;
        PalettePatternSplitterRow.Height = palettePatternSplitterVisible ? GridLength.Auto : new GridLength(0);
    }

    /// <summary>Tab による切り替え (UI-P04): いずれかのパネルが表示中なら全パネル非表示、
    /// すべて非表示なら切り替え前の表示状態へ戻す。</summary>
    private void ToggleAllPanels()
    {
        // If any panel is showing, a snapshot is taken and everything is hidden. A second press
        // restores the snapshot. If the user hid the panels one by one instead, the press restores
        // whatever the last snapshot held.
        if (_isLayerPanelVisible || _isPalettePanelVisible || _isPatternPanelVisible)
        {
            _preTabLayerVisible = _isLayerPanelVisible;
            _preTabPaletteVisible = _isPalettePanelVisible;
            _preTabPatternVisible = _isPatternPanelVisible;
            ApplyLayerPanelVisibility(false);
            ApplyPalettePanelVisibility(false, _lastPaletteHeight);
            ApplyPatternPanelVisibility(false, _lastPatternHeight);
        }
        else
        {
            ApplyLayerPanelVisibility(_preTabLayerVisible);
            ApplyPalettePanelVisibility(_preTabPaletteVisible, _lastPaletteHeight);
            ApplyPatternPanelVisibility(_preTabPatternVisible, _lastPatternHeight);
        }
    }

    /// <summary>
    /// Clamps the position so at least 100 pixels of the top-left corner stay on the virtual
    /// screen. Example: with a virtual screen from 0 to 1920, a saved Left of 1900 becomes 1820.
    /// Math.Max keeps the upper bound from falling below the lower one, which would make Math.Clamp
    /// throw on a screen under 100 pixels wide.
    /// </summary>
    private void ApplyMainWindowBounds(MainWindowLayout bounds)
    {
        // 位置は仮想スクリーン内へクランプする (左上基準の最小可視領域)。
        var screenLeft = SystemParameters.VirtualScreenLeft;
        var screenTop = SystemParameters.VirtualScreenTop;
        var maxLeft = screenLeft + SystemParameters.VirtualScreenWidth;
        var maxTop = screenTop + SystemParameters.VirtualScreenHeight;

        Left = Math.Clamp(bounds.Left, screenLeft, Math.Max(screenLeft, maxLeft - 100));
        Top = Math.Clamp(bounds.Top, screenTop, Math.Max(screenTop, maxTop - 100));
        Width = Math.Max(MinWindowWidth, bounds.Width);
        Height = Math.Max(MinWindowHeight, bounds.Height);
        // The state is set after the normal bounds, so a maximized window still has the right
        // restore size when it is un-maximized.
        WindowState = bounds.Maximized ? WindowState.Maximized : WindowState.Normal;
    }

    /// <summary>プレビューウインドウを記録済みの位置・サイズへ (可視領域へクランプして) 置く。
    /// 位置が未記録ならオーナー (メインウインドウ) の中央付近に任せる (PREVIEW-P03)。</summary>
    private static void ApplyPreviewWindowBounds(Views.PreviewWindow preview, PreviewWindowLayout layout)
    {
        // Same 100-pixel clamp as the main window, applied only when a position was recorded. The
        // size is just floored at the window's minimums.
        if (layout.Left is { } left && layout.Top is { } top)
        {
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;
            var maxLeft = screenLeft + SystemParameters.VirtualScreenWidth;
            var maxTop = screenTop + SystemParameters.VirtualScreenHeight;
            preview.WindowStartupLocation = WindowStartupLocation.Manual;
            preview.Left = Math.Clamp(left, screenLeft, Math.Max(screenLeft, maxLeft - 100));
            preview.Top = Math.Clamp(top, screenTop, Math.Max(screenTop, maxTop - 100));
        }

        preview.Width = Math.Max(preview.MinWidth, layout.Width);
        preview.Height = Math.Max(preview.MinHeight, layout.Height);
    }

    /// <summary>タイムラインウインドウを記録済みの位置・サイズへ (可視領域へクランプして) 置く。
    /// 位置が未記録ならオーナー (メインウインドウ) の中央付近に任せる (TIMELINE-P04)。</summary>
    private static void ApplyTimelineWindowBounds(Views.TimelineWindow window, TimelineWindowLayout layout)
    {
        if (layout.Left is { } left && layout.Top is { } top)
        {
            var screenLeft = SystemParameters.VirtualScreenLeft;
            var screenTop = SystemParameters.VirtualScreenTop;
            var maxLeft = screenLeft + SystemParameters.VirtualScreenWidth;
            var maxTop = screenTop + SystemParameters.VirtualScreenHeight;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = Math.Clamp(left, screenLeft, Math.Max(screenLeft, maxLeft - 100));
            window.Top = Math.Clamp(top, screenTop, Math.Max(screenTop, maxTop - 100));
        }

        window.Width = Math.Max(window.MinWidth, layout.Width);
        window.Height = Math.Max(window.MinHeight, layout.Height);
    }

    /// <summary>
    /// Each part of the layout prefers live measurements and falls back to stored values when a
    /// control is hidden, unmeasured or never created.
    /// </summary>
    private LayoutSettings CaptureLayout() => new()
    {
        MainWindow = CaptureMainWindowBounds(),
        RightPanelWidth = RightPanelColumn.ActualWidth > 0 ? RightPanelColumn.ActualWidth : RightPanelColumn.Width.Value,
        PanelVisibility = new PanelVisibility
        {
            Layer = _isLayerPanelVisible,
            Palette = _isPalettePanelVisible,
            Pattern = _isPatternPanelVisible,
        },
        PanelHeights = new PanelHeights
        {
            Palette = _isPalettePanelVisible && PalettePanelRow.ActualHeight > 0 ? PalettePanelRow.ActualHeight : _lastPaletteHeight,
            Pattern = _isPatternPanelVisible && PatternPanelRow.ActualHeight > 0 ? PatternPanelRow.ActualHeight : _lastPatternHeight,
        },
        FloatingPanels = new FloatingPanelLayouts
        {
            Layer = CaptureFloatingPanelLayout(DockedPanel.Layer),
            Palette = CaptureFloatingPanelLayout(DockedPanel.Palette),
            Pattern = CaptureFloatingPanelLayout(DockedPanel.Pattern),
        },
        PreviewWindow = CapturePreviewWindowLayout(),
        TimelineWindow = CaptureTimelineWindowLayout(),
    };

    /// <summary>最大化中は RestoreBounds (最大化前の通常時の位置・サイズ) を採って、再起動後も
    /// そのまま最大化する。</summary>
    private MainWindowLayout CaptureMainWindowBounds()
    {
        // Rect.Empty has infinite negative size, so the pattern rejects it and falls back to the
        // current bounds.
        var maximized = WindowState == WindowState.Maximized;
        var bounds = maximized && RestoreBounds is { Width: > 0, Height: > 0 } restore
            ? restore
            : new Rect(Left, Top, ActualWidth, ActualHeight);
        return new MainWindowLayout
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            Maximized = maximized,
        };
    }

    /// <summary>一度も開いていなければ前回値をそのまま採る (閉じた状態の位置・サイズを保持する)。</summary>
    private PreviewWindowLayout CapturePreviewWindowLayout()
    {
        // Returns the stored object unchanged, so a window never opened this session keeps last
        // session's geometry and visibility. Once created, the requested Width and Height are
        // saved rather than the measured ones.
        if (_previewWindow is null)
        {
            return _previewLayout;
        }

        return new PreviewWindowLayout
        {
            Left = _previewWindow.Left,
            Top = _previewWindow.Top,
            Width = _previewWindow.Width,
            Height = _previewWindow.Height,
            Visible = _previewWindow.IsVisible,
            Topmost = _viewModel.Preview.IsTopmost,
            ZoomChoice = _viewModel.Preview.ZoomChoice,
        };
    }

    /// <summary>一度も開いていなければ前回値をそのまま採る (閉じた状態の位置・サイズを保持する)。
    /// ドッキング中は専用ウインドウの IsVisible ではなくメインウインドウ側の表示状態を採る (TIMELINE-P04)。</summary>
    private TimelineWindowLayout CaptureTimelineWindowLayout()
    {
        if (_timelineWindow is null)
        {
            return _timelineLayout;
        }

        return new TimelineWindowLayout
        {
            Left = _timelineWindow.Left,
            Top = _timelineWindow.Top,
            Width = _timelineWindow.Width,
            Height = _timelineWindow.Height,
            Visible = _timelineWindow.IsContentDocked
                ? TimelineDockSlot.Visibility == Visibility.Visible
                : _timelineWindow.IsVisible,
            Topmost = _viewModel.Timeline.IsTopmost,
            Docked = _timelineWindow.IsContentDocked,
            // 実測の高さを優先する (行を折りたたんだ直後はまだ実測が更新されていない可能性がある)。
            DockHeight = _timelineWindow.IsContentDocked && TimelineDockRow.ActualHeight > 0
                ? TimelineDockRow.ActualHeight
                : _timelineDockHeight,
        };
    }

    // ----- 未保存の変更 (要件 §17.1、確認ダイアログは DD-006) -----

    /// <summary>未保存の変更があれば「保存する / 保存しない / キャンセル」を選ばせる。true のとき
    /// 操作 (新規/開く/終了/最近使ったファイル) を続行してよい (要件 §17.1、P-003-02 / P-003-03)。</summary>
    private async Task<bool> ConfirmProceedDiscardingChangesAsync()
    {
        // 浮いている内容がキャンバスへ確定していない状態で保存・確認しても、直後にキャンバスへ焼き込まれて
        // 未保存扱いに戻ってしまう。先に確定させる。
        CommitFloatingContentIfNeeded();

        // A clean project continues at once, with no dialog.
        if (!_viewModel.Toolbox.Context.Project.IsDirty)
        {
            return true;
        }

        switch (Views.UnsavedChangesDialog.Ask(this))
        {
            case Views.UnsavedChangesChoice.Save:
                // Proceeding depends on the save result, so a save that is cancelled or fails also
                // stops the pending operation.
                return await SaveProjectAsync();
            case Views.UnsavedChangesChoice.DontSave:
                return true;
            // Cancel, and any other result such as closing the dialog, stops the operation.
            default:
                return false;
        }
    }

    /// <summary>アクティブツールの編集中の内容を確定する (要件 §6.15.3)。</summary>
    private void CommitFloatingContentIfNeeded()
    {
        // OnCommit is called on the active tool without checking first; what it does when nothing
        // is pending is up to the tool. The transform handles are then redrawn to match the
        // committed state.
        _viewModel.Toolbox.ActiveTool.OnCommit(_viewModel.Toolbox.Context);
        CanvasViewElement.RefreshTransformHandlesOverlay();
    }

    // ----- 最近使ったファイル (要件 §17.1 の「最近使ったファイル」P-003-09) -----

    private void RecentFilesMenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
    {
        // The submenu is rebuilt each time it opens, so it always reflects the current list in
        // _appSettings.
        RecentFilesMenuItem.Items.Clear();

        if (_appSettings.RecentFiles.Count == 0)
        {
            RecentFilesMenuItem.Items.Add(new MenuItem { Header = Strings.Menu_File_RecentNone, IsEnabled = false });
            return;
        }

        foreach (var path in _appSettings.RecentFiles)
        {
            var name = System.IO.Path.GetFileName(path);
            var directory = System.IO.Path.GetDirectoryName(path);
            // A bare file name has no directory, so only the name is shown. Otherwise the
            // localized format combines the name and its folder.
            var label = string.IsNullOrEmpty(directory) ? name : string.Format(Strings.Main_RecentFileFormat, name, directory);
            var item = new MenuItem
            {
                // `_` はアクセスキーとして解釈されるため二重にして表示する。
                Header = label.Replace("_", "__"),
                Tag = path,
                ToolTip = path,
            };
            item.Click += RecentFileMenuItem_OnClick;
            RecentFilesMenuItem.Items.Add(item);
        }
    }

    private async void RecentFileMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // The full path travels in Tag; any other sender is ignored.
        if (sender is not MenuItem { Tag: string path })
        {
            return;
        }

        // Cancelling, or a failed save in the confirmation, leaves the current project open.
        if (!await ConfirmProceedDiscardingChangesAsync())
        {
            return;
        }

        await LoadProjectFromPathAsync(path);
    }

    /// <summary>一覧を「いま開いたファイルが先頭」で更新するたびに永続化する (要件 §17.4 / §17.5、P-003-09)。</summary>
    private async Task AddRecentFileAndPersistAsync(string path)
    {
        // The list is saved right away, so a crash later in the session does not lose the new
        // order.
        _appSettings.AddRecentFile(path);
        await _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile);
    }

    private async Task RemoveRecentFileAndPersistAsync(string path)
    {
        _appSettings.RemoveRecentFile(path);
        await _settingsRepository.SaveAsync(_appSettings, AppDataPaths.SettingsFile);
    }

    // ----- キャンバスサイズ変更 (要件 §5.2、P-005-04) -----

    private void ResizeCanvas()
    {
        var context = _viewModel.Toolbox.Context;
        // Unlike the unsaved-changes check, resizing does not commit floating content
        // automatically; it asks the user to commit first and stops.
        if (context.Floating.IsFloating)
        {
            _viewModel.StatusBar.ShowText(Strings.Main_Status_CommitFloatingBeforeResize);
            return;
        }

        var dialog = new Views.CanvasSizeDialog(context.Project) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Going through Undo.Execute makes the resize undoable; the dialog's anchor decides where
        // the existing pixels sit in the new size.
        context.Undo.Execute(new CanvasResizeCommand(
            "キャンバスサイズ変更", context.Project, dialog.NewWidth, dialog.NewHeight, dialog.Anchor));
    }

    private void ResizeCanvas_OnClick(object sender, RoutedEventArgs e) => ResizeCanvas();

    // ----- 1ドットのサイズの変更 (要件 §8.2、DD-026) -----

    private void ChangeDotAspect_OnClick(object sender, RoutedEventArgs e)
    {
        var context = _viewModel.Toolbox.Context;
        var dialog = new Views.DotAspectDialog(context.Project) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Picking the same aspect adds nothing to the undo history.
        if (dialog.SelectedAspect == context.Project.DotAspect)
        {
            return; // 変更なし: Undo には残さない
        }

        // 横縦の比だけを替える。Undo/Redo で元へ戻せる。
        context.Undo.Execute(new DotAspectChangeCommand(
            "1ドットのサイズの変更", context.Project.DotAspect, dialog.SelectedAspect));
    }

    // ----- キャンバス表示倍率 (要件 §7.5・ズームツール P-011-01〜06) -----

    private void ZoomToFit_OnClick(object sender, RoutedEventArgs e) => CanvasViewElement.ZoomToFit();

    /// <summary>
    /// Zoom commands go straight to the canvas view and never pass through the undo stack.
    /// </summary>
    private void Zoom100_OnClick(object sender, RoutedEventArgs e) => CanvasViewElement.ZoomTo100AtViewportCenter();

    // ----- ガイドグリッドの間隔・バージョン情報 -----

    private void GuideGridInterval_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Views.GuideGridDialog(_viewModel.Toolbox.Context.Project.ViewState) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _viewModel.Canvas.SetGuideGridInterval(dialog.GuideGridX, dialog.GuideGridY);
        }
    }

    private void About_OnClick(object sender, RoutedEventArgs e) => new Views.AboutDialog(_logger) { Owner = this }.ShowDialog();

    // ----- パレット (読込・保存・並べ替え・統合、スウォッチの選択と右クリックメニュー) -----

    private void LoadPalette_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Views.PaletteLoadDialog(_paletteRepository, _logger) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.SelectedPalette is { } palette)
        {
            // The loaded entries replace the project's palette as one undoable step.
            _viewModel.Palette.ReplaceAllEntries(palette.Entries.Select(PaletteEntrySnapshot.From).ToArray(), palette.CanvasDefaultIndex, "パレットの読込");
        }
    }

    private async void SavePalette_OnClick(object sender, RoutedEventArgs e)
    {
        var palette = _viewModel.Toolbox.Context.Project.Palette;
        if (!Views.PaletteSaveNameDialog.Prompt(this, string.IsNullOrWhiteSpace(palette.Name) ? "palette" : palette.Name, out var path))
        {
            return;
        }

        try
        {
            await _paletteRepository.SaveAsync(palette, path).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, Strings.Main_PaletteSaveFailed, Strings.Main_PaletteSaveTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _viewModel.StatusBar.ShowText(Strings.Main_Status_PaletteSaved);
    }

    /// <summary>
    /// Like resizing, reordering and merging ask for floating content to be committed first.
    /// </summary>
    private void ReorderPalette_OnClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Toolbox.Context.Floating.IsFloating)
        {
            _viewModel.StatusBar.ShowText(Strings.Main_Status_CommitFloatingBeforeReorder);
            return;
        }

        if (Views.PaletteReorderDialog.Reorder(this, _viewModel.Palette.BuildReorderItems(), out var order))
        {
            _viewModel.Palette.ApplyReorder(order);
        }
    }

    private void MergePalette_OnClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Toolbox.Context.Floating.IsFloating)
        {
            _viewModel.StatusBar.ShowText(Strings.Main_Status_CommitFloatingBeforeMerge);
            return;
        }

        if (Views.PaletteMergeDialog.Merge(this, _viewModel.Palette.BuildMergeItems(), out var target, out var sources))
        {
            _viewModel.Palette.ApplyMerge(target, sources);
        }
    }

    private void PaletteSwatch_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PaletteSwatchViewModel swatch)
        {
            _viewModel.Palette.SelectIndex(swatch.Index);
        }
    }

    private void PaletteSwatch_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not PaletteSwatchViewModel swatch)
        {
            return;
        }

        var palette = _viewModel.Palette;
        // Edit Color and Edit Note both open the entry dialog, which holds the colour and the note.
        ShowSwatchMenu(
            element,
            MenuEntry(Strings.Menu_PaletteEntry_EditColor, null, (_, _) => EditPaletteEntry(swatch.Index)),
            MenuEntry(Strings.Menu_PaletteEntry_EditNote, null, (_, _) => EditPaletteEntry(swatch.Index)),
            MenuEntry(Strings.Menu_PaletteEntry_TreatAsTransparent, null, (_, _) => palette.ToggleTransparent(swatch.Index)),
            MenuEntry(Strings.Menu_PaletteEntry_SetAsCanvasDefault, null, (_, _) => palette.SetCanvasDefaultIndex((byte)swatch.Index), !swatch.IsCanvasDefault));
        e.Handled = true;
    }

    private void EditPaletteEntry(int index)
    {
        var entry = PaletteEntrySnapshot.From(_viewModel.Toolbox.Context.Project.Palette.Entries[index]);
        if (Views.PaletteEntryEditDialog.Edit(this, index, entry, out var edited))
        {
            _viewModel.Palette.EditEntry(index, edited);
        }
    }

    private void WorkSwatch_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is WorkSwatchViewModel swatch)
        {
            _viewModel.Palette.SelectWork(swatch.Index);
        }
    }

    private void WorkSwatch_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not WorkSwatchViewModel swatch)
        {
            return;
        }

        var palette = _viewModel.Palette;
        var workPalette = _viewModel.Toolbox.Context.Project.WorkPalette;
        ShowSwatchMenu(
            element,
            MenuEntry(Strings.Menu_PaletteEntry_EditColor, null, (_, _) =>
            {
                if (Views.ColorPickerWindow.PickColor(this, workPalette.Entries[swatch.Index].Color, out var color))
                {
                    palette.EditWorkColor(swatch.Index, color);
                }
            }),
            MenuEntry(Strings.Menu_PaletteEntry_ResetToDefault, null, (_, _) => palette.ResetWorkColor(swatch.Index)));
        e.Handled = true;
    }

    private static void ShowSwatchMenu(FrameworkElement target, params MenuItem[] items)
    {
        _ = new ContextMenu { ItemsSource = items, PlacementTarget = target, IsOpen = true };
    }

    // ----- パターン (定義・読込・保存・削除、スウォッチの選択と詳細) -----

    private void PatternSwatch_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not PatternSwatchViewModel swatch)
        {
            return;
        }

        _viewModel.Patterns.Select(swatch);
        // A double-click opens the detail dialog; its name comes back as a rename.
        var project = _viewModel.Toolbox.Context.Project;
        if (e.ClickCount == 2 && Views.PatternDetailDialog.ShowDetail(this, swatch.Pattern, project.DotAspect, project.Palette, out var name))
        {
            _viewModel.Patterns.RenameSelected(name);
        }
    }

    private void DefinePattern_OnClick(object sender, RoutedEventArgs e)
    {
        var project = _viewModel.Toolbox.Context.Project;
        if (project.Selection is not { IsEmpty: false } selection)
        {
            _viewModel.StatusBar.ShowText(Strings.Main_Status_NoSelection);
            return;
        }

        if (project.RootFolder.FindById(project.ActiveLayerId) is not DotLayer layer)
        {
            return;
        }

        // Dots outside the selection mask read as 255, the pattern's transparent value.
        var bounds = selection.Bounds;
        var pixels = SelectionEditOperations.ReadPixels(layer, project.ViewState.CurrentFrameIndex, bounds, selection);
        var result = PatternRegistration.BuildFromSelection(pixels, bounds.Width, bounds.Height);
        if (Views.PatternRegisterDialog.Register(this, pixels, bounds.Width, bounds.Height, result, project.DotAspect, project.Palette, _viewModel.Patterns.SuggestNextName(), out var name))
        {
            _viewModel.Patterns.AddPattern(new Pattern(result.Width, result.Height, result.Pixels) { Name = name });
        }
    }

    private async void LoadPatterns_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Views.PatternLoadDialog(_patternRepository, _logger) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        PatternImportResult result;
        try
        {
            // The library's ids go along so imported patterns get ids of their own.
            var existingIds = _viewModel.Toolbox.Context.Project.Patterns.Patterns.Select(p => p.Id).ToHashSet();
            result = await _patternRepository.LoadAsync(dialog.SelectedPath, existingIds).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or System.Text.Json.JsonException)
        {
            MessageBox.Show(this, Strings.Main_PatternsLoadFailed, Strings.Main_PatternsLoadTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _viewModel.Patterns.ImportPatterns(result.Patterns);
        _viewModel.StatusBar.ShowText(Strings.Main_Status_PatternsLoaded);
    }

    private async void SavePatterns_OnClick(object sender, RoutedEventArgs e)
    {
        var library = _viewModel.Toolbox.Context.Project.Patterns;
        if (library.Patterns.Count == 0)
        {
            MessageBox.Show(this, Strings.Main_NoPatternsToSave, Strings.Main_PatternsSaveTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!Views.PatternSaveNameDialog.Prompt(this, "patterns", out var path))
        {
            return;
        }

        try
        {
            await _patternRepository.SaveAsync(library, Path.GetFileNameWithoutExtension(path), path).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, Strings.Main_PatternsSaveFailed, Strings.Main_PatternsSaveTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _viewModel.StatusBar.ShowText(Strings.Main_Status_PatternsSaved);
    }

    private void DeletePattern_OnClick(object sender, RoutedEventArgs e)
    {
        if (_viewModel.Patterns.SelectedPattern is not null
            && MessageBox.Show(this, Strings.Main_DeletePatternConfirm, Strings.Main_DeletePatternTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            _viewModel.Patterns.DeleteSelected();
        }
    }
}
