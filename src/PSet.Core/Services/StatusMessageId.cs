/*
 * Ten status message ids: a required layer type, hidden or locked layers blocking draw, move or
 * transform, nothing to transform, and a locked paste target.
 */
namespace PSet.Core.Services;

/// <summary>ステータスバーへ出すメッセージの識別子。文言の解決は App 層が行う。</summary>
public enum StatusMessageId
{
    SelectDotLayer,
    SelectDotOrReferenceLayer,
    LayerHiddenCannotDraw,
    LayerHiddenCannotMove,
    LayerHiddenCannotTransform,
    LayerLockedCannotDraw,
    LayerLockedCannotMove,
    LayerLockedCannotTransform,
    NothingToTransform,
    PasteCelTargetLocked,
}
