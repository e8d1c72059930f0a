namespace PSet.Formats.Conversion;

/// <summary>
/// <c>.pset</c>の読み込みが失敗したときの理由種別。
/// <see cref="ProjectLoadResult"/>（DOC-03 3.10）の失敗枝の判別に使う。
/// </summary>
public enum ProjectLoadFailureReason
{
    /// <summary>コンテナ形式が不正、または必須部品が無い</summary>
    InvalidContainer,
    /// <summary>対応していない形式バージョン</summary>
    UnsupportedFormatVersion,
    /// <summary>パレットの色数が定められた色数と合わない</summary>
    PaletteEntryCountMismatch,
    /// <summary>キャンバス既定色のインデックスが範囲外</summary>
    CanvasDefaultIndexOutOfRange,
    /// <summary>プロジェクトデータが破損している</summary>
    ProjectDataCorrupted,
    /// <summary>フレーム数が許される範囲外</summary>
    InvalidFrameCount
}
