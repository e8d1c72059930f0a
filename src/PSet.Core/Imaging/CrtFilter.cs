/*
 * Turns a BGRA source image into a CRT-styled BGRA image of any output size. Render checks the
 * sizes, packs the parameters into a RenderJob and runs its RenderRow for every output row, spread
 * across threads when the output has at least 65536 pixels. Each output pixel is warped by the
 * curvature and sampled bilinearly in linear light through the shared EOTF table, then turned back
 * into a display signal through the OETF table. Scanlines and vignette then darken it, and it is
 * written with alpha 255. Both tables are built once in static initializers and only read
 * afterwards, and each row writes only its own bytes, so rows rendered in parallel never touch the
 * same output.
 */
using System.Runtime.CompilerServices;

namespace PSet.Core.Imaging;

// CRT 風フィルタ。画面の湾曲・色収差・線形光でのバイリニア補間・スキャンライン・周辺減光をかけ、BGRA で書き出す。
public static class CrtFilter
{
    private const float Pi = MathF.PI;

    // ガンマは 2.2 固定。
    private const float Gamma = 2.2f;

    /// <summary>
    /// Counted in output pixels: 256×256 is exactly 65536 and runs in parallel, while 255×256 stays
    /// on the calling thread.
    /// </summary>
    private const int ParallelThreshold = 65536;

    // EOTF(u) = (u/255)^2.2 の 256 点テーブル。
    private static readonly float[] EotfTable = BuildEotfTable();
    // 線形光 → 表示信号(0..1)。sqrt(L) を添字にして引く。
    private const int OetfTableSize = 4096;   // sqrt(L)[0,1] を [0,OetfTableSize] に量子化した値で O(1) 補間する
    private static readonly float[] OetfTable = BuildOetfTable();

    public static void Render(byte[] source, int sourceWidth, int sourceHeight, byte[] destination, int destinationWidth, int destinationHeight, in CrtFilterParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceHeight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(destinationWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(destinationHeight, 1);
        // Four bytes per pixel are required, though Sample reads only bytes 0 to 2 of each source
        // pixel and ignores alpha.
        if (source.Length < sourceWidth * sourceHeight * 4)
        {
            throw new ArgumentException("入力バッファの長さが不足している。", nameof(source));
        }

        if (destination.Length < destinationWidth * destinationHeight * 4)
        {
            throw new ArgumentException("出力バッファの長さが不足している。", nameof(destination));
        }

        // The parameters are converted to floats once here, so the per-pixel code only reads plain
        // fields.
        var job = new RenderJob(source, sourceWidth, sourceHeight, destination, destinationWidth, destinationHeight, parameters);
        if (destinationWidth * destinationHeight >= ParallelThreshold)
        {
            Parallel.For(0, destinationHeight, job.RenderRow);
        }
        else
        {
            for (int y = 0; y < destinationHeight; y++)
            {
                job.RenderRow(y);
            }
        }
    }

    /// <summary>
    /// Maps each 8-bit value to linear light; for example, 128 becomes (128/255)^2.2 ≈ 0.2195.
    /// </summary>
    private static float[] BuildEotfTable()
    {
        var table = new float[256];
        for (int i = 0; i < table.Length; i++)
        {
            table[i] = MathF.Pow(i / 255f, Gamma);
        }

        return table;
    }

    // x = sqrt(L) を [0,4096] に量子化した添字に対し (x^2)^(1/2.2) を持つ 4097 点テーブル。Oetf がここから線形補間する。
    private static float[] BuildOetfTable()
    {
        var table = new float[OetfTableSize + 1];
        for (int i = 0; i < table.Length; i++)
        {
            float x = i / (float)OetfTableSize;
            table[i] = MathF.Pow(x * x, 1f / Gamma);
        }

        return table;
    }

    /// <summary>
    /// Holds the unchanging state for one Render call; RenderRow reads the shared inputs and writes
    /// only row y, so different rows may run at the same time.
    /// </summary>
    private sealed class RenderJob
    {
        private readonly byte[] _source;
        private readonly int _sourceWidth;
        private readonly int _sourceHeight;
        private readonly byte[] _destination;
        private readonly int _destinationWidth;
        private readonly int _destinationHeight;
        private readonly float _texelWidth;       // ソースの 1 画素(U 正規化座標)。クロマアベレーションのオフセット計算に使う
        private readonly float _texelHeight;
        private readonly float _scanlineStrength;
        private readonly float _vignetteStrength;
        private readonly float _aberrationPx;      // ソース画素単位。U/V オフセットは TexelWidth/TexelHeight * AberrationPx
        private readonly float _curvatureAmount;
        private readonly bool _smoothstepEnabled;
        private readonly float _scanlineNativeHeight;   // スキャンラインの正弦に掛ける原画(ネイティブ)の高さ

        public RenderJob(byte[] source, int sourceWidth, int sourceHeight, byte[] destination, int destinationWidth, int destinationHeight, in CrtFilterParameters parameters)
        {
            _source = source;
            _sourceWidth = sourceWidth;
            _sourceHeight = sourceHeight;
            _destination = destination;
            _destinationWidth = destinationWidth;
            _destinationHeight = destinationHeight;
            // Size of one source pixel in 0..1 coordinates, for example 1/320 for a source 320
            // pixels wide.
            _texelWidth = 1f / sourceWidth;
            _texelHeight = 1f / sourceHeight;
            _scanlineStrength = (float)parameters.Values.ScanlineStrength;
            _vignetteStrength = (float)parameters.Values.VignetteStrength;
            _aberrationPx = (float)parameters.Values.AberrationPx;
            _curvatureAmount = (float)parameters.Values.CurvatureAmount;
            _smoothstepEnabled = parameters.SmoothstepEnabled;
            _scanlineNativeHeight = (float)parameters.ScanlineNativeHeight;
        }

        public void RenderRow(int y)
        {
            // Samples at pixel centers: with height 480, row 0 maps to v = 0.5/480 and the last
            // row to 479.5/480, so without curvature u and v stay strictly inside 0..1.
            float v = (y + 0.5f) / _destinationHeight;
            int rowIndex = y * _destinationWidth * 4;
            for (int x = 0; x < _destinationWidth; x++)
            {
                float u = (x + 0.5f) / _destinationWidth;
                int i = rowIndex + x * 4;
                ApplyPixel(u, v, out float r, out float g, out float b);
                // ApplyPixel's r, g and b land in bytes 2, 1 and 0, which keeps the output in BGRA
                // order.
                _destination[i] = ToByte(b);
                _destination[i + 1] = ToByte(g);
                _destination[i + 2] = ToByte(r);
                _destination[i + 3] = 255;
            }
        }

        // 1 出力画素の処理本体。結果は 0..1 の表示信号。湾曲で画面外に出た画素は黒。
        private void ApplyPixel(float u, float v, out float r, out float g, out float b)
        {
            float sampleU = u;
            float sampleV = v;
            if (_curvatureAmount > 0f)
            {
                // Maps to -1..1 and pushes each point outward by 1 + k·r²; with k = 0.06, u = 0.9
                // (x = 0.8, y = 0) scales by 1.0384 to u ≈ 0.915, while the center stays in place.
                float x = sampleU * 2f - 1f;
                float y = sampleV * 2f - 1f;
                float rr = x * x + y * y;
                float scale = 1f + _curvatureAmount * rr;
                float xx = x * scale;
                float yy = y * scale;
                sampleU = xx * 0.5f + 0.5f;
                sampleV = yy * 0.5f + 0.5f;
            }

            // Reached only with curvature on, since the warp moves points outward; a corner with k
            // = 0.1 gets scale 1.2 and u ≈ 1.1, so the borders and corners turn black.
            if (sampleU < 0f || sampleU > 1f || sampleV < 0f || sampleV > 1f)
            {
                r = 0;
                g = 0;
                b = 0;
                return;
            }

            if (_aberrationPx > 0f)
            {
                // The offset is in 0..1 coordinates, and 2 pixels on a 320-wide source gives dx =
                // 0.00625. Red is taken at the up-left shift, green at the center and blue at the
                // down-right shift, each from a full bilinear sample. Shifted positions may fall
                // outside 0..1, and Sample clamps them to the border.
                float dx = _texelWidth * _aberrationPx;
                float dy = _texelHeight * _aberrationPx;
                Sample(sampleU - dx, sampleV - dy, out r, out _, out _);
                Sample(sampleU, sampleV, out _, out g, out _);
                Sample(sampleU + dx, sampleV + dy, out _, out _, out b);
            }
            else
            {
                Sample(sampleU, sampleV, out r, out g, out b);
            }

            if (_scanlineStrength > 0f)
            {
                // s = sin(π × ネイティブ高さ × 正規化 y) を 0..1 に写したもの。
                float s = MathF.Sin(sampleV * _scanlineNativeHeight * Pi) * 0.5f + 0.5f;
                // mod runs from 1 - strength at the dark phase up to 1. The sine repeats every 2/H
                // in v, giving one dark band per two native rows of height H. It uses the warped
                // sampleV, so the bands follow the curvature, and it scales the display signal,
                // not linear light.
                float mod = Lerp(1f - _scanlineStrength, 1f, s);
                r *= mod;
                g *= mod;
                b *= mod;
            }

            if (_vignetteStrength > 0f)
            {
                float dx = sampleU * 2f - 1f;
                float dy = sampleV * 2f - 1f;
                // The squared distance from the center is 0 in the middle and 2 at the corners, so
                // strength 0.1 leaves the corners at 0.8; above 0.5 the clamp stops the falloff
                // from going negative.
                float falloff = 1f - (dx * dx + dy * dy) * _vignetteStrength;
                falloff = Math.Clamp(falloff, 0f, 1f);
                r *= falloff;
                g *= falloff;
                b *= falloff;
            }
        }

        // バイリニア補間。smoothstep が有効なら補間重みに三次 Smoothstep01 = t^2 * (3 - 2t) をかける。
        // 加重平均は EOTF テーブルで線形光へ戻してから行い、OETF テーブルで 0..1 の表示信号へ戻す。
        private void Sample(float u, float v, out float r, out float g, out float b)
        {
            // The -0.5 puts source pixel centers on whole numbers: u = 3.5/width gives fx = 3 and
            // tx = 0, which returns that pixel unblended.
            float fx = u * _sourceWidth - 0.5f;
            float fy = v * _sourceHeight - 0.5f;
            float x0 = MathF.Floor(fx);
            float y0 = MathF.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            // Bends the weights toward the nearer pixel, giving harder dot edges; tx = 0.25
            // becomes 0.15625.
            if (_smoothstepEnabled)
            {
                tx = Smoothstep01(tx);
                ty = Smoothstep01(ty);
            }

            // Near the edges the floor can give -1 or the width itself, and these clamp to the
            // border pixel, so the edge pixels repeat.
            int ix0 = ClampX((int)x0);
            int ix1 = ClampX((int)x0 + 1);
            int iy0 = ClampY((int)y0);
            int iy1 = ClampY((int)y0 + 1);
            int i00 = (iy0 * _sourceWidth + ix0) * 4;
            int i10 = (iy0 * _sourceWidth + ix1) * 4;
            int i01 = (iy1 * _sourceWidth + ix0) * 4;
            int i11 = (iy1 * _sourceWidth + ix1) * 4;

            float b00 = EotfTable[_source[i00]];
            float b10 = EotfTable[_source[i10]];
            float b01 = EotfTable[_source[i01]];
            float b11 = EotfTable[_source[i11]];
            float g00 = EotfTable[_source[i00 + 1]];
            float g10 = EotfTable[_source[i10 + 1]];
            float g01 = EotfTable[_source[i01 + 1]];
            float g11 = EotfTable[_source[i11 + 1]];
            float r00 = EotfTable[_source[i00 + 2]];
            float r10 = EotfTable[_source[i10 + 2]];
            float r01 = EotfTable[_source[i01 + 2]];
            float r11 = EotfTable[_source[i11 + 2]];

            // The blend happens in linear light: halfway between black and white gives 0.5, which
            // Oetf turns into about 0.73, or byte 186, rather than 128.
            float bTop = Lerp(b00, b10, tx);
            float bBot = Lerp(b01, b11, tx);
            float gTop = Lerp(g00, g10, tx);
            float gBot = Lerp(g01, g11, tx);
            float rTop = Lerp(r00, r10, tx);
            float rBot = Lerp(r01, r11, tx);

            b = Oetf(Lerp(bTop, bBot, ty));
            g = Oetf(Lerp(gTop, gBot, ty));
            r = Oetf(Lerp(rTop, rBot, ty));
        }

        private int ClampX(int x) => x < 0 ? 0 : (x >= _sourceWidth ? _sourceWidth - 1 : x);
        private int ClampY(int y) => y < 0 ? 0 : (y >= _sourceHeight ? _sourceHeight - 1 : y);

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// The input is clamped first; the output is 0 and 1 at the two ends, with zero slope
        /// there.
        /// </summary>
        private static float Smoothstep01(float x)
        {
            float clamped = Math.Clamp(x, 0f, 1f);
            return clamped * clamped * (3f - 2f * clamped);
        }

        // 線形光値を OETF テーブルで補間して 0..1 の表示信号へ戻す。
        private static float Oetf(float linear)
        {
            // These bounds also keep the lookup in range: below 1 the scaled value stays under
            // 4096, so index + 1 is at most 4096.
            if (linear <= 0f) return 0f;
            if (linear >= 1f) return 1f;
            // Indexing by sqrt(L) puts more table entries near black, where L^(1/2.2) changes
            // fastest; L = 0.25 gives index 2048 and the value 0.25^(1/2.2) ≈ 0.53.
            float scaled = MathF.Sqrt(linear) * OetfTableSize;
            int index = (int)scaled;
            float fraction = scaled - index;
            return Lerp(OetfTable[index], OetfTable[index + 1], fraction);
        }

        private static byte ToByte(float value)
        {
            // Rounds halves up and clamps to 0..255; 0.7297 becomes 186.
            int rounded = (int)(value * 255f + 0.5f);
            return rounded < 0 ? (byte)0 : (rounded > 255 ? (byte)255 : (byte)rounded);
        }
    }
}
