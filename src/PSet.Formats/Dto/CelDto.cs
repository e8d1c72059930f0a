/*
 * Ties one frame number to a cel's mask data and its optional work-plane entry path.
 */
namespace PSet.Formats.Dto;

public sealed class CelDto
{
    public int Frame { get; set; }

    /// <summary>セルの2値マスクのRLEのBase64文字列（DOC-03 3.8）。生成側は常時書く。読み込み側（既存ファイル）は
    /// 無い場合にcels/{cel_id}.pngをデコードして2値化する（BitmapReferenceImageDto.Imageと同根）。</summary>
    public string? Data { get; set; }

    /// <summary>ワーク色面のエントリのパス（全面0のときnull）。</summary>
    public string? Work { get; set; }
}
