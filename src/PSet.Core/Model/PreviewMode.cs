/*
 * Two preview modes: SameAsEditor, or ExportEquivalent.
 */
namespace PSet.Core.Model;

public enum PreviewMode
{
    SameAsEditor,
    ExportEquivalent,
}
