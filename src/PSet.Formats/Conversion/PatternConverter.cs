/*
 * Converts patterns to DTOs, with pixels as Base64Url text, and back. PopulateInto keeps each
 * saved id, while Import gives a new id wherever a saved id is unreadable or already taken.
 */
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// 図案の変換ペアー（DOC-03 3.3）。画素データは Base64Url 文字列として保存する。
/// </summary>
public static class PatternConverter
{
    /// <summary>ライブラリの図案を DTO の配列へ変換する。</summary>
    public static List<PatternDto> ToDto(PatternLibrary library)
    {
        var patterns = new List<PatternDto>(library.Patterns.Count);
        foreach (Pattern p in library.Patterns)
        {
            patterns.Add(new PatternDto
            {
                Id = p.Id.ToString(),
                Name = p.Name,
                Width = p.Width,
                Height = p.Height,
                Pixels = Base64Url.Encode(p.Pixels)
            });
        }
        return patterns;
    }

    /// <summary>
    /// 図案の DTO 列から <paramref name="library"/> へ図案を読み込む。保存時の ID（GUID）をそのまま使う。
    /// </summary>
    public static void PopulateInto(PatternLibrary library, IReadOnlyList<PatternDto> dtos)
    {
        foreach (PatternDto dto in dtos)
        {
            // A bad id makes Guid.Parse throw, leaving the patterns read before it already in the
            // library.
            byte[] pixels = Base64Url.Decode(dto.Pixels);
            var pattern = new Pattern(dto.Width, dto.Height, pixels)
            {
                Name = dto.Name,
                Id = Guid.Parse(dto.Id)
            };
            library.Patterns.Add(pattern);
        }
    }

    /// <summary>
    /// The caller's set is copied, so it is not changed. For example, if the first DTO's id is
    /// already in existingIds it gets a fresh GUID, and so does a later DTO repeating an id from
    /// earlier in the batch.
    /// </summary>
    public static List<Pattern> Import(IReadOnlyList<PatternDto> dtos, IReadOnlySet<Guid> existingIds)
    {
        var imported = new List<Pattern>(dtos.Count);
        var assigned = new HashSet<Guid>(existingIds);
        foreach (PatternDto dto in dtos)
        {
            byte[] pixels = Base64Url.Decode(dto.Pixels);
            Guid id = Guid.TryParse(dto.Id, out Guid parsed) ? parsed : Guid.NewGuid();
            // Loops until the id is new to both the existing patterns and those already imported.
            while (!assigned.Add(id))
            {
                id = Guid.NewGuid();
            }
            imported.Add(new Pattern(dto.Width, dto.Height, pixels)
            {
                Name = dto.Name,
                Id = id
            });
        }
        return imported;
    }
}
