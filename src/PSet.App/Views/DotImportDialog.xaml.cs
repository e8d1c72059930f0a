/*
 * Lets the user decide how a dot-scaled bitmap is imported and packs the choices into a
 * DotImportDialogResult. Ask builds the dialog from one or two DotImportSource objects, and the
 * ReduceCheckBox switches _current between them. Each switch runs ApplyCurrentSource, which
 * rebuilds the notes, the colour-mapping rows, the transparent target and the source-index
 * checkbox, then calls UpdateState. Every check-box or popup handler writes to shared fields such
 * as _rows, _transparentTarget and _popupRow, then refreshes only the part it affects. The import
 * button stays enabled only while UpdateState finds no reason to refuse, and its click reads all
 * of this state into the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PSet.App.Resources;
using PSet.App.ViewModels;
using PSet.Core.Imaging;
using PSet.Core.Model;

namespace PSet.App.Views;

/// <summary>n倍ドット画像の取り込み方法を決めるダイアログ。</summary>
public partial class DotImportDialog : Window
{
    /// <summary>対応表が使われないときに対応表へ掛ける濃さ。</summary>
    private const double DimmedOpacity = 0.4;
    /// <summary>
    /// Opacity for the reduce checkbox when no reduced source is offered.
    /// </summary>
    private const double DisabledOpacity = 0.5;

    /// <summary>
    /// Bounds for palette indices; the popup text box and the swatch loop use them, and UpdateState
    /// formats its messages from MaxIndex.
    /// </summary>
    private const int MinIndex = 0;
    private const int MaxIndex = 255;

    private readonly DotImportSource _original;
    /// <summary>
    /// Null when no reduced version is offered; the reduce checkbox is then disabled and every
    /// reference check against it fails.
    /// </summary>
    private readonly DotImportSource? _reduced;
    private readonly string _fileName;
    private readonly int _canvasWidth;
    private readonly int _canvasHeight;
    private readonly Palette _palette;
    /// <summary>
    /// One list instance is reused across rebuilds, so BuildMappingSection clears it instead of
    /// replacing it.
    /// </summary>
    private readonly List<DotImportRowViewModel> _rows = [];

    /// <summary>現在の編集ビューが指す側（元画像か n倍縮小後か）。</summary>
    private DotImportSource _current;
    /// <summary>透明の取り込み先（既定値かダイアログで変えた後の値）。</summary>
    private byte _transparentTarget;
    /// <summary>対応先色ポップアップが開いている行。null は透明の取り込み先。</summary>
    private DotImportRowViewModel? _popupRow;
    /// <summary>
    /// Stays false until the constructor finishes, so check-box events raised by setup code return
    /// early instead of rebuilding the screen.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while code changes UseSourceIndicesCheckBox, so the change is not taken as a user
    /// choice.
    /// </summary>
    private bool _suppressIndexedEvent;
    /// <summary>
    /// Becomes true once the user toggles the source-index checkbox; after that, switching sources
    /// keeps their choice instead of resetting it to IsLossless.
    /// </summary>
    private bool _indexedTouched;
    private DotImportDialogResult? _result;

    public DotImportDialog(DotImportSource original, DotImportSource? reduced, string fileName,
        int canvasWidth, int canvasHeight, Palette palette)
    {
        InitializeComponent();

        _original = original;
        _reduced = reduced;
        _fileName = fileName;
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
        _palette = palette;
        // The reduced image is shown first whenever one exists.
        _current = reduced ?? original;

        BuildPopupSwatches();

        if (reduced is null)
        {
            ReduceCheckBox.Content = Strings.Dlg_DotImport_ReduceDisabled;
            ReduceCheckBox.IsChecked = false;
            ReduceCheckBox.IsEnabled = false;
            ReduceCheckBox.Opacity = DisabledOpacity;
        }
        else
        {
            ReduceCheckBox.Content = BuildReduceLabel(reduced);
            // This raises Checked, but Reduce_OnChanged ignores it because _ready is still false,
            // so the screen is built only once, below.
            ReduceCheckBox.IsChecked = true;
        }

        // resetIndexedDefault is true here so the source-index checkbox starts at the value
        // IsLossless suggests.
        ApplyCurrentSource(resetIndexedDefault: true);
        _ready = true;
    }

    public DotImportDialogResult? Result => _result;

    /// <summary>オーナー付きで modal 表示する。
    /// 取り込みを選べば結果、キャンセルすれば null。</summary>
    public static DotImportDialogResult? Ask(Window? owner, DotImportSource original, DotImportSource? reduced,
        string fileName, int canvasWidth, int canvasHeight, Palette palette)
    {
        var dialog = new DotImportDialog(original, reduced, fileName, canvasWidth, canvasHeight, palette)
        {
            Owner = owner
        };
        // ShowDialog returns true only after ImportButton_OnClick sets DialogResult; the cancel
        // button or closing the window gives false or null, and then null is returned.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    /// <summary>
    /// A horizontal scale of 1 shows only the vertical factor: X=1, Y=2 uses the Y label with 2,
    /// while X=2, Y=3 uses the XY label with both.
    /// </summary>
    private static string BuildReduceLabel(DotImportSource reduced) =>
        reduced.PixelPerDotX == 1
            ? string.Format(Strings.Dlg_DotImport_ReduceLabelY, reduced.PixelPerDotY)
            : string.Format(Strings.Dlg_DotImport_ReduceLabelXY, reduced.PixelPerDotX, reduced.PixelPerDotY);

    /// <summary>対応先色ポップアップ用のパレット見本。パレットに表示する色だけを並べ、
    /// 透明色とカンバス既定色はその旨を見本に渡す。</summary>
    private void BuildPopupSwatches()
    {
        var swatches = new List<PaletteSwatchViewModel>();
        // Reads Entries[0] through Entries[255], so the palette must hold all 256 entries.
        for (var i = MinIndex; i <= MaxIndex; i++)
        {
            var entry = _palette.Entries[i];
            if (!entry.ShowInPalette)
            {
                continue;
            }
            // The last argument is always true here because hidden entries were skipped above.
            swatches.Add(new PaletteSwatchViewModel(i, DotImportRowViewModel.CreateBrush(entry.Color),
                entry.IsTransparent, i == _palette.CanvasDefaultIndex, entry.ShowInPalette));
        }

        TargetPopupSwatches.ItemsSource = swatches;
    }

    /// <summary>元画像 ⇔ n倍縮小後 の切り替えを画面へ反映する。
    /// 見出し・注記・色対応表・透明の取り込み先・パレット割付の表示をまとめて作り直す。</summary>
    private void ApplyCurrentSource(bool resetIndexedDefault)
    {
        var source = _current;
        // Chosen by reference, not by comparing contents, so the same object given as both sources
        // would count as reduced.
        var isReduced = _reduced is not null && ReferenceEquals(source, _reduced);
        // Closed because the rows it may be editing are about to be replaced, which would leave
        // _popupRow pointing at a discarded row.
        TargetPopup.IsOpen = false;

        var dimension = isReduced
            ? string.Format(Strings.Dlg_DotImport_DimReduced, _original.Width, _original.Height,
                source.Width, source.Height)
            : string.Format(Strings.Dlg_DotImport_DimPlain, source.Width, source.Height);

        HeaderText.Text = string.Format(Strings.Dlg_DotImport_Header,
            _fileName, dimension, _canvasWidth, _canvasHeight);

        BuildReductionNotes(source, isReduced);

        // Shown if either side is larger than the canvas; for example, 300×200 on a 256×256 canvas
        // shows it.
        CropNoteText.Visibility = source.Width > _canvasWidth || source.Height > _canvasHeight
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Order matters: the three sections set the checkbox and panel states that UpdateState
        // then reads to choose the refusal reason.
        BuildMappingSection(source.Analysis);
        BuildTransparentSection(source.Analysis);
        BuildIndexedSection(source.Indexed, resetIndexedDefault);

        UpdateState();
    }

    /// <summary>n倍化で食い違った画素や切り捨てた列・行の注記。縮小後を表示しているときだけ出す。</summary>
    private void BuildReductionNotes(DotImportSource source, bool reducedNow)
    {
        // Both notes are hidden first so that switching back to the original image removes them.
        ReduceMismatchText.Visibility = Visibility.Collapsed;
        ReduceRemainderText.Visibility = Visibility.Collapsed;

        if (!reducedNow)
        {
            return;
        }

        if (source.MismatchedDotCount > 0)
        {
            ReduceMismatchText.Text = string.Format(Strings.Dlg_DotImport_ReduceMismatch,
                source.MismatchedDotCount);
            ReduceMismatchText.Visibility = Visibility.Visible;
        }

        if (source.DroppedColumnCount > 0 || source.DroppedRowCount > 0)
        {
            var parts = new List<string>();
            if (source.DroppedColumnCount > 0)
            {
                parts.Add(string.Format(Strings.Dlg_DotImport_DroppedRight, source.DroppedColumnCount));
            }

            if (source.DroppedRowCount > 0)
            {
                parts.Add(string.Format(Strings.Dlg_DotImport_DroppedBottom, source.DroppedRowCount));
            }

            // With 2 dropped columns and 1 dropped row, both parts are joined into one note; with
            // only one of them, the note has a single part.
            ReduceRemainderText.Text = string.Format(Strings.Dlg_DotImport_DroppedNote,
                string.Join(Strings.Dlg_DotImport_JoinParts, parts));
            ReduceRemainderText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>色ごとの取り込み先の対応表。パレットに入り切らない場合は
    /// 対応表を作らず、色数だけを出す。</summary>
    private void BuildMappingSection(DotImportAnalysis analysis)
    {
        _rows.Clear();
        // Detached first because _rows is the same plain List each time; setting ItemsSource to
        // the same reference would not make the control re-read it.
        MappingItems.ItemsSource = null;
        CollisionText.Visibility = Visibility.Collapsed;

        // Past capacity no rows are built, and RecalculateMappingState is skipped, so the summary
        // keeps this colour-count message and the import later refuses unless another mode is
        // active.
        if (analysis.ExceedsPaletteCapacity)
        {
            SummaryText.Text = string.Format(Strings.Dlg_DotImport_SummaryExceeds, analysis.UniqueColorCount);
            return;
        }

        foreach (var mapping in analysis.Mappings)
        {
            _rows.Add(new DotImportRowViewModel(mapping, _palette));
        }

        MappingItems.ItemsSource = _rows;
        RecalculateMappingState();
    }

    /// <summary>自動対応の件数・手動変更の件数・混合件数と、対応先の重複警告を再計算する。</summary>
    private void RecalculateMappingState()
    {
        // One counter per palette index; a row's target indexes it directly.
        var countByTarget = new int[Palette.EntryCount];
        var autoCount = 0;
        var remapCount = 0;
        var manualCount = 0;
        foreach (var row in _rows)
        {
            countByTarget[row.Mapping.Index]++;
            // Manual takes precedence, so a manually changed row is never counted as automatic,
            // even if it also matches exactly.
            if (row.IsManual)
            {
                manualCount++;
            }
            else if (row.IsAutoExact)
            {
                autoCount++;
            }
            else
            {
                remapCount++;
            }
        }

        for (var i = 0; i < _rows.Count; i++)
        {
            // Rows sharing a target are flagged; the XAML trigger turns their border red. For
            // targets 5, 5 and 7, the first two are flagged.
            _rows[i].IsCollision = countByTarget[_rows[i].Mapping.Index] >= 2;
        }

        var summary = string.Format(Strings.Dlg_DotImport_Summary, _rows.Count, autoCount, remapCount);
        if (manualCount > 0)
        {
            summary += string.Format(Strings.Dlg_DotImport_SummaryManual, manualCount);
        }

        SummaryText.Text = summary;

        var collisionLines = new List<string>();
        // Walking all 256 slots lists collisions in ascending index order, one line per shared
        // index with its row count, such as "2 rows on 5".
        for (var i = 0; i < countByTarget.Length; i++)
        {
            if (countByTarget[i] >= 2)
            {
                collisionLines.Add(string.Format(Strings.Dlg_DotImport_Collision, countByTarget[i], i));
            }
        }

        if (collisionLines.Count > 0)
        {
            CollisionText.Text = string.Join(Environment.NewLine, collisionLines);
            CollisionText.Visibility = Visibility.Visible;
        }
        else
        {
            CollisionText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>透明な画素の取り込み先と半透明画素の件数。
    /// 透明な画素がない場合は取り込み先の行を非表示にする。</summary>
    private void BuildTransparentSection(DotImportAnalysis analysis)
    {
        // Reset from the analysis every time the source changes, so a target picked earlier in the
        // popup does not carry over to the other source.
        _transparentTarget = analysis.TransparentTargetIndex;

        if (analysis.TransparentPixelCount > 0)
        {
            TransparentRow.Visibility = Visibility.Visible;
            TransparentText.Text = string.Format(Strings.Dlg_DotImport_TransparentArea,
                analysis.TransparentPixelCount);
            // The swatch is updated only when the row is visible; with no transparent pixels the
            // row stays hidden and nothing needs refreshing.
            UpdateTransparentTarget();
        }
        else
        {
            TransparentRow.Visibility = Visibility.Collapsed;
        }

        // Always shown, even when the count is zero.
        SemiTransparentText.Text = string.Format(Strings.Dlg_DotImport_SemiTransparent,
            analysis.SemiTransparentPixelCount);
    }

    /// <summary>透明の取り込み先の色見本と説明を更新する。先がカンバス既定色なら何も描かれない旨を、
    /// 透明色のインデックスならそのことを出す。</summary>
    private void UpdateTransparentTarget()
    {
        var entry = _palette.Entries[_transparentTarget];
        TransparentSwatch.Background = DotImportRowViewModel.CreateBrush(entry.Color);

        // Checked before transparency, so a canvas-default entry that is also transparent is
        // described as left unpainted.
        if (_transparentTarget == _palette.CanvasDefaultIndex)
        {
            TransparentTargetText.Text = string.Format(Strings.Dlg_DotImport_TargetUnpainted, _transparentTarget);
        }
        else if (entry.IsTransparent)
        {
            TransparentTargetText.Text = string.Format(Strings.Dlg_DotImport_TargetTransparent,
                _transparentTarget, entry.Color);
        }
        else
        {
            TransparentTargetText.Text = $"{_transparentTarget} {entry.Color}";
        }
    }

    /// <summary>パレット割付使用の可否。元の割付で損失が出る場合は
    /// 食い違う画素と範囲外のインデックスの件数を注記する。</summary>
    private void BuildIndexedSection(IndexedImportAnalysis? indexed, bool resetDefault)
    {
        IndexedNoteText.Visibility = Visibility.Collapsed;
        IndexedNoteText.Text = string.Empty;

        // The flag is cleared in finally so it resets on the early return for a missing index
        // table too.
        _suppressIndexedEvent = true;
        try
        {
            if (indexed is null)
            {
                UseSourceIndicesCheckBox.IsEnabled = false;
                UseSourceIndicesCheckBox.IsChecked = false;
                return;
            }

            UseSourceIndicesCheckBox.IsEnabled = true;
            // A source switch keeps the user's own choice once they have touched the box;
            // otherwise the box follows IsLossless of the new source.
            if (resetDefault || !_indexedTouched)
            {
                UseSourceIndicesCheckBox.IsChecked = indexed.IsLossless;
            }
        }
        finally
        {
            _suppressIndexedEvent = false;
        }

        // A lossless table needs no note; otherwise the mismatched and out-of-range counts are
        // listed, and each appears only when it is above zero.
        if (indexed.IsLossless)
        {
            return;
        }

        var lines = new List<string>();
        if (indexed.MismatchedIndexCount > 0)
        {
            lines.Add(string.Format(Strings.Dlg_DotImport_IndexedMismatch, indexed.MismatchedIndexCount));
        }

        if (indexed.OutOfRangeIndexCount > 0)
        {
            lines.Add(string.Format(Strings.Dlg_DotImport_IndexedOutOfRange, indexed.OutOfRangeIndexCount));
        }

        IndexedNoteText.Text = string.Join(Environment.NewLine, lines);
        IndexedNoteText.Visibility = Visibility.Visible;
    }

    /// <summary>取り込みボタンの活性と、取り込めない理由の表示を更新する。
    /// 「パレットを生成して使う」が ON のときはパレット割付使用より優先する。</summary>
    private void UpdateState()
    {
        var generate = GeneratePaletteCheckBox.IsChecked == true;
        var useIndices = !generate
            && UseSourceIndicesCheckBox.IsChecked == true
            && _current.Indexed is not null;

        var analysis = _current.Analysis;
        var modeActive = useIndices || generate;

        // The mapping rows are not used in either mode, so they are dimmed and disabled instead of
        // hidden.
        MappingPanel.IsEnabled = !modeActive;
        MappingPanel.Opacity = modeActive ? DimmedOpacity : 1.0;
        UseSourceIndicesCheckBox.IsEnabled = !generate && _current.Indexed is not null;
        UpdateGeneratePaletteNote(generate);

        // An empty image is reported first; the mode-specific checks run only when width and
        // height are both non-zero.
        var reason = BuildEmptyReason(_current);
        if (reason.Length == 0)
        {
            if (generate)
            {
                if (!ImagePaletteGenerator.CanGenerate(analysis))
                {
                    reason = string.Format(Strings.Dlg_DotImport_ReasonTooManyForGenerate, MaxIndex);
                }
            }
            else if (!useIndices)
            {
                // Capacity and candidate checks apply only to colour mapping; with source indices
                // on, neither applies.
                if (analysis.ExceedsPaletteCapacity)
                {
                    // With MaxIndex 255 this formats 257 and 256 into the message.
                    reason = string.Format(Strings.Dlg_DotImport_ReasonExceeds,
                        MaxIndex + 2, MaxIndex + 1);
                }
                else if (!analysis.HasCandidate)
                {
                    reason = Strings.Dlg_DotImport_ReasonNoCandidate;
                }
            }
        }

        ReasonText.Text = reason;
        // An empty reason is the only condition that enables import.
        ImportButton.IsEnabled = reason.Length == 0;
    }

    private void UpdateGeneratePaletteNote(bool generate)
    {
        // The note appears only when generation is possible, giving the number of colour mappings
        // in the current analysis.
        if (generate && ImagePaletteGenerator.CanGenerate(_current.Analysis))
        {
            GeneratePaletteNoteText.Text = string.Format(
                Strings.Dlg_DotImport_GeneratePaletteNote, _current.Analysis.Mappings.Count);
            GeneratePaletteNoteText.Visibility = Visibility.Visible;
        }
        else
        {
            GeneratePaletteNoteText.Visibility = Visibility.Collapsed;
        }
    }

    private void GeneratePalette_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        if (GeneratePaletteCheckBox.IsChecked == true)
        {
            // Turning generation on clears source indices without counting as a user touch;
            // turning it off leaves that box unchecked.
            _suppressIndexedEvent = true;
            UseSourceIndicesCheckBox.IsChecked = false;
            _suppressIndexedEvent = false;
        }

        UpdateState();
    }

    private static string BuildEmptyReason(DotImportSource source)
    {
        // An empty string means nothing is missing; callers test its Length.
        if (source.Width > 0 && source.Height > 0)
        {
            return string.Empty;
        }

        var lacks = new List<string>();
        // Each zero axis is listed with its scale: width 0 at PixelPerDotX 4 adds the width line
        // with 4.
        if (source.Width == 0)
        {
            lacks.Add(string.Format(Strings.Dlg_DotImport_LackWidth, source.PixelPerDotX));
        }

        if (source.Height == 0)
        {
            lacks.Add(string.Format(Strings.Dlg_DotImport_LackHeight, source.PixelPerDotY));
        }

        // Same unit rule as BuildReduceLabel: X=1 names only the vertical factor.
        var unit = source.PixelPerDotX == 1
            ? string.Format(Strings.Dlg_DotImport_UnitY, source.PixelPerDotY)
            : string.Format(Strings.Dlg_DotImport_UnitXY, source.PixelPerDotX, source.PixelPerDotY);

        return string.Format(Strings.Dlg_DotImport_ReasonEmpty, unit,
            string.Join(Strings.Dlg_DotImport_JoinLacks, lacks));
    }

    private void Reduce_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _reduced is null)
        {
            return;
        }

        // resetIndexedDefault is false so a user's source-index choice survives the switch.
        _current = ReduceCheckBox.IsChecked == true ? _reduced : _original;
        ApplyCurrentSource(resetIndexedDefault: false);
    }

    private void UseSourceIndices_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _suppressIndexedEvent)
        {
            return;
        }

        // Marks the choice as the user's, so later source switches keep it.
        _indexedTouched = true;
        UpdateState();
    }

    /// <summary>行の色見本ボタンのクリックで、その行の取り込み先を指定する
    /// ポップアップを開く。</summary>
    private void TargetSwatch_OnClick(object sender, RoutedEventArgs e)
    {
        // The templated button's DataContext is its row, which the popup then edits.
        if (sender is FrameworkElement { DataContext: DotImportRowViewModel row } button)
        {
            OpenTargetPopup(button, row);
        }
    }

    /// <summary>透明の取り込み先の色見本ボタンのクリックで、透明の取り込み先を指定する
    /// ポップアップを開く。</summary>
    private void TransparentSwatch_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement button)
        {
            // A null row tells ApplyTarget to change the transparent target instead of a mapping
            // row.
            OpenTargetPopup(button, null);
        }
    }

    private void OpenTargetPopup(FrameworkElement placementTarget, DotImportRowViewModel? row)
    {
        _popupRow = row;
        // Closed before moving PlacementTarget so reopening places it under the newly clicked
        // button.
        TargetPopup.IsOpen = false;
        TargetPopup.PlacementTarget = placementTarget;
        // Starts from the row's current index, or the transparent target when there is no row.
        TargetPopupIndexBox.Text = (row?.Mapping.Index ?? _transparentTarget).ToString();
        TargetPopup.IsOpen = true;
    }

    /// <summary>ポップアップで選んだ取り込み先を反映する。行があればその行の取り込み先を
    /// 変えて対応表の重複を再計算し、行がなければ透明の取り込み先を変える。</summary>
    private void ApplyTarget(byte index)
    {
        if (_popupRow is not null)
        {
            // After a row changes, the summary and collision flags are recomputed, since the new
            // target may now clash with another row.
            _popupRow.SetManualTarget(index);
            RecalculateMappingState();
        }
        else
        {
            _transparentTarget = index;
            UpdateTransparentTarget();
        }

        TargetPopup.IsOpen = false;
    }

    private void TargetPopupSwatch_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaletteSwatchViewModel swatch })
        {
            // Swatch indices come from the 0–255 loop in BuildPopupSwatches, so the byte cast
            // keeps the value.
            ApplyTarget((byte)swatch.Index);
        }
    }

    private void TargetPopupCanvasDefault_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyTarget(_palette.CanvasDefaultIndex);
    }

    private void TargetPopupApplyIndex_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyIndexFromTextBox();
    }

    private void TargetPopupIndexBox_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter applies; other keys keep editing the text box.
        if (e.Key != System.Windows.Input.Key.Return)
        {
            return;
        }

        ApplyIndexFromTextBox();
        e.Handled = true;
    }

    private void ApplyIndexFromTextBox()
    {
        // Text that is not a number or lies outside 0–255, such as "300" or "-1", is selected for
        // retyping, and the popup stays open.
        if (int.TryParse(TargetPopupIndexBox.Text, out var index) && index is >= MinIndex and <= MaxIndex)
        {
            ApplyTarget((byte)index);
        }
        else
        {
            TargetPopupIndexBox.SelectAll();
        }
    }

    private void ImportButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Each row's current Mapping is copied; when the colours exceeded capacity no rows exist,
        // so the list is empty.
        var mappings = new List<DotImportColorMapping>(_rows.Count);
        for (var i = 0; i < _rows.Count; i++)
        {
            mappings.Add(_rows[i].Mapping);
        }

        _result = new DotImportDialogResult
        {
            Placement = CenterRadio.IsChecked == true ? DotImportPlacement.Center : DotImportPlacement.TopLeft,
            UseSourceIndices = GeneratePaletteCheckBox.IsChecked != true
                && UseSourceIndicesCheckBox.IsChecked == true && _current.Indexed is not null,
            UseReduced = _reduced is not null && ReferenceEquals(_current, _reduced),
            GeneratePalette = GeneratePaletteCheckBox.IsChecked == true,
            Mappings = mappings,
            TransparentTargetIndex = _transparentTarget
        };
        // Setting DialogResult closes the modal window and makes ShowDialog in Ask return true.
        DialogResult = true;
    }
}

/// <summary>「n倍ドット画像の取り込み」ダイアログの結果。取り込みを選んだときだけ渡される。</summary>
public sealed class DotImportDialogResult
{
    /// <summary>取り込み配置（左上か中央）。</summary>
    public required DotImportPlacement Placement { get; init; }

    /// <summary>取り込み元のパレット割付をそのまま使うかどうか。</summary>
    public required bool UseSourceIndices { get; init; }

    /// <summary>n倍縮小後の画像を取り込むかどうか。</summary>
    public required bool UseReduced { get; init; }

    /// <summary>取り込み時にパレットを生成するかどうか。</summary>
    public bool GeneratePalette { get; init; }

    /// <summary>色ごとの取り込み先の一覧。</summary>
    public required IReadOnlyList<DotImportColorMapping> Mappings { get; init; }

    /// <summary>透明な画素の取り込み先。</summary>
    public required byte TransparentTargetIndex { get; init; }
}

/// <summary>ダイアログへ渡す、取り込み候補の画像一式（元画像か n倍縮小後）。</summary>
public sealed class DotImportSource
{
    /// <summary>横方向の拡大率。</summary>
    public int PixelPerDotX { get; init; } = 1;

    /// <summary>縦方向の拡大率。</summary>
    public int PixelPerDotY { get; init; } = 1;

    /// <summary>画素データ（BGRA）。</summary>
    public required byte[] Bgra { get; init; }

    /// <summary>取り込み元のパレット割付インデックスの列（ない場合は null）。</summary>
    public byte[]? IndexedPixels { get; init; }

    /// <summary>横方向の画素数。</summary>
    public required int Width { get; init; }

    /// <summary>縦方向の画素数。</summary>
    public required int Height { get; init; }

    /// <summary>色集計の結果。</summary>
    public required DotImportAnalysis Analysis { get; init; }

    /// <summary>パレット割付値の集計（割付がない場合は null）。</summary>
    public IndexedImportAnalysis? Indexed { get; init; }

    /// <summary>n倍化で食い違った画素数（元画像なら 0）。</summary>
    public int MismatchedDotCount { get; init; }

    /// <summary>n倍化で切り捨てた右端の列数（元画像なら 0）。</summary>
    public int DroppedColumnCount { get; init; }

    /// <summary>n倍化で切り捨てた下端の行数（元画像なら 0）。</summary>
    public int DroppedRowCount { get; init; }
}
