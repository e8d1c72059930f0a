/*
 * Inserts a zero-padded frame index before a path's extension, or appends it when the file name
 * has none.
 */
namespace PSet.Core.Export;

/// <summary>連続する出力ファイル名。0始まりのコマ番号をゼロ埋め3桁で拡張子の直前に付け、拡張子なしは末尾に付ける。</summary>
public static class FrameSequenceNaming
{
    public const int DigitCount = 3;
    public const char Separator = '_';

    /// <summary>{名前}_{コマ番号}{拡張子}。</summary>
    public static string Apply(string path, int frameIndex)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (frameIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameIndex), frameIndex, "0以上であること。");
        }
        // D3 pads to at least three digits, so index 7
        // becomes "_007", and 1000 stays four digits.
        string digits = Separator + frameIndex.ToString($"D{DigitCount}");
        // Only the text after the last dot of the file name counts, so "a.tar.gz" with index 0
        // becomes "a.tar_000.gz", and a dot in a directory name alone adds nothing.
        string extension = Path.GetExtension(path);
        if (extension.Length > 0)
        {
            return path[..^extension.Length] + digits + extension;
        }
        return path + digits;
    }
}
