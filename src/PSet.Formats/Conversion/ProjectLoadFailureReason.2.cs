namespace PSet.Formats.Conversion;

/// <summary>
/// プロジェクトファイルの読み込み失敗の原因分類（FUNC-10-3 3.3・3.4）。
/// </summary>
public enum ProjectLoadFailureReason
{
    /// <summary>コンテナ自体が破損しているなど、コンテナを解釈できない場合。</summary>
    InvalidContainer,

    /// <summary>formatVersion がサポート対象外の場合。</summary>
    UnsupportedFormatVersion,

    /// <summary>パレットの要素数が paletteEntryCount と一致しない場合。</summary>
    PaletteEntryCountMismatch,

    /// <summary>canvasDefaultIndex が範囲外にある場合。</summary>
    CanvasDefaultIndexOutOfRange,

    /// <summary>プロジェクトデータの整合性が崩れている場合。</summary>
    ProjectDataCorrupted,

    /// <summary>フレーム数が許容範囲外の場合。</summary>
    InvalidFrameCount,
}
