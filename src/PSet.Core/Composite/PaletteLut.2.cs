/*
 * Holds a 256-entry color table, four bytes per palette index in B, G, R, A order, filled from a
 * Palette by one of two builders. The indexer and AsSpan read the same array, so readers see
 * whatever the builder that ran last wrote. Until a builder runs, every entry is zero.
 */
using System;
using PSet.Core.Model;

namespace PSet.Core.Composite;

/// <summary>
/// インデックスから色への LUT: 256 エントリ固定、形式は BGRA32（premultiplied ではない）。
/// </summary>
public sealed class PaletteLut
{
    /// <summary>テーブルのエントリ数（固定 256）。</summary>
    public const int EntryCount = 256;

    private readonly byte[] _table = new byte[EntryCount * 4];

    /// <summary>内部テーブルをビューポート向け色の BGRA32 で埋める。</summary>
    /// <remarks>
    /// 透過インデックスのエントリは <b>alpha=0・RGB=(0,0,0)</b> に固定し、それ以外は不透明にする。
    /// </remarks>
    public void Rebuild(Palette palette, byte passThroughIndex = 255)
    {
        PaletteEntry[] entries = palette.Entries;
        for (int i = 0; i < EntryCount; i++)
        {
            int offset = i * 4;
            // Only the pass-through index is zeroed here; an entry marked IsTransparent at any
            // other index still comes out opaque.
            if (i == passThroughIndex)
            {
                _table[offset] = 0;
                _table[offset + 1] = 0;
                _table[offset + 2] = 0;
                _table[offset + 3] = 0;
                continue;
            }

            // For color R=10, G=20, B=30 at index 2, bytes 8 to 11 become 30, 20, 10, 255.
            Rgb24 color = entries[i].Color;
            _table[offset] = color.B;
            _table[offset + 1] = color.G;
            _table[offset + 2] = color.R;
            _table[offset + 3] = 255;
        }
    }

    /// <summary>内部テーブルを書き出し (PNG) 用の BGRA32 で埋める。</summary>
    /// <remarks>
    /// `Rebuild` と異なり透過インデックスを黒に潰さず、各エントリの色をそのまま使い、
    /// alpha はエントリの IsTransparent に従って 0 か 255 にする。
    /// </remarks>
    public void RebuildForExport(Palette palette)
    {
        // Every index from 0 to 255 is read, so Entries needs at least 256 items.
        PaletteEntry[] entries = palette.Entries;
        for (int i = 0; i < EntryCount; i++)
        {
            int offset = i * 4;
            PaletteEntry entry = entries[i];
            _table[offset] = entry.Color.B;
            _table[offset + 1] = entry.Color.G;
            _table[offset + 2] = entry.Color.R;
            _table[offset + 3] = entry.IsTransparent ? (byte)0 : (byte)255;
        }
    }

    /// <summary>テーブル内容（BGRA32 × 256）を返す。</summary>
    public ReadOnlySpan<byte> AsSpan() => _table;

    /// <summary>指定インデックスの BGRA 色をタプルで返す。</summary>
    public (byte B, byte G, byte R, byte A) this[byte index]
    {
        get
        {
            // A byte index keeps the offset between 0 and 1020, so the four reads stay inside the
            // 1024-byte table.
            int offset = index * 4;
            return (_table[offset], _table[offset + 1], _table[offset + 2], _table[offset + 3]);
        }
    }
}
