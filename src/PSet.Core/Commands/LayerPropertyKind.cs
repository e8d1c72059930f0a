/*
 * Names the one layer property an edit changes, from Name to Opacity.
 */
namespace PSet.Core.Commands;

public enum LayerPropertyKind
{
    Name,
    IsVisible,
    IsLocked,
    IsClipped,
    IsClipTransparent,
    Opacity,
}
