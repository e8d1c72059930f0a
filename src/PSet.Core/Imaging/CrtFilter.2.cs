/*
 * Renders a CRT-style image from a BGRA32 source into a BGRA32 destination of any size by inverse
 * mapping: each destination pixel centre becomes a normalized (u, v), is optionally
 * barrel-distorted, then sampled from the source. Sampling is bilinear: source bytes are decoded
 * to linear light through EotfTable, interpolated, and re-encoded through Oetf. Scanline and
 * vignette factors then multiply the re-encoded values. Render validates the buffers and builds
 * one RenderJob. It then calls RenderRow once per destination row, either sequentially or through
 * Parallel.For. Rows share only read-only state: the job's fields and the two static tables.
 */
using System;
using System.Threading.Tasks;

namespace PSet.Core.Imaging;

/// <summary>
/// ヘッドレスな CRT 風表現処理である。
/// 描画先を走査し、各点を表現入力の座標へ写して双一次補間で標本化する。
/// </summary>
public static class CrtFilter
{
    private const float Pi = MathF.PI;

    /// <summary>
    /// The same exponent drives both directions: EotfTable raises encoded values to 2.2, and
    /// OetfTable raises linear values to 1/2.2.
    /// </summary>
    private const float Gamma = 2.2f;

    /// <summary>
    /// Counted in destination pixels, so 256×256 (65536) is the smallest square output that takes
    /// the parallel path.
    /// </summary>
    private const int ParallelThreshold = 64 * 1024;

    /// <summary>
    /// OetfTable has OetfTableSize + 1 entries, so Oetf can read lower + 1 when lower is
    /// OetfTableSize - 1.
    /// </summary>
    private const int OetfTableSize = 4096;

    private static readonly float[] EotfTable = BuildEotfTable();

    private static readonly float[] OetfTable = BuildOetfTable();

    /// <summary>
    /// 表現入力（BGRA32 で、行間の余白なし）を描画先バッファへ描く。
    /// 出力は不透明で、入力の alpha は無視する。
    /// 大きな出力では行単位で並列に処理する。
    /// </summary>
    public static void Render(
        byte[] source, int sourceWidth, int sourceHeight,
        byte[] destination, int destinationWidth, int destinationHeight,
        in CrtFilterParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceHeight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(destinationWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(destinationHeight, 1);
        // Both length checks allow oversized buffers; bytes past width * height * 4 are neither
        // read nor written.
        if (source.Length < sourceWidth * sourceHeight * 4)
        {
            throw new ArgumentException("入力バッファの長さが不足している。", nameof(source));
        }
        if (destination.Length < destinationWidth * destinationHeight * 4)
        {
            throw new ArgumentException("出力バッファの長さが不足している。", nameof(destination));
        }

        var job = new RenderJob(
            source, sourceWidth, sourceHeight,
            destination, destinationWidth, destinationHeight, parameters);
        // Parallel rows are possible because each RenderRow call writes only its own destination
        // row and mutates no shared state.
        if (destinationWidth * destinationHeight >= ParallelThreshold)
        {
            Parallel.For(0, destinationHeight, job.RenderRow);
            return;
        }
        for (var y = 0; y < destinationHeight; y++)
        {
            job.RenderRow(y);
        }
    }

    /// <summary>
    /// Decoding table indexed directly by a source byte: entry n holds (n/255)^2.2, so 0 maps to 0
    /// and 255 maps to 1.
    /// </summary>
    private static float[] BuildEotfTable()
    {
        var table = new float[256];
        for (var value = 0; value < table.Length; value++)
        {
            table[value] = MathF.Pow(value / 255f, Gamma);
        }
        return table;
    }

    /// <summary>
    /// Entry i is built from (i/4096)², so the table is indexed by the square root of a linear
    /// value and samples near black more densely; Oetf takes the square root before indexing.
    /// </summary>
    private static float[] BuildOetfTable()
    {
        var table = new float[OetfTableSize + 1];
        for (var index = 0; index < table.Length; index++)
        {
            var linear = index / (float)OetfTableSize;
            table[index] = MathF.Pow(linear * linear, 1f / Gamma);
        }
        return table;
    }

    /// <summary>
    /// Per-call snapshot of the buffers, sizes and parameters, with the doubles narrowed to float
    /// once so that the per-pixel code does no conversions.
    /// </summary>
    private sealed class RenderJob
    {
        private readonly byte[] _source;

        private readonly int _sourceWidth;

        private readonly int _sourceHeight;

        private readonly byte[] _destination;

        private readonly int _destinationWidth;

        private readonly int _destinationHeight;

        /// <summary>
        /// One source texel expressed in normalized u units; the aberration offset is scaled by it,
        /// so AberrationPx is measured in source pixels.
        /// </summary>
        private readonly float _texelWidth;

        private readonly float _texelHeight;

        private readonly float _scanlineStrength;

        private readonly float _vignetteStrength;

        private readonly float _aberrationPx;

        private readonly float _curvatureAmount;

        private readonly bool _smoothstepEnabled;

        /// <summary>
        /// Sets the scanline frequency: the sine completes one bright/dark cycle for every
        /// 2/ScanlineNativeHeight of v.
        /// </summary>
        private readonly float _scanlineNativeHeight;

        public RenderJob(
            byte[] source, int sourceWidth, int sourceHeight,
            byte[] destination, int destinationWidth, int destinationHeight,
            in CrtFilterParameters parameters)
        {
            _source = source;
            _sourceWidth = sourceWidth;
            _sourceHeight = sourceHeight;
            _destination = destination;
            _destinationWidth = destinationWidth;
            _destinationHeight = destinationHeight;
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
            // Samples at pixel centres; with height 4, row 0 gives v = 0.125 and row 3 gives v =
            // 0.875.
            var outV = (y + 0.5f) / _destinationHeight;
            var rowOffset = y * _destinationWidth * 4;
            for (var x = 0; x < _destinationWidth; x++)
            {
                var outU = (x + 0.5f) / _destinationWidth;
                var offset = rowOffset + x * 4;
                var u = outU;
                var v = outV;

                if (_curvatureAmount > 0f)
                {
                    // バレル歪み変換：係数 (1 + amount * r²) で中心からの距離を伸ばし、画面端ほど強く湾曲させる。
                    float ku = u * 2f - 1f;
                    float kv = v * 2f - 1f;
                    float r2 = ku * ku + kv * kv;  // 中心からの距離の二乗（正規化済み）
                    // Example: amount 0.1 at the right edge midpoint (ku 1, kv 0) gives r2 1 and
                    // distort 1.1, so u becomes 1.05 and that pixel turns black. At the centre r2
                    // is 0 and the pixel is unchanged.
                    float distort = 1f + _curvatureAmount * r2;
                    float su = ku * distort;
                    float sv = kv * distort;
                    u = su * 0.5f + 0.5f;
                    v = sv * 0.5f + 0.5f;
                }

                // 入力の範囲外は黒で塗る。
                if (u < 0f || u > 1f || v < 0f || v > 1f)
                {
                    // Reached only when curvature is on, because undistorted centres always lie
                    // strictly inside (0, 1).
                    _destination[offset] = 0;     // B
                    _destination[offset + 1] = 0; // G
                    _destination[offset + 2] = 0; // R
                    _destination[offset + 3] = 255;
                }
                else
                {
                    float r, g, b;
                    if (_aberrationPx > 0f)
                    {
                        // 色収差：赤と青を互いに逆方向へずらして標本化する。
                        var du = _texelWidth * _aberrationPx;
                        var dv = _texelHeight * _aberrationPx;

                        // Red is read one offset up-left and blue one offset down-right, while
                        // green stays put. The shifted coordinates may leave [0, 1]; Sample then
                        // clamps to edge texels instead of returning black.
                        Sample(u - du, v - dv, out r, out _, out _);
                        Sample(u, v, out _, out g, out _);
                        Sample(u + du, v + dv, out _, out _, out b);
                    }
                    else
                    {
                        Sample(u, v, out r, out g, out b);
                    }

                    // 走査線：v 座標に沿った sin 波で明るさを 1 - 強度 から 1 の間で変える。
                    if (_scanlineStrength > 0f)
                    {
                        // Example: strength 0.36 gives a scale between 0.64 at the sine's trough
                        // and 1 at its crest. The factor is applied to re-encoded values, not to
                        // linear light.
                        var waveform = MathF.Sin(v * _scanlineNativeHeight * Pi) * 0.5f + 0.5f; // 0〜1
                        var scale = Lerp(1f - _scanlineStrength, 1f, waveform);
                        r *= scale;
                        g *= scale;
                        b *= scale;
                    }

                    // ビネットは最後に掛ける。
                    if (_vignetteStrength > 0f)
                    {
                        // Uses the distorted u, v. Example: strength 0.2 at a corner (dx² + dy² =
                        // 2) gives 0.6; strength 1 at a corner gives -1, which the clamp turns
                        // into 0.
                        var dx = u * 2f - 1f;
                        var dy = v * 2f - 1f;
                        var vignette = 1f - (dx * dx + dy * dy) * _vignetteStrength;
                        vignette = Math.Clamp(vignette, 0f, 1f);
                        r *= vignette;
                        g *= vignette;
                        b *= vignette;
                    }

                    // Bytes are written in BGRA order, and alpha is forced to 255 regardless of
                    // the source's alpha.
                    _destination[offset] = ToByte(b);
                    _destination[offset + 1] = ToByte(g);
                    _destination[offset + 2] = ToByte(r);
                    _destination[offset + 3] = 255;
                }
            }
        }

        /// <summary>
        /// Bilinear sampler that returns re-encoded values in [0, 1]; the source alpha byte (offset
        /// + 3) is never read.
        /// </summary>
        private void Sample(float u, float v, out float r, out float g, out float b)
        {
            // Subtracting 0.5 aligns texel centres with integer coordinates. Example: width 4, u
            // 0.5 gives fx 1.5, which blends texels 1 and 2 equally; u 0.125 gives fx 0, which is
            // exactly texel 0.
            var fx = u * _sourceWidth - 0.5f;
            var fy = v * _sourceHeight - 0.5f;
            // Floor rather than a plain cast, so a negative fx such as -0.3 gives x0 -1 and tx 0.7
            // instead of truncating toward zero.
            var x0 = MathF.Floor(fx);
            var y0 = MathF.Floor(fy);
            var tx = fx - x0;
            var ty = fy - y0;
            // Smoothstep flattens the weight near texel centres, making transitions between source
            // pixels steeper than linear.
            if (_smoothstepEnabled)
            {
                tx = Smoothstep01(tx);
                ty = Smoothstep01(ty);
            }

            // Clamping the neighbour indices repeats the border texels for coordinates at or
            // beyond the edges, so the index arithmetic stays within the source.
            var x0i = ClampX((int)x0);
            var x1i = ClampX((int)x0 + 1);
            var y0i = ClampY((int)y0);
            var y1i = ClampY((int)y0 + 1);

            var i00 = (y0i * _sourceWidth + x0i) * 4;
            var i10 = (y0i * _sourceWidth + x1i) * 4;
            var i01 = (y1i * _sourceWidth + x0i) * 4;
            var i11 = (y1i * _sourceWidth + x1i) * 4;

            // 線形光で補間してから、出力の転送関数へ戻す。
            var b0 = Lerp(EotfTable[_source[i00]], EotfTable[_source[i10]], tx);
            var b1 = Lerp(EotfTable[_source[i01]], EotfTable[_source[i11]], tx);
            var g0 = Lerp(EotfTable[_source[i00 + 1]], EotfTable[_source[i10 + 1]], tx);
            var g1 = Lerp(EotfTable[_source[i01 + 1]], EotfTable[_source[i11 + 1]], tx);
            var r0 = Lerp(EotfTable[_source[i00 + 2]], EotfTable[_source[i10 + 2]], tx);
            var r1 = Lerp(EotfTable[_source[i01 + 2]], EotfTable[_source[i11 + 2]], tx);
            // The vertical interpolation happens in linear light too; only the final per-channel
            // value is converted back to the encoded range.
            b = Oetf(Lerp(b0, b1, ty));
            g = Oetf(Lerp(g0, g1, ty));
            r = Oetf(Lerp(r0, r1, ty));
        }

        /// <summary>
        /// Edge clamp used by Sample to keep neighbour indices inside the source row.
        /// </summary>
        private int ClampX(int x) => x < 0 ? 0 : (x >= _sourceWidth ? _sourceWidth - 1 : x);

        private int ClampY(int y) => y < 0 ? 0 : (y >= _sourceHeight ? _sourceHeight - 1 : y);

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Classic 3x² − 2x³ easing; the clamp keeps the result in [0, 1] even for inputs outside
        /// that range.
        /// </summary>
        private static float Smoothstep01(float x)
        {
            var clamped = Math.Clamp(x, 0f, 1f);
            return clamped * clamped * (3f - 2f * clamped);
        }

        /// <summary>
        /// Example: linear 0.25 gives sqrt 0.5 and scaled 2048, so the result is table[2048], which
        /// is 0.25^(1/2.2). Values at or beyond 0 and 1 return early, before any table lookup.
        /// </summary>
        private static float Oetf(float linear)
        {
            if (linear <= 0f) return 0f;
            if (linear >= 1f) return 1f;
            var scaled = MathF.Sqrt(linear) * OetfTableSize;
            var lower = (int)scaled;
            var fraction = scaled - lower;
            return Lerp(OetfTable[lower], OetfTable[lower + 1], fraction);
        }

        /// <summary>
        /// Rounds half up and saturates, so 0.5 becomes 128, and negative or above-1 inputs become
        /// 0 and 255.
        /// </summary>
        private static byte ToByte(float value)
        {
            var rounded = (int)(value * 255f + 0.5f);
            return rounded < 0 ? (byte)0 : (rounded > 255 ? (byte)255 : (byte)rounded);
        }
    }
}
