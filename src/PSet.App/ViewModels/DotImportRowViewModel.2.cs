/*
 * Wraps one source-to-palette color mapping from a dot-image import as a bindable row. The
 * constructor fixes the source swatch, hex text and pixel count text once. The target-side
 * properties are recomputed from the current mapping and palette on every read. SetManualTarget
 * replaces the mapping's index with a `with` copy, marks the row manual, and raises change
 * notifications for every property that depends on the mapping. IsCollision is assigned from
 * outside and notifies only on an actual change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using PSet.Core.Imaging;
using PSet.Core.Model;

namespace PSet.App.ViewModels;

/// <summary>DOT画像取込の一色一行を表す ViewModel。</summary>
public sealed class DotImportRowViewModel : INotifyPropertyChanged
{
    private const string JudgementExact = "完全一致";
    private const string JudgementApproximate = "近い色へ";
    private const string JudgementManual = "手動";
    private const string CanvasDefaultText = "未描画";

    private readonly Palette _palette;
    private DotImportColorMapping _mapping;
    private bool _isManual;
    private bool _isCollision;

    /// <summary>DOT画像取込の一色一行を表す ViewModel を初期化する。</summary>
    public DotImportRowViewModel(DotImportColorMapping mapping, Palette palette)
    {
        _mapping = mapping;
        _palette = palette;
        SourceBrush = CreateBrush(mapping.Source);
        SourceHex = mapping.Source.ToString();
        // "N0" formats with group separators and no decimals, so 12345 shows as "12,345" under a
        // culture that uses comma grouping.
        PixelCountText = mapping.PixelCount.ToString("N0");
    }

    /// <summary>プロパティ変更を通知する。</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>現在の対応結果を取得する。</summary>
    public DotImportColorMapping Mapping => _mapping;

    /// <summary>手動対応かどうかを取得する。</summary>
    public bool IsManual => _isManual;

    /// <summary>自動の完全一致かどうかを取得する。</summary>
    public bool IsAutoExact => !_isManual && _mapping.IsExactMatch;

    /// <summary>元色の見本ブラシを取得する。</summary>
    public Brush SourceBrush { get; }

    /// <summary>取込元の色を #RRGGBB 形式で取得する。</summary>
    public string SourceHex { get; }

    /// <summary>使用ピクセル数の表示文字列を取得する。</summary>
    public string PixelCountText { get; }

    /// <summary>割当先色の見本ブラシを取得する。</summary>
    public Brush TargetBrush => CreateBrush(_palette.Entries[_mapping.Index].Color);

    /// <summary>割当先の色番号表示を取得する。</summary>
    public string TargetIndexText => _mapping.Index.ToString();

    /// <summary>割当先の色を #RRGGBB 形式で取得する。</summary>
    public string TargetHex => _mapping.Index == _palette.CanvasDefaultIndex
        ? CanvasDefaultText
        : _palette.Entries[_mapping.Index].Color.ToString();

    /// <summary>判定列の表示文字列を取得する。</summary>
    public string Judgement => _isManual
        ? JudgementManual
        : _mapping.IsExactMatch ? JudgementExact : JudgementApproximate;

    /// <summary>重複警告の表示状態。</summary>
    public Visibility WarningVisibility => _isCollision ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>同じ色番号が他の行にもあるかどうかを取得する。</summary>
    public bool IsCollision
    {
        get => _isCollision;
        set
        {
            // Returning early on an unchanged value keeps repeated assignments from raising
            // redundant notifications.
            if (_isCollision == value)
            {
                return;
            }

            _isCollision = value;
            Raise(nameof(IsCollision));
            // WarningVisibility is computed from _isCollision and stores nothing, so it needs its
            // own notification or bound warning indicators would not update.
            Raise(nameof(WarningVisibility));
        }
    }

    /// <summary>対応先色を手動変更する。</summary>
    public void SetManualTarget(byte index)
    {
        _mapping = _mapping with { Index = index };
        // _isManual is never cleared in this class. Judgement therefore keeps the manual text and
        // IsAutoExact stays false even if the chosen index equals the original one.
        _isManual = true;

        // Every computed property that reads _mapping or _isManual is raised here, because none of
        // them cache a value. A new dependent property must be added to this list.
        Raise(nameof(Mapping));
        Raise(nameof(IsManual));
        Raise(nameof(IsAutoExact));
        Raise(nameof(TargetBrush));
        Raise(nameof(TargetIndexText));
        Raise(nameof(TargetHex));
        Raise(nameof(Judgement));
    }

    internal static Brush CreateBrush(Rgb24 color)
    {
        var brush = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
        // Freezing makes the brush immutable and shareable; TargetBrush builds and freezes a new
        // brush on each read.
        brush.Freeze();
        return brush;
    }

    private void Raise(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
