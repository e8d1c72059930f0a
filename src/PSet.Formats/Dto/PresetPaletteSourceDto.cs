using System.Text.Json.Serialization;

namespace PSet.Formats.Dto;

/// <summary>
/// プリセットのパレット参照（DOC-03 §4.12.3）。The "kind" key selects the subtype; "profile" is
/// the legacy kind that is read and migrated, but never written.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FilePaletteSourceDto), "file")]
[JsonDerivedType(typeof(InlinePaletteSourceDto), "inline")]
[JsonDerivedType(typeof(ProfilePaletteSourceDto), "profile")]
public abstract class PresetPaletteSourceDto
{
}
