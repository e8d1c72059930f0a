/*
 * Turns layer-panel gestures into calls on the layer panel view model: dropping a dragged row
 * moves its node, row toggles flip expand, visibility, solo, clip or lock, and a right-click
 * builds a fresh row menu. Layer names are edited in place by making a read-only TextBox writable,
 * tracking it in a field and committing when focus leaves. Image files are decoded once, then
 * either added as reference layers after a size check or run through a dot-import dialog that can
 * offer a full-size and an aspect-reduced source and can replace the palette. Clipboard paste
 * tries dot data first and writes it into a new dot layer as one undoable command, falling back to
 * an image paste only when no dot data can be read. Both insertion paths commit any floating
 * selection before adding a layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using PSet.App;
using PSet.App.Resources;
using PSet.Core.Commands;
using PSet.Core.Editing;
using PSet.Core.Geometry;
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Core.Selection;
using PSet.Core.Tools;
using PSet.App.ViewModels;
using PSet.App.Views;

namespace PSet.App;

public partial class MainWindow : Window
{
    // ---- ドラッグ＆ドロップによるレイヤー移動 ----

    private void LayerList_OnDrop(object sender, DragEventArgs e)
    {
        // Indicators are hidden before the payload check, so a drop carrying other data still
        // clears the preview.
        HideDragIndicators();

        // Only drags that carry a row view model are handled; any other payload returns with the
        // event left unhandled.
        if (e.Data.GetData(typeof(LayerNodeViewModel)) is not LayerNodeViewModel node)
        {
            return;
        }

        // ドロップはここで確定する。確定処理をプレビュー段で行うとポインタ解放中にコレクションを
        // 書き換えてツリー再構築のタイミングが崩れるため、プレビューはインジケーター表示に限る。
        e.Effects = DragDropEffects.Move;
        e.Handled = true;

        LayerDropTarget? target = ResolveDropTarget(e);
        // When no target resolves, the node goes into the root folder, placed with InsertAfter set
        // relative to the first child, or with a null sibling when the root is empty.
        if (target is null)
        {
            LayerFolder root = _viewModel.Canvas.Project.RootFolder;
            LayerNode? first = root.Children.Count > 0 ? root.Children[0] : null;
            _viewModel.Layers.MoveNode(node.Node, root, first, true);
            return;
        }

        _viewModel.Layers.MoveNode(node.Node, target.Value.Parent, target.Value.Sibling, target.Value.InsertAfter);
    }

    /// <summary>
    /// A plain click selects the row alone, Ctrl toggles it, Shift extends the range and Alt shows
    /// only this layer; the pressed row is remembered as a drag candidate. Clicks on the row's
    /// toggles are left to them.
    /// </summary>
    private void LayerRow_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LayerNodeViewModel row || e.ClickCount != 1)
        {
            return;
        }
        for (var d = e.OriginalSource as DependencyObject; d is not null && d != element; d = VisualTreeHelper.GetParent(d))
        {
            if (d is System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }
        }
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
        {
            _viewModel.Layers.ToggleSolo(row.Node);
            return;
        }
        var modifiers = ToolModifiers.None;
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) modifiers |= ToolModifiers.Ctrl;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) modifiers |= ToolModifiers.Shift;
        _viewModel.Timeline.SelectLayerRow(row.Node, modifiers);
        _layerDragStartPoint = e.GetPosition(LayerList);
        _layerDragCandidate = row;
    }

    /// <summary>Starts dragging the remembered row once the pointer has moved past the system drag distance.</summary>
    private void LayerRow_OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_layerDragCandidate is null || e.LeftButton != MouseButtonState.Pressed)
        {
            _layerDragCandidate = null;
            return;
        }
        Vector moved = e.GetPosition(LayerList) - _layerDragStartPoint;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var candidate = _layerDragCandidate;
        _layerDragCandidate = null;
        DragDrop.DoDragDrop(LayerList, candidate, DragDropEffects.Move);
        HideDragIndicators();
    }

    private void LayerList_OnDragOver(object sender, DragEventArgs e)
    {
        HideDragIndicators();
        if (!e.Data.GetDataPresent(typeof(LayerNodeViewModel)))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
        if (ResolveDropTarget(e) is not { } target || _dragIndicatorRow is null)
        {
            return;
        }
        // A frame marks a drop into a folder, a line above or below the row a drop beside it.
        _dragIndicatorRow.BorderBrush = Brushes.DodgerBlue;
        _dragIndicatorRow.BorderThickness = target.IntoFolder
            ? new Thickness(2)
            : target.InsertAfter ? new Thickness(0, 0, 0, 2) : new Thickness(0, 2, 0, 0);
    }

    private void LayerList_OnDragLeave(object sender, DragEventArgs e) => HideDragIndicators();

    /// <summary>Row border that currently shows the drop position; ResolveDropTarget sets it.</summary>
    private Border? _dragIndicatorRow;

    private void HideDragIndicators()
    {
        if (_dragIndicatorRow is not null)
        {
            _dragIndicatorRow.BorderThickness = new Thickness(0);
        }
        _dragIndicatorRow = null;
    }

    /// <summary>
    /// Finds the row under the pointer: the middle of a folder row (outside the top and bottom
    /// FolderEdgeMargin share) drops into the folder, otherwise the upper half drops above the row
    /// and the lower half below it. Null when the pointer is over no row.
    /// </summary>
    private LayerDropTarget? ResolveDropTarget(DragEventArgs e)
    {
        var d = e.OriginalSource as DependencyObject;
        while (d is not null && !(d is Border { DataContext: LayerNodeViewModel }))
        {
            d = VisualTreeHelper.GetParent(d);
        }
        if (d is not Border rowBorder || rowBorder.DataContext is not LayerNodeViewModel row)
        {
            return null;
        }
        _dragIndicatorRow = rowBorder;
        double ratio = rowBorder.ActualHeight > 0 ? e.GetPosition(rowBorder).Y / rowBorder.ActualHeight : 0;
        if (row.Node is LayerFolder folder && ratio > FolderEdgeMargin && ratio < 1 - FolderEdgeMargin)
        {
            return new LayerDropTarget(folder, null, false, true, row.IndentLevel + 1);
        }
        return new LayerDropTarget(row.Node.Parent ?? _viewModel.Canvas.Project.RootFolder, row.Node, ratio >= 0.5, false, row.IndentLevel);
    }

    /// <summary>
    /// Walks up the visual tree from the hit element and returns true on the first ToggleButton;
    /// reaching the enclosing ListBoxItem or the top of the tree without one returns false.
    /// </summary>
    private static bool IsInsideToggleButton(DependencyObject source)
    {
        while (source is not null && source is not ListBoxItem)
        {
            if (source is System.Windows.Controls.Primitives.ToggleButton)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// Same upward walk, returning the enclosing row container, or null when the parents run out
    /// first.
    /// </summary>
    private static ListBoxItem? FindListBoxItem(DependencyObject source)
    {
        while (source is not null && source is not ListBoxItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }

        return source as ListBoxItem;
    }

    /// <summary>
    /// Matches on DataContext rather than on container type, so it returns the nearest ancestor
    /// bound to a row view model and accepts a null start.
    /// </summary>
    private static LayerNodeViewModel? FindLayerRow(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is FrameworkElement element && element.DataContext is LayerNodeViewModel row)
            {
                return row;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    /// <summary>
    /// The clicked element's DataContext identifies the row, as in the toggle handlers below; a
    /// sender bound to anything else is ignored.
    /// </summary>
    private void ExpandToggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LayerNodeViewModel row)
        {
            return;
        }

        _viewModel.Layers.ToggleExpanded(row.Node);
    }

    private void EyeToggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LayerNodeViewModel row)
        {
            return;
        }

        // Holding Alt when clicking makes the eye toggle solo instead of plain visibility.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            _viewModel.Layers.ToggleSolo(row.Node);
        }
        else
        {
            _viewModel.Layers.ToggleVisibility(row.Node);
        }
    }

    private void ClipTransparentToggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LayerNodeViewModel row)
        {
            return;
        }

        _viewModel.Layers.ToggleClipTransparent(row.Node);
    }

    private void LockToggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LayerNodeViewModel row)
        {
            return;
        }

        _viewModel.Layers.ToggleLock(row.Node);
    }

    private void ZoomOut_OnClick(object sender, RoutedEventArgs e)
    {
        // Button zoom is anchored at the viewport centre; the pointer position plays no part.
        CanvasViewElement.ZoomOutAtViewportCenter();
    }

    private void ZoomIn_OnClick(object sender, RoutedEventArgs e)
    {
        CanvasViewElement.ZoomInAtViewportCenter();
    }

    // ---- レイヤー名の編集（メニューのリネームと名前欄の二重クリック）----

    private void NameTextBox_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LayerNodeViewModel row)
        {
            return;
        }

        // The request opens the custom row menu, and marking it handled stops the TextBox's own
        // context menu from opening.
        ShowLayerRowMenu(element, row);
        e.Handled = true;
    }

    // 名前は読み取り専用の枠なので、TextBoxの標準挙動に頼らず、ダブルクリックで自前の
    // インプレース編集状態へ切り替える。
    private void NameTextBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Acts only while the box is read-only; once editing has begun, clicks go to normal text
        // handling.
        if (sender is not TextBox textBox || !textBox.IsReadOnly)
        {
            return;
        }

        // A ClickCount of 2 is a double-click; single clicks are left unhandled and reach the row.
        if (e.ClickCount != 2)
        {
            return;
        }

        BeginNameEdit(textBox);
        e.Handled = true;
    }

    /// <summary>
    /// The box becomes writable and is recorded as the active edit, and its text is selected in
    /// full so typing replaces the whole name before focus moves in.
    /// </summary>
    private void BeginNameEdit(TextBox textBox)
    {
        textBox.IsReadOnly = false;
        _activeNameEditBox = textBox;
        textBox.SelectAll();
        textBox.Focus();
    }

    /// <summary>
    /// The raw text goes to Rename. The active-box field is cleared only when it still refers to
    /// this box, so a late commit from another box leaves a newer edit recorded.
    /// </summary>
    private void CommitNameEdit(TextBox textBox)
    {
        if (textBox.DataContext is LayerNodeViewModel row)
        {
            _viewModel.Layers.Rename(row.Node, textBox.Text);
        }

        textBox.IsReadOnly = true;
        if (ReferenceEquals(_activeNameEditBox, textBox))
        {
            _activeNameEditBox = null;
        }
    }

    // フォーカスが外れたら確定する。
    private void NameTextBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        // The read-only check stops a box already reverted by Escape from committing when it then
        // loses focus.
        if (sender is not TextBox textBox || textBox.IsReadOnly)
        {
            return;
        }

        CommitNameEdit(textBox);
    }

    private void NameTextBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox || textBox.IsReadOnly)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                // フォーカスを移すとLostFocusで確定される。
                LayerList.Focus();
                e.Handled = true;
                break;
            // Order matters: the text is reset and the box set read-only before focus moves, so
            // the LostFocus handler sees read-only and skips the commit.
            case Key.Escape:
                // フォーカスを移す前に内容を元の名前へ戻し、読み取り専用に戻して確定させない。
                if (textBox.DataContext is LayerNodeViewModel row)
                {
                    textBox.Text = row.Name;
                }

                textBox.IsReadOnly = true;
                _activeNameEditBox = null;
                LayerList.Focus();
                e.Handled = true;
                break;
        }
    }

    // 行メニューのリネームから名前欄の編集状態を起動する。仮想化リストはコンテナが取り出されている
    // ことがあるため、先にその行へスクロールして名前欄を見つける。
    private void BeginRenameForNode(LayerNode node)
    {
        // Rows are matched by reference to the node; when no listed row holds it, nothing happens.
        LayerNodeViewModel? row = _viewModel.Layers.Rows.FirstOrDefault(r => ReferenceEquals(r.Node, node));
        if (row is null)
        {
            return;
        }

        LayerList.ScrollIntoView(row);
        // Forcing a layout pass after scrolling lets the container be generated now, so
        // ContainerFromItem can return it.
        LayerList.UpdateLayout();
        if (LayerList.ItemContainerGenerator.ContainerFromItem(row) is not ListBoxItem item)
        {
            return;
        }

        // The first TextBox met in a depth-first search of the row is taken as the name field.
        TextBox? textBox = FindDescendant<TextBox>(item);
        if (textBox is not null && textBox.IsReadOnly)
        {
            BeginNameEdit(textBox);
        }
    }

    /// <summary>
    /// Pre-order depth-first search: each child is tested before its subtree, and the first match
    /// in that order is returned, or null when there is none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                return match;
            }

            T? nested = FindDescendant<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    // ---- 行のコンテキストメニュー(ツリー&F2対応)----

    private void LayerRow_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not LayerNodeViewModel row)
        {
            return;
        }

        ShowLayerRowMenu(element, row);
        e.Handled = true;
    }

    private void ShowLayerRowMenu(FrameworkElement target, LayerNodeViewModel row)
    {
        // Right-clicking an unselected row makes it the only selection, so selection-based
        // commands act on that row; a right-click inside an existing selection keeps that
        // selection.
        if (!row.IsSelected)
        {
            _viewModel.Layers.SelectSingle(row.Node);
        }

        // A new menu is built on each opening, set as the target's ContextMenu and opened in code,
        // so its enabled states reflect the moment of opening.
        var menu = new ContextMenu();
        foreach (Control item in BuildLayerMenuItems(row.Node))
        {
            menu.Items.Add(item);
        }

        target.ContextMenu = menu;
        menu.PlacementTarget = target;
        menu.IsOpen = true;
    }

    private List<Control> BuildLayerMenuItems(LayerNode target)
    {
        LayerPanelViewModel layers = _viewModel.Layers;
        // These flags are computed once per build and do not change while the menu is open.
        bool hasActive = layers.ActiveNode is not null;
        bool activeIsDot = layers.ActiveNode is DotLayer;
        bool hasSelection = layers.GetSelectedNodes().Count > 0;

        // Some entries act on the active node or the selection, and others act on the clicked row.
        // Creation, per-row toggles, flattening and rename are always enabled. Duplicate needs an
        // active node, delete and grouping need a selection, clipping entries need an active dot
        // layer, and conversion needs the clicked row to be a reference layer.
        return new List<Control>
        {
            MenuEntry(Strings.Menu_Layer_NewDotLayer, "Ctrl+Shift+N", AddDotLayer_OnClick),
            MenuEntry(Strings.Menu_Layer_NewReferenceLayer, null, AddReferenceLayer_OnClick),
            MenuEntry(Strings.Menu_Layer_NewFolder, null, AddFolder_OnClick),
            new Separator(),
            MenuEntry(Strings.Menu_Layer_Duplicate, "Ctrl+J", DuplicateLayer_OnClick, hasActive),
            MenuEntry(Strings.Menu_Edit_Delete, null, DeleteLayer_OnClick, hasSelection),
            new Separator(),
            MenuEntry(Strings.Menu_Layer_MergeDown, "Ctrl+E", (_, _) => layers.MergeDownActive(), layers.CanMergeDownActive()),
            MenuEntry(Strings.Menu_Layer_GroupIntoFolder, "Ctrl+G", (_, _) => layers.GroupSelectedIntoFolder(), hasSelection),
            MenuEntry(Strings.Menu_Layer_AddFlattened, "Shift+F2", (_, _) => layers.AddFlattenedLayer(), enabled: true),
            MenuEntry(Strings.Menu_Layer_ConvertReferenceToDot, null, (_, _) => ConvertReferenceLayerToDot(target), enabled: target is ReferenceLayer),
            new Separator(),
            MenuEntry(Strings.Menu_Layer_ToggleClippingMask, "Ctrl+Alt+G", ToggleClipping_OnClick, activeIsDot),
            MenuEntry(Strings.Menu_Layer_ToggleClipTransparency, null, (_, _) => layers.ToggleClipTransparentActive(), activeIsDot),
            new Separator(),
            MenuEntry(Strings.Menu_Layer_ToggleVisibility, null, (_, _) => { if (target is not null) { layers.ToggleVisibility(target); } }, enabled: true),
            MenuEntry(Strings.Menu_Layer_ToggleLock, null, (_, _) => { if (target is not null) { layers.ToggleLock(target); } }, enabled: true),
            MenuEntry(Strings.Menu_Layer_ShowOnlyThis, Strings.Menu_Layer_ShowOnlyThisGesture, (_, _) => { if (target is not null) { layers.ToggleSolo(target); } }, enabled: true),
            new Separator(),
            MenuEntry(Strings.Menu_Layer_Rename, Strings.Menu_Layer_RenameGesture, (_, _) => { if (target is not null) { BeginRenameForNode(target); } }, enabled: true),
        };
    }

    private static MenuItem MenuEntry(string header, string? gesture, RoutedEventHandler click, bool enabled = true)
    {
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? string.Empty, IsEnabled = enabled };
        item.Click += click;
        return item;
    }

    private void AddDotLayer_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Layers.AddDotLayer();
    }

    // 読み込む画像が大きいとき、拡大して表示するとメモリやGPUを多く使い、問題が出ることがある。
    // 閾値を超えたときだけ確認ダイアログを開き、通常の参照画像では出さない。
    private bool ConfirmLargeReferenceImage(int width, int height)
    {
        // With the warning turned off in settings, every size is accepted.
        if (!_appSettings.WarnOnLargeReferenceImages)
        {
            return true;
        }

        // The prompt appears when either side is above the threshold, so a very wide but short
        // image still prompts.
        if (width <= LargeReferenceImageThresholdPx && height <= LargeReferenceImageThresholdPx)
        {
            return true;
        }

        MessageBoxResult result = MessageBox.Show(
            this,
            string.Format(Strings.Main_LargeReferenceConfirm, width, height),
            Strings.Main_ReferenceLoadTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Only an explicit Yes accepts; No or closing the box returns false, and the caller adds
        // nothing.
        return result == MessageBoxResult.Yes;
    }

    private void AddReferenceLayer_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = Strings.Main_Filter_Image,
            Title = Strings.Main_ReferenceOpenTitle,
        };

        // Only a true result proceeds; cancelling yields false or null.
        bool? result = dialog.ShowDialog(this);
        if (result != true)
        {
            return;
        }

        try
        {
            using FileStream stream = File.OpenRead(dialog.FileName);
            // Decoding comes before the size check so the check uses the decoded dimensions; the
            // using declaration disposes the stream when the try block ends.
            DecodedImage decoded = _imageDecoder.Decode(stream);
            if (!ConfirmLargeReferenceImage(decoded.Width, decoded.Height))
            {
                return;
            }

            _viewModel.Layers.AddReferenceLayer(decoded, Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException)
        {
            // Only IO, unsupported-format and access errors are shown to the user; other
            // exceptions propagate.
            MessageBox.Show(
                this,
                string.Format(Strings.Main_ImageLoadFailed, ex.Message),
                Strings.Main_ReferenceLoadTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ImportImageAsDotLayer_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = Strings.Main_Filter_Image,
            Title = Strings.Main_DotImportOpenTitle,
        };

        bool? result = dialog.ShowDialog(this);
        if (result != true)
        {
            return;
        }

        try
        {
            using FileStream stream = File.OpenRead(dialog.FileName);
            DecodedImage decoded = _imageDecoder.Decode(stream);
            // The dialog header keeps the file extension, while the layer name drops it.
            RunDotImport(decoded, Path.GetFileName(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException)
        {
            // This catch also covers ArgumentException, so it handles anything of that type thrown
            // by decoding or by RunDotImport.
            MessageBox.Show(
                this,
                string.Format(Strings.Main_ImageLoadFailed, ex.Message),
                Strings.Main_DotImportTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // ダイアログにはフルサイズの解析と、ドット比が等倍でない場合だけ再現縮小の解析を渡す。
    private void RunDotImport(DecodedImage decoded, string headerName, string layerName)
    {
        ToolContext context = _viewModel.Toolbox.Context;
        PSet.Core.Model.Project project = context.Project;

        // The metrics give how many image pixels make up one dot on each axis for the project's
        // dot aspect.
        AspectMetrics metrics = AspectMetrics.For(project.DotAspect);

        DotImportSource fullSource = BuildDotImportSource(decoded, project.Palette, 1, 1);
        // A reduced source is built only when the aspect is not 1×1; for example, 2 pixels per dot
        // across and 1 down builds a second source with pixelPerDotX 2.
        DotImportSource? reducedSource = metrics.PixelPerDotX == 1 && metrics.PixelPerDotY == 1
            ? null
            : BuildDotImportSource(decoded, project.Palette, metrics.PixelPerDotX, metrics.PixelPerDotY);

        // A null answer means the dialog was cancelled, and nothing has been changed at this
        // point.
        DotImportDialogResult? answer = DotImportDialog.Ask(
            this,
            fullSource,
            reducedSource,
            headerName,
            project.Canvas.Width,
            project.Canvas.Height,
            project.Palette);
        if (answer is null)
        {
            return;
        }

        // UseReduced falls back to the full-size source when no reduced source exists.
        DotImportSource source = answer.UseReduced && reducedSource is not null ? reducedSource : fullSource;

        // Undo整合性のため挿入前に浮遊選択を確定する
        if (context.Floating.IsFloating)
        {
            (Guid layerId, RectI bounds)? committed = context.Floating.Commit(context.Undo, context.Project.Selection);
            // Committing a floating selection before insertion keeps it as its own undo step; when
            // the commit wrote pixels, that layer and rectangle are reported so views repaint.
            context.NotifyFloatingChanged();
            if (committed is { } dirty)
            {
                context.NotifyPixelsChanged(dirty.layerId, dirty.bounds);
            }
        }

        int width = source.Width;
        int height = source.Height;
        // Centring uses integer division and can go negative: a canvas 64 wide with an import 80
        // wide gives (64-80)/2 = -8. Any other placement starts at 0.
        int offsetX = answer.Placement == DotImportPlacement.Center ? (project.Canvas.Width - width) / 2 : 0;
        int offsetY = answer.Placement == DotImportPlacement.Center ? (project.Canvas.Height - height) / 2 : 0;

        if (answer.GeneratePalette)
        {
            // パレットの置換は既存のドットレイヤーにも及ぶため、ある場合だけ確認する。
            if (HasAnyDotLayer(project)
                && MessageBox.Show(this, Strings.Main_GeneratePaletteConfirm, Strings.Main_DotImportTitle,
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            // 生成した並びから各画素の値を引く。
            GeneratedImagePalette generated = ImagePaletteGenerator.Generate(source.Analysis);
            // The generated palette supplies the colour mappings, and the canvas default index is
            // passed as both the fallback and the transparent target.
            byte[] generatedIndices = DotImporter.ToIndices(
                source.Bgra,
                width,
                height,
                generated.Mappings,
                fallbackIndex: generated.CanvasDefaultIndex,
                transparentTargetIndex: generated.CanvasDefaultIndex);

            var generatedPalette = new PaletteSnapshot(generated.Entries, generated.CanvasDefaultIndex);
            // The imported layer and the generated palette snapshot are handed over together, with
            // the label that names the palette change.
            _viewModel.Layers.AddImportedDotLayerWithPalette(
                generatedIndices, width, height, offsetX, offsetY, layerName, generatedPalette, Strings.Vm_GeneratePaletteLabel);
            return;
        }

        byte[] indices;
        // Recorded indices are used as they are, with no colour mapping, only when the dialog asks
        // for them and the source carries them.
        if (answer.UseSourceIndices && source.IndexedPixels is { } recorded)
        {
            indices = recorded;
        }
        else
        {
            // Otherwise the pixels are mapped through the mappings chosen in the dialog, passing
            // the dialog's transparent target and the project's canvas default index.
            indices = DotImporter.ToIndices(
                source.Bgra,
                width,
                height,
                answer.Mappings,
                answer.TransparentTargetIndex,
                project.Palette.CanvasDefaultIndex);
        }

        _viewModel.Layers.AddImportedDotLayer(indices, width, height, offsetX, offsetY, layerName);
    }

    private static bool HasAnyDotLayer(PSet.Core.Model.Project project)
    {
        // Returns on the first dot layer yielded, without enumerating the rest of the tree.
        foreach (DotLayer _ in CanvasResizer.EnumerateDotLayers(project.RootFolder))
        {
            return true;
        }

        return false;
    }

    private void ConvertReferenceLayerToDot(LayerNode target)
    {
        if (target is not ReferenceLayer reference)
        {
            return;
        }

        // The header prefers the recorded source name and falls back to the layer name when that
        // name is blank.
        string headerName = string.IsNullOrWhiteSpace(reference.SourceName) ? reference.Name : reference.SourceName;

        try
        {
            // The layer's stored decoded image is imported as a new dot layer, and the reference
            // layer stays in place.
            RunDotImport(reference.Source, headerName, reference.Name);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(
                this,
                string.Format(Strings.Main_ImageLoadFailed, ex.Message),
                Strings.Main_DotImportTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // ドット単位粒度では、先に再現縮小してから取り込み条件を作る。
    private static DotImportSource BuildDotImportSource(DecodedImage decoded, Palette palette, int pixelPerDotX, int pixelPerDotY)
    {
        // With 1×1 there is no reduction, and the mismatch and dropped counts stay zero.
        bool reduces = pixelPerDotX != 1 || pixelPerDotY != 1;

        byte[] bgra = decoded.Bgra;
        int width = decoded.Width;
        int height = decoded.Height;
        int mismatched = 0;
        int droppedColumns = 0;
        int droppedRows = 0;

        if (reduces)
        {
            // BGRA is reduced at 4 bytes per pixel, and the reducer's counts of mismatched dots
            // and dropped columns and rows are carried into the source for the dialog.
            DotAspectReduction reduced = DotAspectReducer.Reduce(decoded.Bgra, decoded.Width, decoded.Height, BgraBytesPerPixel, pixelPerDotX, pixelPerDotY);
            bgra = reduced.Pixels;
            width = reduced.Width;
            height = reduced.Height;
            mismatched = reduced.MismatchedDotCount;
            droppedColumns = reduced.DroppedColumnCount;
            droppedRows = reduced.DroppedRowCount;
        }

        // 読み込み時に記録した番号と元画像のパレットがあれば、番号も再現縮小に合わせて縮めてから解析する。
        byte[]? indexedPixels = null;
        IndexedImportAnalysis? indexed = null;
        byte[]? recordedIndices = decoded.IndexedPixels;
        Rgb24[]? recordedPalette = decoded.SourcePalette;
        // The index path runs only when both the recorded indices and the source palette exist.
        if (recordedIndices is not null && recordedPalette is not null)
        {
            indexedPixels = recordedIndices;
            if (reduces)
            {
                // Indices are reduced at 1 byte per pixel from the original decoded size, so they
                // line up with the reduced BGRA.
                indexedPixels = DotAspectReducer.Reduce(recordedIndices, decoded.Width, decoded.Height, IndexBytesPerPixel, pixelPerDotX, pixelPerDotY).Pixels;
            }

            indexed = DotImporter.AnalyzeIndexed(indexedPixels, recordedPalette, palette);
        }

        // The colour analysis always runs on the BGRA actually used, reduced or not, while Indexed
        // stays null unless indices were recorded.
        return new DotImportSource
        {
            Bgra = bgra,
            IndexedPixels = indexedPixels,
            Width = width,
            Height = height,
            Analysis = DotImporter.Analyze(bgra, width, height, palette),
            Indexed = indexed,
            PixelPerDotX = pixelPerDotX,
            PixelPerDotY = pixelPerDotY,
            MismatchedDotCount = mismatched,
            DroppedColumnCount = droppedColumns,
            DroppedRowCount = droppedRows,
        };
    }

    // ---- 貼り付けの種類判定 ----

    private void PasteFromClipboard()
    {
        // 画素情報形式が読み取れたら画像より優先する。
        if (TryPasteDotData())
        {
            return;
        }

        // The image path is reached only when no dot data could be read.
        PasteImageAsReferenceLayer();
    }

    // 画素情報形式からドットレイヤーを足して書き込む。成功時のみTrue(画像分岐へ渡らない)。
    // 元の位置がキャンバスに収まらない場合は中央に置き、枠外の分は書かない。
    private bool TryPasteDotData()
    {
        // A failed read returns false before anything is changed.
        if (!ClipboardSupport.DotDataClipboardFormat.TryRead(
                out byte[] indices,
                out byte[]? work,
                out int width,
                out int height,
                out int offsetX,
                out int offsetY))
        {
            return false;
        }

        ToolContext context = _viewModel.Toolbox.Context;

        // Undo整合性のため挿入前に浮遊選択を確定する。
        if (context.Floating.IsFloating)
        {
            (Guid layerId, RectI bounds)? committed = context.Floating.Commit(context.Undo, context.Project.Selection);
            context.NotifyFloatingChanged();
            if (committed is { } dirty)
            {
                context.NotifyPixelsChanged(dirty.layerId, dirty.bounds);
            }
        }

        // 受け皿のドットレイヤーはいつも新しく足す。
        _viewModel.Layers.AddDotLayer();
        // The new layer is looked up through the active layer ID, which the cast and the
        // null-forgiving operator take to be the dot layer just added.
        var layer = (DotLayer)context.Project.RootFolder.FindById(context.Project.ActiveLayerId)!;

        CanvasInfo canvas = context.Project.Canvas;
        // The original offset is kept only when the whole block fits: on a 32×32 canvas, a 10×10
        // block at (25,0) ends at 35, which exceeds 32, so it is centred at (32-10)/2.0 = 11.
        bool offsetFits = offsetX >= 0 && offsetY >= 0 && offsetX + width <= canvas.Width && offsetY + height <= canvas.Height;
        // Math.Round uses the default round-half-to-even rule, so a 9-wide block on 32 gives 11.5,
        // which becomes 12; a block wider than the canvas gets a negative start, and the loops
        // clip it.
        int destX = (int)Math.Round(offsetFits ? offsetX : (canvas.Width - width) / 2.0);
        int destY = (int)Math.Round(offsetFits ? offsetY : (canvas.Height - height) / 2.0);

        int frame = context.Project.ViewState.CurrentFrameIndex;
        // The current frame's cel is created if absent, and the shadow buffer gathers every write
        // into one tile diff.
        PixelBuffer buffer = layer.Cels.GetOrCreate(frame);
        StrokeShadowBuffer shadow = new(layer, frame);

        // キャンバス外に出る画素は書かず捨てる。透過指定の無い既定色の画素も書かない。
        for (int y = 0; y < height; y++)
        {
            // Clipping uses the buffer's size, so rows and columns outside the cel are skipped
            // without writing.
            int destYi = destY + y;
            if (destYi < 0 || destYi >= buffer.Height)
            {
                continue;
            }

            for (int x = 0; x < width; x++)
            {
                int destXi = destX + x;
                if (destXi < 0 || destXi >= buffer.Width)
                {
                    continue;
                }

                // Data is row-major with one byte per pixel and a stride equal to the width.
                byte value = indices[y * width + x];
                // A missing work array counts as work 0 for every pixel.
                byte workValue = work is null ? (byte)0 : work[y * width + x];
                // Pixels with no work that hold the canvas default index are skipped and stay as
                // they are in the new layer.
                if (workValue == 0 && value == context.Project.Palette.CanvasDefaultIndex)
                {
                    continue;
                }

                shadow.Write(destXi, destYi, value, workValue);
            }
        }

        PixelTileDiffCommand command = shadow.EndStroke("貼り付け", layer.Id);
        // The collected diff is executed through the undo stack, so the whole paste undoes as one
        // step.
        CelWriteExecutor.Execute(context.Undo, layer, command);

        // 貼り付け結果を選択範囲にする(キャンバス内に制限する)。
        RectI pasteBounds = new RectI(destX, destY, width, height).Intersect(new RectI(0, 0, canvas.Width, canvas.Height));
        // The pasted rectangle clipped to the canvas becomes a rectangular selection; for example,
        // a 10-wide block at x = -4 selects x 0 to 5, and a block entirely outside the canvas
        // clears the selection.
        context.Project.Selection = pasteBounds.IsEmpty ? null : new RectSelection(pasteBounds);
        context.NotifySelectionChanged();
        return true;
    }
}
