using PSet.Core.Model;
using PSet.Formats.Dto;
namespace PSet.Formats.Conversion;
/// <summary>
/// パターン DTO とドメイン `Pattern` の相互変換、および DTO 列からの
/// `PatternLibrary` への追加と交換ファイルからの取り込み。
/// </summary>
public static class PatternConverter
{
    /// <summary>パターンライブラリ（保存順）を DTO 列に変換する。</summary>
    public static List<PatternDto> ToDto(PatternLibrary library)
    {
        // Patterns are saved in library order, with pixels encoded as Base64Url text.
        var list = new List<PatternDto>(library.Patterns.Count);
        foreach (var pattern in library.Patterns)
        {
            list.Add(new PatternDto
            {
                Id = pattern.Id.ToString(),
                Name = pattern.Name,
                Width = pattern.Width,
                Height = pattern.Height,
                Pixels = Base64Url.Encode(pattern.Pixels),
            });
        }
        return list;
    }

    /// <summary>
    /// DTO 列をパターンに変換し、保存されていた ID のまま `PatternLibrary` に追加する。
    /// </summary>
    public static void PopulateInto(PatternLibrary library, IReadOnlyList<PatternDto> dtos)
    {
        // Unlike Import, stored ids are kept as is. A malformed id throws, and duplicates are not
        // checked.
        foreach (var dto in dtos)
        {
            var pixels = Base64Url.Decode(dto.Pixels);
            var pattern = new Pattern(dto.Width, dto.Height, pixels)
            {
                Name = dto.Name,
                Id = Guid.Parse(dto.Id),
            };
            library.Patterns.Add(pattern);
        }
    }

    /// <summary>
    /// パターン交換ファイルの DTO 群をパターン列に変換する。
    /// <para>
    /// DTO の ID が GUID として解釈できればそれを使い、解釈できない場合、または
    /// <paramref name="existingIds"/> や先に取り込んだパターンの ID と重複する場合は
    /// 新しい ID を割り当てる。
    /// </para>
    /// </summary>
    public static List<Pattern> Import(
        IReadOnlyList<PatternDto> dtos, IReadOnlySet<Guid> existingIds)
    {
        var result = new List<Pattern>(dtos.Count);
        // The set is seeded with a copy of existingIds. Imported patterns then collide neither
        // with the library nor with each other, and the caller's set is left unchanged.
        var assigned = new HashSet<Guid>(existingIds);
        foreach (var dto in dtos)
        {
            // Pixels are decoded before an id is reserved, so a decode failure throws without
            // consuming an id.
            var pixels = Base64Url.Decode(dto.Pixels);
            // 重複しない ID が得られるまで新しい ID を振り直す。
            Guid id = Guid.TryParse(dto.Id, out var parsed) ? parsed : Guid.NewGuid();
            // Add returns false for an id already taken, so a fresh GUID is drawn until one is
            // new.
            while (!assigned.Add(id))
            {
                id = Guid.NewGuid();
            }

            result.Add(new Pattern(dto.Width, dto.Height, pixels)
            {
                Name = dto.Name,
                Id = id,
            });
        }
        return result;
    }
}
