/*
 * Declares Fit with value 0 and FormUnit with value 1 explicitly.
 */
namespace PSet.Core.Services;

/// <summary>プレビューの表示倍率。Fit 以外は値がそのまま倍率になる。</summary>
public enum PreviewZoomChoice
{
    Fit = 0,
    FormUnit = 1,
}
