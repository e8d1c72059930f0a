/*
 * The 32-colour work palette: the constructor requires exactly 32 entries. The default palette
 * steps round the hue circle in 11.25° increments (360/32) at full saturation and brightness.
 */
namespace PSet.Core.Model;

/// <summary>作業パレット1エントリ（ツール色割り当て。DOC-02 4.5.1）。</summary>
public sealed class WorkPaletteEntry
{
    /// <summary>ツールが描画色として使う際の色。</summary>
    public Rgb24 Color { get; set; }
}

/// <summary>作業パレット（32エントリ。DOC-02 4.5.1）。</summary>
public sealed class WorkPalette
{
    /// <summary>エントリ数の定数（32固定）。</summary>
    public const int EntryCount = 32;

    /// <summary>作業パレットのエントリ。</summary>
    public WorkPaletteEntry[] Entries { get; }

    /// <summary>32エントリを指定して作業パレットを初期化する。</summary>
    /// <param name="entries">エントリ配列（長さ32必須）。</param>
    public WorkPalette(WorkPaletteEntry[] entries)
    {
        if (entries.Length != EntryCount)
        {
            throw new ArgumentException($"entries.Length ({entries.Length}) must equal {EntryCount} (DOC-02 4.5.1).", nameof(entries));
        }

        Entries = entries;
    }

    /// <summary>色相を等間隔に割り当てた既定の作業パレットを生成する。</summary>
    public static WorkPalette CreateDefault()
    {
        var entries = new WorkPaletteEntry[EntryCount];
        for (var i = 0; i < EntryCount; i++)
        {
            // i * 11.25 runs from 0 to 348.75, so hue 360 is never produced and the first and last
            // colours differ.
            entries[i] = new WorkPaletteEntry { Color = FromHue(i * 11.25) };
        }

        return new WorkPalette(entries);
    }

    /// <summary>彩度・明度最大の色を色相（度）から求める。</summary>
    private static Rgb24 FromHue(double hue)
    {
        // The hue is split into six 60° sectors, and fraction is the position within one sector.
        // Hue 90 gives scaled 1.5, sector 1 and fraction 0.5. Math.Round turns 127.5 into 128
        // (round half to even), so rising is 128, falling is 127 and the colour is (127,255,0).
        var scaled = hue / 60.0;
        var sector = (int)scaled % 6;
        var fraction = scaled - Math.Floor(scaled);
        const byte max = 255;
        var rising = (byte)Math.Round(fraction * 255.0);
        var falling = (byte)(255 - rising);

        // In each sector one channel is at 255, one is 0 and the third rises or falls, tracing red
        // → yellow → green → cyan → blue → magenta.
        return sector switch
        {
            0 => new Rgb24(max, rising, 0),
            1 => new Rgb24(falling, max, 0),
            2 => new Rgb24(0, max, rising),
            3 => new Rgb24(0, falling, max),
            4 => new Rgb24(rising, 0, max),
            _ => new Rgb24(max, 0, falling),
        };
    }
}
