/*
 * A modal dialog that lets the user review one or two prepared import sources and collect choices
 * into a result: the original image and, optionally, a reduced one where several pixels become one
 * dot. The constructor picks the reduced source when one exists. ApplyCurrentSource then rebuilds
 * the header, notes, colour rows, transparent row and indexed option. It ends with UpdateState,
 * which decides whether Import is allowed. One popup is shared by every colour row and the
 * transparent row, and _popupRow records which one it edits. Ask returns Result only after
 * ImportButton_OnClick has set DialogResult.
 */
using System.Windows;
using System.Windows.Input;
using PSet.App.ViewModels;
using PSet.Core.Imaging;
using PSet.Core.Model;

namespace PSet.App.Views;

/// <summary>
/// <see cref="DotImportCoordinator.PrepareDotFile"/> の解析結果を提示する取込ダイアログ。
/// ドット化あり/なしという本質的に異なる 2 通りを、同じ色割当 UI で確認させる。
/// </summary>
public partial class DotImportDialog : Window
{
    /// <summary>
    /// MinIndex and MaxIndex bound palette indices to 0..255; MaxIndex + 1 (256) is the palette
    /// size used for the occupancy array and the capacity message.
    /// </summary>
    private const double DimmedOpacity = 0.4;
    private const double DisabledOpacity = 0.5;
    private const int MinIndex = 0;
    private const int MaxIndex = 255;

    private readonly DotImportSource _original;
    /// <summary>
    /// Null means there is no reduced alternative, so the reduce checkbox is disabled and
    /// Reduce_OnChanged does nothing.
    /// </summary>
    private readonly DotImportSource? _reduced;
    private readonly string _fileName;
    private readonly int _canvasWidth;
    private readonly int _canvasHeight;
    private readonly Palette _palette;

    /// <summary>現在の取込元（画像サイズを変えない）。</summary>
    private DotImportSource _current;

    /// <summary>アンチエイリアス等で使われる完全透明ドットの置換先。「透明」で選ぶとその色自体が行き先。</summary>
    private byte _transparentTarget;

    /// <summary>色割当の変更先ポップアップを開いている行。透明ドット行を指すときだけ null。</summary>
    private DotImportRowViewModel? _popupRow;
    /// <summary>
    /// The same list instance is cleared and refilled on each rebuild; Import copies each row's
    /// Mapping from it.
    /// </summary>
    private readonly List<DotImportRowViewModel> _rows = new();
    /// <summary>
    /// Stays false until the constructor finishes, so change handlers raised by setting checkbox
    /// states during construction return before any state exists.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set while BuildIndexedSection changes the indexed checkbox in code, so that change is not
    /// mistaken for a user action.
    /// </summary>
    private bool _suppressIndexedEvent;
    /// <summary>
    /// Once the user toggles the indexed checkbox, later source switches keep their choice instead
    /// of resetting it to the lossless default.
    /// </summary>
    private bool _indexedTouched;

    public DotImportDialog(
        DotImportSource original, DotImportSource? reduced,
        string fileName, int canvasWidth, int canvasHeight, Palette palette)
    {
        InitializeComponent();

        _original = original;
        _reduced = reduced;
        _fileName = fileName;
        _canvasWidth = canvasWidth;
        _canvasHeight = canvasHeight;
        _palette = palette;
        // Defaults to the reduced source when available, matching the reduce checkbox being
        // checked below.
        _current = reduced ?? original;

        BuildPopupSwatches();

        if (reduced is null)
        {
            ReduceCheckBox.Content = "縦2ピクセルを1ドットとして読み込む（縦長ドットのときのみ）";
            ReduceCheckBox.IsChecked = false;
            ReduceCheckBox.IsEnabled = false;
            ReduceCheckBox.Opacity = DisabledOpacity;
        }
        else
        {
            ReduceCheckBox.Content = BuildReduceLabel(reduced);
            ReduceCheckBox.IsChecked = true;
        }

        // resetIndexedDefault true makes the indexed checkbox start at IsLossless for the first
        // source.
        ApplyCurrentSource(resetIndexedDefault: true);
        _ready = true;
    }

    public DotImportDialogResult? Result { get; private set; }

    /// <summary>
    /// ダイアログを表示する。<c>null</c> はユーザーが取込をキャンセルしたことを表すため、
    /// 取込は <see cref="DotImportCoordinator.ExecuteDotImport"/> には一切進まない。
    /// </summary>
    public static DotImportDialogResult? Ask(
        Window? owner, DotImportSource original, DotImportSource? reduced,
        string fileName, int canvasWidth, int canvasHeight, Palette palette)
    {
        var dialog = new DotImportDialog(original, reduced, fileName, canvasWidth, canvasHeight, palette)
        {
            Owner = owner,
        };
        // ShowDialog returns true only when ImportButton_OnClick sets DialogResult; any other
        // close yields null.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    // ------------------------------------------------------------------
    // 構築
    // ------------------------------------------------------------------

    private static string BuildReduceLabel(DotImportSource reduced)
    {
        // With only vertical reduction the label shows the tall-dot ratio, e.g. PixelPerDotY 2
        // gives "1:2"; otherwise both factors are shown.
        if (reduced.PixelPerDotX == 1)
        {
            return $"縦{reduced.PixelPerDotY}ピクセルを1ドットとして読み込む"
                + $"（縦長ドット 1:{reduced.PixelPerDotY}）";
        }
        return $"横{reduced.PixelPerDotX}×縦{reduced.PixelPerDotY}ピクセルを1ドットとして読み込む";
    }

    /// <summary>色割当の変更先ポップアップの見本。パレットに表示する色だけを並べる。</summary>
    private void BuildPopupSwatches()
    {
        var swatches = new List<PaletteSwatchViewModel>();
        // Reads Entries[0] through Entries[255], so the palette must have at least 256 entries;
        // hidden entries are skipped, so the last constructor argument is always true here.
        for (var i = 0; i <= MaxIndex; i++)
        {
            var entry = _palette.Entries[i];
            if (!entry.ShowInPalette)
            {
                continue;
            }
            swatches.Add(new PaletteSwatchViewModel(
                i,
                DotImportRowViewModel.CreateBrush(entry.Color),
                entry.IsTransparent,
                i == _palette.CanvasDefaultIndex,
                entry.ShowInPalette));
        }
        TargetPopupSwatches.ItemsSource = swatches;
    }

    /// <summary>
    /// 取込元を切り替えた・開いたあとの表示更新。透明ドット行などダイアログ自身が持つ状態は戻す。
    /// </summary>
    private void ApplyCurrentSource(bool resetIndexedDefault)
    {
        var source = _current;
        // Reduced mode is decided by reference identity with _reduced, not by comparing contents.
        var isReduced = _reduced is not null && ReferenceEquals(source, _reduced);
        // Closed because the rows the popup may point at are about to be replaced.
        TargetPopup.IsOpen = false;

        // Example: a 64 × 128 pixel original reduced 1×2 shows "64 × 128 ピクセル → 64 × 64 ドット"; the
        // unreduced source shows only its own size.
        var sizeText = isReduced
            ? $"{_original.Width} × {_original.Height} ピクセル"
            + $" → {source.Width} × {source.Height} ドット"
            : $"{source.Width} × {source.Height} ドット";
        HeaderText.Text = $"{_fileName}　{sizeText}"
            + $"{Environment.NewLine}キャンバス：{_canvasWidth} × {_canvasHeight} ドット";

        BuildReductionNotes(source, isReduced);
        // The crop note appears when the source is wider or taller than the canvas in either
        // direction.
        CropNoteText.Visibility = source.Width > _canvasWidth || source.Height > _canvasHeight
            ? Visibility.Visible
            : Visibility.Collapsed;

        BuildMappingSection(source.Analysis);
        BuildTransparentSection(source.Analysis);
        BuildIndexedSection(source.Indexed, resetIndexedDefault);
        UpdateState();
    }

    private void BuildReductionNotes(DotImportSource source, bool reducedNow)
    {
        // Both notes are hidden first so notes from the previous source do not linger when
        // switching.
        ReduceMismatchText.Visibility = Visibility.Collapsed;
        ReduceRemainderText.Visibility = Visibility.Collapsed;
        if (!reducedNow)
        {
            return;
        }
        if (source.MismatchedDotCount > 0)
        {
            ReduceMismatchText.Text = $"⚠ 上下が一致しないドット {source.MismatchedDotCount:N0} 個"
                + "（上の行を採ります）";
            ReduceMismatchText.Visibility = Visibility.Visible;
        }
        if (source.DroppedColumnCount > 0 || source.DroppedRowCount > 0)
        {
            var parts = new List<string>();
            if (source.DroppedColumnCount > 0)
            {
                parts.Add($"右端の {source.DroppedColumnCount} ピクセル");
            }
            if (source.DroppedRowCount > 0)
            {
                parts.Add($"下端の {source.DroppedRowCount} ピクセル");
            }
            // With both remainders the text reads "端の右端の 1 ピクセルと下端の 1 ピクセルは切り捨てます"; with one, only
            // that part is included.
            ReduceRemainderText.Text = "端の" + string.Join("と", parts) + "は切り捨てます";
            ReduceRemainderText.Visibility = Visibility.Visible;
        }
    }

    private void BuildMappingSection(DotImportAnalysis analysis)
    {
        _rows.Clear();
        // ItemsSource is detached before the list is refilled and then reassigned, which makes the
        // control re-read the list.
        MappingItems.ItemsSource = null;
        CollisionText.Visibility = Visibility.Collapsed;

        // Over capacity, _rows stays empty, so a confirmed import carries no mappings. UpdateState
        // then blocks Import unless source indices are used.
        if (analysis.ExceedsPaletteCapacity)
        {
            // 257 色以上は候補行そのものを作らない。
            SummaryText.Text = $"色の割当　一意色 {analysis.UniqueColorCount} 色以上";
            return;
        }

        foreach (var mapping in analysis.Mappings)
        {
            _rows.Add(new DotImportRowViewModel(mapping, _palette));
        }
        MappingItems.ItemsSource = _rows;
        RecalculateMappingState();
    }

    /// <summary>割当結果から、要約・衝突を求める。</summary>
    private void RecalculateMappingState()
    {
        // occupants[i] counts the rows that map to index i. Example: two rows both on index 5 give
        // occupants[5] = 2, both rows are flagged, and one warning line names index 5.
        var occupants = new int[MaxIndex + 1];
        var exactCount = 0;
        var nearestCount = 0;
        var manualCount = 0;
        foreach (var row in _rows)
        {
            occupants[row.Mapping.Index]++;
            // Each row is counted once, with manual taking priority over exact and anything else
            // counted as nearest.
            if (row.IsManual)
            {
                manualCount++;
            }
            else if (row.IsAutoExact)
            {
                exactCount++;
            }
            else
            {
                nearestCount++;
            }
        }
        foreach (var row in _rows)
        {
            row.IsCollision = occupants[row.Mapping.Index] >= 2;
        }

        // The unique-colour count is the number of rows; the manual part is appended only when at
        // least one row was changed by hand.
        var summary = $"色の割当　一意色 {_rows.Count}色"
            + $"／完全一致 {exactCount}色／近い色へ {nearestCount}色";
        if (manualCount > 0)
        {
            summary += $"／手動 {manualCount}色";
        }
        SummaryText.Text = summary;

        var collisions = new List<string>();
        for (var index = 0; index < occupants.Length; index++)
        {
            if (occupants[index] >= 2)
            {
                collisions.Add($"⚠ 異なる {occupants[index]} 色が同じインデックス {index} へ割り当たります");
            }
        }
        if (collisions.Count > 0)
        {
            CollisionText.Text = string.Join(Environment.NewLine, collisions);
            CollisionText.Visibility = Visibility.Visible;
        }
        else
        {
            CollisionText.Visibility = Visibility.Collapsed;
        }
    }

    private void BuildTransparentSection(DotImportAnalysis analysis)
    {
        // Each rebuild resets the transparent target to the analysis default, discarding a target
        // chosen earlier for another source.
        _transparentTarget = analysis.TransparentTargetIndex;
        if (analysis.TransparentPixelCount > 0)
        {
            TransparentRow.Visibility = Visibility.Visible;
            TransparentText.Text = $"透明部分　完全透明 {analysis.TransparentPixelCount:N0} ドット →";
            UpdateTransparentTarget();
        }
        else
        {
            TransparentRow.Visibility = Visibility.Collapsed;
        }

        // 半透明は特別扱いせず、不透明として扱う旨を表示する。
        SemiTransparentText.Text = "　　　　　半透明 "
            + $"{analysis.SemiTransparentPixelCount:N0} ドット（不透明として扱います）";
    }

    private void UpdateTransparentTarget()
    {
        var entry = _palette.Entries[_transparentTarget];
        TransparentSwatch.Background = DotImportRowViewModel.CreateBrush(entry.Color);
        // The canvas default index is checked first, so it is shown as undrawn even if that entry
        // is also transparent.
        if (_transparentTarget == _palette.CanvasDefaultIndex)
        {
            TransparentTargetText.Text = $"未描画（インデックス {_transparentTarget}）";
        }
        else if (entry.IsTransparent)
        {
            TransparentTargetText.Text = $"{_transparentTarget} {entry.Color}（透明）";
        }
        else
        {
            TransparentTargetText.Text = $"{_transparentTarget} {entry.Color}";
        }
    }

    private void BuildIndexedSection(IndexedImportAnalysis? indexed, bool resetDefault)
    {
        IndexedNoteText.Visibility = Visibility.Collapsed;
        IndexedNoteText.Text = string.Empty;

        // try/finally clears the suppression flag on the early return for a missing indexed
        // analysis as well.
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
            // Example: the user unchecks the option and then switches source; resetDefault is
            // false and _indexedTouched is true, so the checkbox keeps its current state.
            if (resetDefault || !_indexedTouched)
            {
                UseSourceIndicesCheckBox.IsChecked = indexed.IsLossless;
            }
        }
        finally
        {
            _suppressIndexedEvent = false;
        }

        // indexed is non-null here because the null case returned inside the try block.
        if (indexed.IsLossless)
        {
            return; // 可逆なら「読み込んだ画像の色を使う」を見れば十分
        }

        var notes = new List<string>();
        if (indexed.MismatchedIndexCount > 0)
        {
            notes.Add($"{indexed.MismatchedIndexCount} 個のインデックスで色が異なります"
                + "（色は現在のパレットに従って変わります）");
        }
        if (indexed.OutOfRangeIndexCount > 0)
        {
            notes.Add($"元画像のパレット長を超えるインデックスが {indexed.OutOfRangeIndexCount:N0} ドットあります");
        }
        IndexedNoteText.Text = string.Join(Environment.NewLine, notes);
        IndexedNoteText.Visibility = Visibility.Visible;
    }

    /// <summary>「取込む」ボタンの確定条件。理由を画面に出すのと同じ条件を使う。</summary>
    private void UpdateState()
    {
        // The indexed path applies only when the box is checked and the current source has indexed
        // data; colour mapping is then disabled and dimmed.
        var indexedAvailable = UseSourceIndicesCheckBox.IsChecked == true
            && _current.Indexed is not null;
        var analysis = _current.Analysis;

        MappingPanel.IsEnabled = !indexedAvailable;
        MappingPanel.Opacity = indexedAvailable ? DimmedOpacity : 1.0;

        // The empty-size reason takes precedence and blocks Import even in indexed mode. Capacity
        // and candidate checks apply only when mappings are used.
        var reason = BuildEmptyReason(_current);
        if (reason.Length == 0 && !indexedAvailable)
        {
            if (analysis.ExceedsPaletteCapacity)
            {
                // MaxIndex + 2 is 257 unique colours and MaxIndex + 1 is the 256-colour limit.
                reason = $"一意色が {MaxIndex + 2} 色以上あり、"
                    + $"パレットの上限（{MaxIndex + 1}色）を超えています";
            }
            else if (!analysis.HasCandidate)
            {
                reason = "現在のパレットに割り当て可能な色がありません";
            }
        }
        ReasonText.Text = reason;
        ImportButton.IsEnabled = reason.Length == 0;
    }

    /// <summary>画像が 1×1 ドットすら作れない寸法だと何もできないので、その理由を文字にする。</summary>
    private static string BuildEmptyReason(DotImportSource source)
    {
        // A zero dimension means the reduction produced no dot. Example: a 1-pixel-tall image with
        // PixelPerDotY 2 has Height 0, and the message says the height must be at least 2 pixels.
        if (source.Width > 0 && source.Height > 0)
        {
            return string.Empty;
        }

        var shortages = new List<string>();
        if (source.Width == 0)
        {
            shortages.Add($"画像の幅が {source.PixelPerDotX} ピクセル以上");
        }
        if (source.Height == 0)
        {
            shortages.Add($"画像の高さが {source.PixelPerDotY} ピクセル以上");
        }

        var representation = source.PixelPerDotX == 1
            ? $"縦{source.PixelPerDotY}ピクセルを1ドットとして読み込む"
            : $"横{source.PixelPerDotX}×縦{source.PixelPerDotY}ピクセルを1ドットとして読み込む";
        return representation + "には、" + string.Join("、", shortages) + "必要です";
    }

    // ------------------------------------------------------------------
    // イベント
    // ------------------------------------------------------------------

    private void Reduce_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _reduced is null)
        {
            return;
        }
        // Passing false keeps the user's indexed choice across the switch; the transparent target
        // and mapping rows are still rebuilt from the new source.
        _current = ReduceCheckBox.IsChecked == true ? _reduced : _original;
        ApplyCurrentSource(resetIndexedDefault: false);
    }

    private void UseSourceIndices_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready || _suppressIndexedEvent)
        {
            return;
        }
        _indexedTouched = true;
        UpdateState();
    }

    private void TargetSwatch_OnClick(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext supplies the row; clicks whose DataContext is not a
        // row are ignored.
        if (sender is FrameworkElement
            {
                DataContext: DotImportRowViewModel row,
            } element)
        {
            OpenTargetPopup(element, row);
        }
    }

    private void TransparentSwatch_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            OpenTargetPopup(element, null);
        }
    }

    /// <summary>
    /// 変更先を対象行ごとに入れ替えて同じポップアップを開く。透明ドットも行と同じ扱いで、配置先だけ変える。
    /// </summary>
    private void OpenTargetPopup(FrameworkElement placementTarget, DotImportRowViewModel? row)
    {
        // A null row means the popup edits the transparent target, which ApplyTarget relies on.
        _popupRow = row;
        // Closing before changing PlacementTarget and reopening moves an already open popup to the
        // newly clicked swatch. The index box is prefilled with that row's or the transparent
        // target's current index.
        TargetPopup.IsOpen = false;
        TargetPopup.PlacementTarget = placementTarget;
        TargetPopupIndexBox.Text = (row?.Mapping.Index ?? _transparentTarget).ToString();
        TargetPopup.IsOpen = true;
    }

    private void ApplyTarget(byte index)
    {
        // The row captured when the popup opened decides whether a colour row or the transparent
        // target receives the index.
        var row = _popupRow;
        if (row is not null)
        {
            row.SetManualTarget(index);
            RecalculateMappingState();
        }
        else
        {
            _transparentTarget = index;
            UpdateTransparentTarget();
        }
        TargetPopup.IsOpen = false;
    }

    private void TargetPopupSwatch_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The empty property pattern only matches a non-null swatch view model; its Index comes
        // from the 0..255 loop, so the byte cast cannot wrap.
        if (sender is FrameworkElement {
            DataContext: PaletteSwatchViewModel
            {
            } swatch,
        })
        {
            ApplyTarget((byte)swatch.Index);
        }
    }

    private void TargetPopupCanvasDefault_OnClick(object sender, RoutedEventArgs e)
    {
        // The canvas default index goes through the same path as a swatch, so it can target a row
        // or the transparent pixels.
        ApplyTarget(_palette.CanvasDefaultIndex);
    }

    private void TargetPopupApplyIndex_OnClick(object sender, RoutedEventArgs e)
    {
        ApplyIndexFromTextBox();
    }

    private void TargetPopupIndexBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        ApplyIndexFromTextBox();
        e.Handled = true;
    }

    private void ApplyIndexFromTextBox()
    {
        // Parse 経路は使わない（値なし・形式違いを例外にしないため TryParse に限る）。
        if (int.TryParse(TargetPopupIndexBox.Text, out var value)
            && value is >= MinIndex and <= MaxIndex)
        {
            // The range check above guarantees the byte cast keeps the value; without it, 300
            // would wrap to 44.
            ApplyTarget((byte)value);
            return;
        }
        // On invalid or out-of-range text the popup stays open and the text is selected for
        // retyping.
        TargetPopupIndexBox.SelectAll();
    }

    private void ImportButton_OnClick(object sender, RoutedEventArgs e)
    {
        // 表示に使った割当をそのまま確定する。
        var mappings = new List<DotImportColorMapping>(_rows.Count);
        // The rows' Mapping values already include manual targets set through SetManualTarget.
        for (var i = 0; i < _rows.Count; i++)
        {
            mappings.Add(_rows[i].Mapping);
        }

        // UseSourceIndices uses the same condition as UpdateState, so the result matches what the
        // dialog showed. UseReduced is again decided by reference identity.
        Result = new DotImportDialogResult
        {
            Placement = CenterRadio.IsChecked == true
                ? DotImportPlacement.Center
                : DotImportPlacement.TopLeft,
            UseSourceIndices = UseSourceIndicesCheckBox.IsChecked == true
                && _current.Indexed is not null,
            UseReduced = _reduced is not null && ReferenceEquals(_current, _reduced),
            Mappings = mappings,
            TransparentTargetIndex = _transparentTarget,
        };
        // Setting DialogResult closes the window and makes ShowDialog in Ask return true.
        DialogResult = true;
    }
}

/// <summary>
/// ドット取込の確定で呼び出し側へ返す選択内容。実際の取込は呼び出し側が行う。
/// </summary>
public sealed class DotImportDialogResult
{
    /// <summary>表示キャンバスの左上に重ねるか、中央に置くか。</summary>
    public required DotImportPlacement Placement { get; init; }

    /// <summary>元画像のインデックスを使うか。</summary>
    public required bool UseSourceIndices { get; init; }

    /// <summary>
    /// ダイアログで読み込み元としてドット化した画像を選んだか。
    /// </summary>
    public required bool UseReduced { get; init; }

    /// <summary>
    /// 色ごとの割当。
    /// </summary>
    public required IReadOnlyList<DotImportColorMapping> Mappings { get; init; }

    /// <summary>完全透明ドットの置換先（0..255）。</summary>
    public required byte TransparentTargetIndex { get; init; }
}

/// <summary>取込を 2 通りで解析するための入力。</summary>
public sealed class DotImportSource
{
    public required byte[] Bgra { get; init; }
    public byte[]? IndexedPixels { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>1 ドットを何ピクセルで表すか（横）。</summary>
    public int PixelPerDotX { get; init; } = 1;

    /// <summary>
    /// Vertical pixels per dot; both factors default to 1, meaning no reduction.
    /// </summary>
    public int PixelPerDotY { get; init; } = 1;
    /// <summary>
    /// The per-colour analysis drives the mapping rows, transparent row, capacity check and
    /// candidate check.
    /// </summary>
    public required DotImportAnalysis Analysis { get; init; }
    /// <summary>
    /// Null disables the use-source-indices option for this source.
    /// </summary>
    public IndexedImportAnalysis? Indexed { get; init; }

    /// <summary>
    /// 上下で色が一致しなかったドット数。
    /// </summary>
    public int MismatchedDotCount { get; init; }

    /// <summary>割り切れない余りとして捨てられた右端の列数。</summary>
    public int DroppedColumnCount { get; init; }

    /// <summary>割り切れない余りとして捨てられた下端の行数。</summary>
    public int DroppedRowCount { get; init; }
}
