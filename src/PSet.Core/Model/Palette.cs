/*
 * A fixed 256-entry palette: the constructor rejects any other length and keeps the given array
 * itself, so the caller's array and Entries are the same object. The palette also holds the index
 * used to fill new canvas cels and builds a per-index transparency lookup.
 */
namespace PSet.Core.Model;

/// <summary>256エントリのパレット（DOC-02 4.3）。</summary>
public sealed class Palette
{
    /// <summary>エントリ数の定数（256固定）。</summary>
    public const int EntryCount = 256;

    /// <summary>指定した256エントリで新しいパレットを初期化する。</summary>
    /// <param name="entries">パレットエントリの配列（長さは256であること）。</param>
    public Palette(PaletteEntry[] entries)
    {
        // Checked before anything is assigned, so a wrong length leaves no partly built palette.
        if (entries.Length != EntryCount)
        {
            throw new ArgumentException($"entries.Length ({entries.Length}) must equal {EntryCount} (DOC-02 4.3).", nameof(entries));
        }

        Entries = entries;
    }

    /// <summary>一意な識別子。</summary>
    public Guid Id { get; internal set; } = Guid.NewGuid();

    /// <summary>表示名。</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>表示名（英語・任意。DOC-02 4.3）。</summary>
    public string? NameEn { get; set; }

    /// <summary>256個のパレットエントリ。</summary>
    public PaletteEntry[] Entries { get; }

    /// <summary>新規キャンバスのセルを埋めるインデックスの既定値。</summary>
    public byte CanvasDefaultIndex { get; set; } = PixelBuffer.TransparentIndex;

    /// <summary>各エントリが透明色として扱われるかのテーブルを構築する。</summary>
    /// <returns>インデックスごとに透明色として扱うエントリなら true の長さ256の配列。</returns>
    public bool[] BuildTransparentIndexTable()
    {
        // The table is a snapshot: flags changed afterwards are not reflected in a table built
        // earlier. Entry i maps to table[i], so a pixel's index value can be looked up directly.
        var table = new bool[EntryCount];
        for (var i = 0; i < table.Length; i++)
        {
            table[i] = Entries[i].IsTransparent;
        }
        return table;
    }
}
