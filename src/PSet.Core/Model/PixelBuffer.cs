/*
 * Holds one frame's dots as a row-major index plane, filled at construction. It also has an
 * optional work plane of the same size that stays unallocated until a nonzero value is written or
 * EnsureWork is called. Reading an unallocated work plane returns 0, so a missing plane and an
 * all-zero plane read the same.
 */
namespace PSet.Core.Model;

/// <summary>
/// 可視インデックスプレーン（DOC-02 4.1）と任意の作業色プレーン WorkBuffer（DOC-02 4.2）を保持するバッファ。
/// WorkBuffer は作業色が1ドットでも生じた時点で割り当てる。
/// </summary>
public sealed class PixelBuffer
{
    /// <summary>透明（未描画）を表すインデックス。</summary>
    public const byte TransparentIndex = 255;

    /// <summary>幅・高さを指定して ピクセルバッファを初期化する。</summary>
    /// <param name="width">幅（ドット）。</param>
    /// <param name="height">高さ（ドット）。</param>
    public PixelBuffer(int width, int height, byte fillValue = TransparentIndex)
    {
        if (width < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, "Width must be 1 or greater.");
        }

        if (height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(height), height, "Height must be 1 or greater.");
        }

        Width = width;
        Height = height;
        Data = new byte[width * height];
        // Every index starts at fillValue, 255 unless the caller gives another value.
        Array.Fill(Data, fillValue);
    }

    /// <summary>バッファ幅（ドット）を取得する。</summary>
    public int Width { get; }

    /// <summary>バッファ高さ（ドット）を取得する。</summary>
    public int Height { get; }

    /// <summary>可視インデックスプレーン（行主順、1ドット=1バイト）を取得する。</summary>
    public byte[] Data { get; }

    /// <summary>指定座標のインデックス値を取得・設定する。</summary>
    public byte this[int x, int y]
    {
        get => Data[y * Width + x];
        set => Data[y * Width + x] = value;
    }

    /// <summary>任意プレーン WorkBuffer（1ドット=1バイト、行主順）。null = 作業色が1ドットも生じていない（DOC-02 4.2）。</summary>
    public byte[]? Work { get; private set; }

    /// <summary>WorkBuffer を保持しているか。</summary>
    public bool HasWork => Work != null;

    /// <summary>指定座標の作業色を返す。WorkBuffer が未割り当て（Work == null）なら 0 を返す。</summary>
    public byte GetWork(int x, int y) => Work == null ? (byte)0 : Work[y * Width + x];

    /// <summary>指定座標の作業色を設定する。Work == null かつ work != 0 なら初めて割り当てる。
    /// Work == null かつ work == 0 なら何もしない。</summary>
    public void SetWork(int x, int y, byte work)
    {
        if (Work == null)
        {
            if (work == 0) return;     // 0 のまま＝全0バッファ相当なので割り当てない
            // The first nonzero write allocates a zeroed plane, so every other dot still reads 0.
            Work = new byte[Width * Height];
        }
        Work[y * Width + x] = work;
    }

    /// <summary>Work を割り当てて返す（Work == null なら 0 で初期化して新規割り当て、既にあればそのまま返す）。</summary>
    public byte[] EnsureWork() => Work ?? (Work = new byte[Width * Height]);

    /// <summary>Work が全ドットゼロかを判定する。Work == null は空扱い。</summary>
    public bool IsWorkEmpty()
    {
        // The plane is not freed when it returns to all zeros, so HasWork can be true while this
        // method also returns true.
        var work = Work;
        if (work == null) return true;
        for (var i = 0; i < work.Length; i++)
        {
            if (work[i] != 0) return false;
        }
        return true;
    }
}
