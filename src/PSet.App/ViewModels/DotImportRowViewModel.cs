/*
 * Builds one display row for a colour found in an imported image: the source colour's brush, hex
 * and pixel count are fixed at construction, while the target palette entry, judgement text and
 * collision warning can change afterwards. Target-side values are recomputed from the current
 * mapping and palette each time they are read. SetManualTarget replaces the mapping and marks the
 * row manual. IsCollision is set from outside the row, and each change raises PropertyChanged for
 * the values that depend on it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using PSet.Core.Imaging;
using PSet.Core.Model;

namespace PSet.App.ViewModels
{
    /// <summary>
    /// DotImportRowViewModel の INotifyPropertyChanged 実装です。
    /// </summary>
    public sealed class DotImportRowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 行の元になるパレットを保持します。
        /// </summary>
        private readonly Palette _palette;

        /// <summary>
        /// Replaced by a copied record in SetManualTarget, so Mapping returns a new instance after
        /// a manual change.
        /// </summary>
        private DotImportColorMapping _mapping;
        /// <summary>
        /// Only SetManualTarget sets this, and nothing here clears it, so a row stays manual once
        /// the user picks a target.
        /// </summary>
        private bool _isManual;
        /// <summary>
        /// Set only through IsCollision, which raises change notifications only when the value
        /// actually changes.
        /// </summary>
        private bool _isCollision;

        /// <summary>
        /// Each of these reads the resource string on every access rather than caching it.
        /// </summary>
        private static string JudgementExact => PSet.App.Resources.Strings.Vm_JudgementExact;
        private static string JudgementApproximate => PSet.App.Resources.Strings.Vm_JudgementApproximate;
        private static string JudgementManual => PSet.App.Resources.Strings.Vm_JudgementManual;
        private static string CanvasDefaultText => PSet.App.Resources.Strings.Vm_CanvasDefaultText;

        /// <summary>
        /// Source-side values are computed once here because the source colour never changes for a
        /// row.
        /// </summary>
        public DotImportRowViewModel(DotImportColorMapping mapping, Palette palette)
        {
            _mapping = mapping;
            _palette = palette;
            SourceBrush = CreateBrush(mapping.Source);
            SourceHex = mapping.Source.ToString();
            // "N0" gives group separators and no decimals, e.g. 12345 becomes "12,345" under a
            // culture that uses commas.
            PixelCountText = mapping.PixelCount.ToString("N0");
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// 現在のマッピング情報を返します。
        /// </summary>
        public DotImportColorMapping Mapping => _mapping;

        /// <summary>
        /// 手動で色を変更したかどうかを示す値を返します。
        /// </summary>
        public bool IsManual => _isManual;

        /// <summary>
        /// 完全一致の自動行かどうかを示す値を返します。
        /// </summary>
        public bool IsAutoExact => !_isManual && _mapping.IsExactMatch;

        /// <summary>
        /// 入力側色のブラシを返します。
        /// </summary>
        public Brush SourceBrush { get; }

        /// <summary>
        /// 入力側色の HEX 表記を返します。
        /// </summary>
        public string SourceHex { get; }

        /// <summary>
        /// 画素数の表示文字列を返します。
        /// </summary>
        public string PixelCountText { get; }

        /// <summary>
        /// 現在の変換先色のブラシを返します。
        /// </summary>
        public Brush TargetBrush => CreateBrush(_palette.Entries[_mapping.Index].Color);

        /// <summary>
        /// 現在の変換先インデックスの表示文字列を返します。
        /// </summary>
        public string TargetIndexText => _mapping.Index.ToString();

        /// <summary>
        /// 現在の変換先色の HEX 表記を返します。
        /// </summary>
        public string TargetHex =>
            _mapping.Index == _palette.CanvasDefaultIndex
                ? CanvasDefaultText
                : _palette.Entries[_mapping.Index].Color.ToString();

        /// <summary>
        /// 自動一致/類似一致/手動指定の判定表記を返します。
        /// </summary>
        public string Judgement
        {
            get
            {
                // Being manual takes precedence, so a manual pick reads as manual whatever the
                // mapping's IsExactMatch says.
                if (!_isManual)
                {
                    return _mapping.IsExactMatch ? JudgementExact : JudgementApproximate;
                }

                return JudgementManual;
            }
        }

        /// <summary>
        /// 警告アイコンの表示状態を返します。
        /// </summary>
        public Visibility WarningVisibility => _isCollision ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// 同一色衝突の有無を返します。
        /// </summary>
        public bool IsCollision
        {
            get => _isCollision;
            set
            {
                // This guard avoids raising PropertyChanged for both properties when the value is
                // unchanged.
                if (_isCollision == value)
                {
                    return;
                }

                _isCollision = value;
                Raise(nameof(IsCollision));
                // WarningVisibility is derived from _isCollision, so it has to be announced as
                // well.
                Raise(nameof(WarningVisibility));
            }
        }

        /// <summary>
        /// 手動で変換先インデックスを設定します。
        /// </summary>
        public void SetManualTarget(byte index)
        {
            // The `with` expression copies the mapping, changing only Index.
            _mapping = _mapping with { Index = index };
            _isManual = true;
            // Only properties that read _mapping or _isManual are raised; the source brush, hex
            // and count do not depend on the target.
            Raise(nameof(Mapping));
            Raise(nameof(IsManual));
            Raise(nameof(IsAutoExact));
            Raise(nameof(TargetBrush));
            Raise(nameof(TargetIndexText));
            Raise(nameof(TargetHex));
            Raise(nameof(Judgement));
        }

        /// <summary>
        /// Also used by TargetBrush, which builds a new brush on every read.
        /// </summary>
        internal static Brush CreateBrush(Rgb24 color)
        {
            var brush = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
            // A frozen brush cannot be modified and can be used from threads other than the one
            // that created it.
            brush.Freeze();
            return brush;
        }

        private void Raise(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
