/*
 * Groups the CRT preview filter's on/off flags, its current strength values and three named
 * presets. By default the filter is disabled and smoothstep is on.
 */
namespace PSet.Formats.Dto;

/// <summary>
/// CRTフィルタ設定（プレビュー表示専用。編集内容・書き出しには適用しない。本体仕様書 4.14.15 / 5.1.15、DOC-02 7.5）の永続化形式 DTO
/// </summary>
public sealed class CrtFilterDto
{
    public bool Enabled { get; set; } = false;

    public bool SmoothstepEnabled { get; set; } = true;

    public CrtFilterValuesDto Values { get; set; } = new();

    public CrtPresetsDto Presets { get; set; } = new();

    /// <summary>走査線簡易演算の整数比の疑似原寸（スクリーンピクセル）の上書き値（SPEC 3.12.9.a）。</summary>
    public int ScanlineNativeHeightOverride { get; set; }
}
