/*
 * Two index semantics types for profiles: None or Explicit.
 */
namespace PSet.Core.Profiles;

public enum IndexSemanticsType
{
    None,
    Explicit,
}
