/*
 * Selects between the Empty and DuplicateFrom ways of inserting a frame.
 */
namespace PSet.Core.Commands;

public enum FrameInsertMode
{
    Empty,
    DuplicateFrom,
}
