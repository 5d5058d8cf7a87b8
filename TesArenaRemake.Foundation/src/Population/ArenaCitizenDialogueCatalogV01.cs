/*
 * Turns a JSON document into a catalog of citizen dialogue text and checks that it is complete.
 * The catalog holds numbered template sections, name chunks, occupations with their descriptions,
 * jokes and per-province oaths. LoadCanonical deserializes the JSON and then runs Validate, which
 * throws on the first shape rule that fails. Callers then read entries through the Require
 * accessors, which throw rather than return missing data. The world-context record is separate: it
 * is the caller-built data that goes with the catalog text.
 */
using System.Text.Json;
namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Data-only transcription of the citizen dialogue templates,
/// fixed persona name chunks, occupation/description rows, joke rows, and the
/// eight-province oath table. Consumers must provide world context explicitly.
/// </summary>
public sealed class ArenaCitizenDialogueCatalogV01
{
    public const string Schema = "ARENA_CITIZEN_DIALOGUE_CATALOG_V01";
    public string SchemaId { get; set; } = Schema;
    /// <summary>
    /// Validate checks only that each hash is 64 characters long, so the empty default fails.
    /// </summary>
    public string TemplateSourceSha256 { get; set; } = "";
    public string NameChunkSourceSha256 { get; set; } = "";
    /// <summary>
    /// Keys are four-digit, zero-padded section numbers such as "0100", which RequireSection relies
    /// on.
    /// </summary>
    public Dictionary<string, List<string>> Sections { get; set; } = new(StringComparer.Ordinal);
    public List<string> Occupations { get; set; } = new();
    public List<List<string>> OccupationDescriptions { get; set; } = new();
    public List<string> Jokes { get; set; } = new();
    public List<List<string>> OathsByProvince { get; set; } = new();
    public List<List<string>> NameChunks { get; set; } = new();

    /// <summary>
    /// Snake-case naming maps the JSON key template_source_sha256 onto TemplateSourceSha256, and
    /// names also match without regard to case. A JSON literal null throws; fields missing from the
    /// JSON keep their empty defaults and fail validation.
    /// </summary>
    public static ArenaCitizenDialogueCatalogV01 LoadCanonical(string json)
    {
        var source = JsonSerializer.Deserialize<ArenaCitizenDialogueCatalogV01>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
        }) ?? throw new InvalidOperationException("CITIZEN_DIALOGUE_CATALOG_EMPTY");
        source.Validate();
        return source;
    }

    public void Validate()
    {
        if (!string.Equals(SchemaId, Schema, StringComparison.Ordinal))
            throw new InvalidOperationException("CITIZEN_DIALOGUE_CATALOG_SCHEMA_MISMATCH");
        if (TemplateSourceSha256.Length != 64 || NameChunkSourceSha256.Length != 64)
            throw new InvalidOperationException("CITIZEN_DIALOGUE_SOURCE_IDENTITY_REQUIRED");
        // Range(100, 30) yields "0100" through "0129", and adding "0159" and "0160" gives 32
        // required keys.
        string[] expected = Enumerable.Range(100, 30)
            .Select(value => value.ToString("D4"))
            .Concat(new[] { "0159", "0160" })
            .ToArray();
        // Each required section must exist, be non-empty and hold no blank strings. Extra keys
        // beyond the 32 are not checked.
        if (!expected.All(Sections.ContainsKey) ||
            Sections.Where(pair => expected.Contains(pair.Key, StringComparer.Ordinal))
                    .Any(pair => pair.Value.Count == 0 || pair.Value.Any(string.IsNullOrWhiteSpace)))
            throw new InvalidOperationException("CITIZEN_DIALOGUE_TEMPLATE_SECTIONS_INCOMPLETE");
        // At least 58 chunk lists are required, but only the first 58 must be non-empty. Their
        // entries may still be blank.
        if (NameChunks.Count < 58 || NameChunks.Take(58).Any(chunk => chunk.Count == 0))
            throw new InvalidOperationException("CITIZEN_NAME_CHUNKS_INCOMPLETE");
        // Exactly 100 occupations are required, with one row of exactly three non-blank
        // descriptions for each.
        if (Occupations.Count != 100 || Occupations.Any(string.IsNullOrWhiteSpace) ||
            OccupationDescriptions.Count != 100 ||
            OccupationDescriptions.Any(values => values.Count != 3 || values.Any(string.IsNullOrWhiteSpace)))
            throw new InvalidOperationException("CITIZEN_OCCUPATION_SOURCE_INCOMPLETE");
        // The catalog needs exactly 24 jokes and 8 province rows of 10 oaths each.
        if (Jokes.Count != 24 || Jokes.Any(string.IsNullOrWhiteSpace) ||
            OathsByProvince.Count != 8 ||
            OathsByProvince.Any(values => values.Count != 10 || values.Any(string.IsNullOrWhiteSpace)))
            throw new InvalidOperationException("CITIZEN_FLAVOR_SOURCE_INCOMPLETE");
    }

    public IReadOnlyList<string> RequireSection(int section)
    {
        // The number is padded the same way as the keys, so section 7 looks up "0007". A missing
        // or empty section throws with that padded number appended.
        if (!Sections.TryGetValue(section.ToString("D4"), out var values) || values.Count == 0)
            throw new InvalidOperationException("CITIZEN_DIALOGUE_SECTION_REQUIRED:" + section.ToString("D4"));
        return values;
    }
    public string RequireOccupation(int index)
    {
        // The unsigned cast turns a negative index into a huge value, so a single comparison
        // rejects both ends of the range.
        if ((uint)index >= (uint)Occupations.Count) throw new ArgumentOutOfRangeException(nameof(index));
        return Occupations[index];
    }
    public IReadOnlyList<string> RequireOccupationDescriptions(int index)
    {
        if ((uint)index >= (uint)OccupationDescriptions.Count) throw new ArgumentOutOfRangeException(nameof(index));
        return OccupationDescriptions[index];
    }
    public string RequireJoke(int index)
    {
        if ((uint)index >= (uint)Jokes.Count) throw new ArgumentOutOfRangeException(nameof(index));
        return Jokes[index];
    }
    public string RequireOath(int provinceIndex, int index)
    {
        // The province index is checked first, so the inner Count is read only for a province that
        // exists.
        if ((uint)provinceIndex >= (uint)OathsByProvince.Count ||
            (uint)index >= (uint)OathsByProvince[provinceIndex].Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        return OathsByProvince[provinceIndex][index];
    }
}

/// <summary>
/// Carries the world values that callers must supply explicitly, since the catalog itself holds
/// only text.
/// </summary>
public sealed record ArenaCitizenDialogueWorldContextV01(
    string PlayerFullName,
    ArenaCitizenDialogueGenderV01 PlayerGender,
    string PlayerRaceName,
    string CitizenName,
    ArenaCitizenDialogueGenderV01 CitizenGender,
    string CityName,
    string CityType,
    string ProvinceName,
    string HomeCityName,
    string EquipmentShopName,
    string RulerTitle,
    string RulerName,
    string TempleName,
    string Occupation,
    string OccupationDescription,
    string Joke,
    string Oath,
    string SnakeName,
    string SemanticRole,
    int? OriginalEntityIndex,
    uint CitySeed,
    byte CityQuarter,
    IReadOnlyList<byte> WeatherByQuarter,
    int ProvinceIndex,
    int? TransientCitizenPoolOrdinal,
    ushort SourcePitTickCounter);
