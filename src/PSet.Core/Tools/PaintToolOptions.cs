/*
 * Holds brush settings shared between a paint tool and anything observing it. Size is clamped to
 * 1..64 and OverwriteTargetIndex to 0..255. PropertyChanged is raised only when the stored value
 * actually changes.
 */
using System.ComponentModel;
namespace PSet.Core.Tools;

public sealed class PaintToolOptions : IToolOptions, INotifyPropertyChanged
{
    /// <summary>ブラシの幅。1 以上 64 以下。</summary>
    public int Size
    {
        get => _size;
        set
        {
            // Example: 0 becomes 1 and 100 becomes 64; setting 100 while already 64 raises no
            // event.
            int clamped = Math.Clamp(value, 1, 64);
            if (_size == clamped) return;
            _size = clamped;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Size)));
        }
    }
    private int _size = 1;

    /// <summary>上書き制限の有効/無効。</summary>
    public bool RestrictOverwrite
    {
        get => _restrictOverwrite;
        set
        {
            if (_restrictOverwrite == value) return;
            _restrictOverwrite = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RestrictOverwrite)));
        }
    }
    private bool _restrictOverwrite;

    /// <summary>
    /// 上書き制限が有効なとき、許可するインデックス。
    /// 0=背景、1..N=パレット行。
    /// </summary>
    public int OverwriteTargetIndex
    {
        get => _overwriteTargetIndex;
        set
        {
            // The upper bound of 255 keeps the tool's cast to byte from wrapping.
            int clamped = Math.Clamp(value, 0, 255);
            if (_overwriteTargetIndex == clamped) return;
            _overwriteTargetIndex = clamped;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OverwriteTargetIndex)));
        }
    }
    private int _overwriteTargetIndex;

    /// <summary>自由線のピクセルパーフェクト。既定値は ON。</summary>
    public bool PixelPerfect
    {
        get => _pixelPerfect;
        set
        {
            if (_pixelPerfect == value) return;
            _pixelPerfect = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PixelPerfect)));
        }
    }
    /// <summary>
    /// Matches the default of initialPixelPerfect in PaintToolBase, which sets this property again
    /// at construction.
    /// </summary>
    private bool _pixelPerfect = true;

    public event PropertyChangedEventHandler? PropertyChanged;
}
