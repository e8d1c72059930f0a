namespace PSet.Core.Model;

/// <summary>パレットの1エントリ（色・透明度・表示制御）（DOC-02 4.3）。</summary>
public sealed class PaletteEntry
{
    /// <summary>パレット表示上の不透明度（0:完全に透明 / 255:完全に不透明）。</summary>
    public byte Alpha { get; set; } = 255;

    /// <summary>パレット表示上ウインドウに表示するか。</summary>
    public bool ShowInPalette { get; set; } = true;

    /// <summary>そのインデックスを透明色として扱うかどうかのフラグ。</summary>
    public bool IsTransparent { get; set; }

    /// <summary>RGB各8bitの色。</summary>
    public Rgb24 Color { get; set; }

    /// <summary>パレットエディタのメモ欄。</summary>
    public string Note { get; set; } = string.Empty;
}
