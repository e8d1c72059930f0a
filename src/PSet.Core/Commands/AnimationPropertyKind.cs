/*
 * Names which animation property an edit targets: Fps or Loop.
 */
namespace PSet.Core.Commands;

public enum AnimationPropertyKind
{
    Fps,
    Loop,
}
