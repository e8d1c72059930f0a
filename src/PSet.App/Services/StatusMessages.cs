/*
 * Maps each status message id to its string-resource property.
 */
using PSet.Core.Services;

namespace PSet.App.Services;

// 診断メッセージIDを、現在のカルチャのローカライズ済みUI文言へ解決する静的ルックアップ。
internal static class StatusMessages
{
    /// <summary>
    /// Each id needs its own arm. An id with no arm, including a newly added enum member, falls to
    /// the last case and throws ArgumentOutOfRangeException at runtime instead of showing a blank
    /// message.
    /// </summary>
    public static string Resolve(StatusMessageId id) => id switch
    {
        StatusMessageId.SelectDotLayer         => Resources.Strings.Status_SelectDotLayer,
        StatusMessageId.SelectDotOrReferenceLayer =>
            Resources.Strings.Status_SelectDotOrReferenceLayer,
        StatusMessageId.LayerHiddenCannotDraw  => Resources.Strings.Status_LayerHiddenCannotDraw,
        StatusMessageId.LayerHiddenCannotMove  => Resources.Strings.Status_LayerHiddenCannotMove,
        StatusMessageId.LayerHiddenCannotTransform =>
            Resources.Strings.Status_LayerHiddenCannotTransform,
        StatusMessageId.LayerLockedCannotDraw  => Resources.Strings.Status_LayerLockedCannotDraw,
        StatusMessageId.LayerLockedCannotMove  => Resources.Strings.Status_LayerLockedCannotMove,
        StatusMessageId.LayerLockedCannotTransform =>
            Resources.Strings.Status_LayerLockedCannotTransform,
        StatusMessageId.NothingToTransform     => Resources.Strings.Status_NothingToTransform,
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "未対応のステータスメッセージIDです。"),
    };
}
