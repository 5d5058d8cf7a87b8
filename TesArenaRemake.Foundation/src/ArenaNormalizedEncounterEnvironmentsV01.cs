/*
 * Builds immutable encounter-environment profiles, each holding an environment mode, a table
 * index, an interior subtype, five flags, a disposition string and a shared authority string. The
 * static class has one factory per supported mode (0, 1, 3 and 4) and one for an unresolved
 * context. ForMapFamily picks a factory by exact map-family text. Validate on the record checks
 * value ranges and requires a disposition containing FAIL_CLOSED whenever a required value is
 * unresolved. The factories do not call Validate, so callers must call it themselves.
 */
using System.Linq;

namespace TesArenaRemake.Foundation;

public sealed record ArenaNormalizedEncounterEnvironmentProfileV01(
    string ProfileId,
    int EnvironmentMode05E6,
    int EnvironmentTable0A50,
    int InteriorSubtype0D48,
    bool SourceFlag1013,
    bool Mode4Availability191D,
    bool SourceBitC3980004,
    bool SourceBitC39A0200,
    bool SourceBit05C80020,
    string ProductDisposition,
    string Authority)
{
    /// <summary>
    /// Checks run in order and the first failure throws InvalidDataException; -1 is the unresolved
    /// marker in all three integer fields.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ProfileId) ||
            string.IsNullOrWhiteSpace(ProductDisposition) ||
            string.IsNullOrWhiteSpace(Authority))
        {
            throw new System.IO.InvalidDataException("Encounter environment profile identity is incomplete.");
        }

        // Allowed ranges are mode -1 to 4 and table -1 to 7; subtype has no upper bound, only -1
        // or above.
        if (EnvironmentMode05E6 is < -1 or > 4 ||
            EnvironmentTable0A50 is < -1 or > 7 ||
            InteriorSubtype0D48 < -1)
        {
            throw new System.IO.InvalidDataException(
                "Encounter environment profile contains a value outside its source domain.");
        }

        // The match is ordinal and case-sensitive, so a disposition spelled "fail_closed" does not
        // count as fail-closed.
        var failClosed = ProductDisposition.Contains("FAIL_CLOSED", System.StringComparison.Ordinal);
        if (EnvironmentMode05E6 < 0 && !failClosed)
        {
            throw new System.IO.InvalidDataException("An unresolved encounter environment mode must fail closed.");
        }

        // Table 7 passes the range check but is rejected for mode 1 unless fail-closed.
        // WildernessMode1(null) gives table -1 and passes only because its disposition contains
        // FAIL_CLOSED.
        if (EnvironmentMode05E6 == 1 && (EnvironmentTable0A50 is < 0 or > 6) && !failClosed)
        {
            throw new System.IO.InvalidDataException(
                "Source wilderness mode requires a proven table index or fail-closed disposition.");
        }

        if (EnvironmentMode05E6 == 4 && InteriorSubtype0D48 < 0 && !failClosed)
        {
            throw new System.IO.InvalidDataException(
                "Source interior mode requires a proven subtype or fail-closed disposition.");
        }
    }
}

public static class ArenaNormalizedEncounterEnvironmentProfilesV01
{
    public const string SourceAuthority =
        "ACD.UNPACKED.EXE:1000:1622_1644_1687;2000:A1BA_A21A_A2A0;MODE_LOADERS_2194_317B_3294";

    public static ArenaNormalizedEncounterEnvironmentProfileV01 SettlementMode0() => new(
        "ARENA-ENCOUNTER-ENVIRONMENT-SETTLEMENT-MODE0-V01",
        0,
        6,
        -1,
        false,
        false,
        false,
        false,
        false,
        "SOURCE_EXACT_CONNECTED_ZERO_CHANCE",
        SourceAuthority);

    /// <summary>
    /// The climate class both names the profile (3 gives "C03") and becomes the table index. Null
    /// gives -1 and a fail-closed disposition. No range check happens here, so a class of 7 is only
    /// rejected later by Validate.
    /// </summary>
    public static ArenaNormalizedEncounterEnvironmentProfileV01 WildernessMode1(int? climateClass) => new(
        climateClass is { } value
            ? $"ARENA-ENCOUNTER-ENVIRONMENT-WILDERNESS-MODE1-C{value:D2}-V01"
            : "ARENA-ENCOUNTER-ENVIRONMENT-WILDERNESS-MODE1-UNBOUND-V01",
        1,
        climateClass ?? -1,
        -1,
        false,
        false,
        true,
        true,
        false,
        climateClass is null
            ? "SOURCE_MODE1_CLIMATE_TABLE_UNRESOLVED_FAIL_CLOSED"
            : "SOURCE_EXACT_CONNECTED_HOUR_CALLBACK",
        SourceAuthority);

    public static ArenaNormalizedEncounterEnvironmentProfileV01 DungeonMode3() => new(
        "ARENA-ENCOUNTER-ENVIRONMENT-DUNGEON-MODE3-V01",
        3,
        7,
        -1,
        false,
        false,
        false,
        false,
        false,
        "SOURCE_EXACT_CONNECTED_MINUTE_CALLBACK",
        SourceAuthority);

    /// <summary>
    /// The table index is fixed at 7. A null subtype becomes -1 with a fail-closed disposition, and
    /// a known subtype is formatted with two digits, so 5 gives "S05".
    /// </summary>
    public static ArenaNormalizedEncounterEnvironmentProfileV01 InteriorMode4(
        int? interiorSubtype,
        bool mode4Availability191D = false,
        bool sourceFlag1013 = false) => new(
            interiorSubtype is { } value
                ? $"ARENA-ENCOUNTER-ENVIRONMENT-INTERIOR-MODE4-S{value:D2}-V01"
                : "ARENA-ENCOUNTER-ENVIRONMENT-INTERIOR-MODE4-UNBOUND-V01",
            4,
            7,
            interiorSubtype ?? -1,
            sourceFlag1013,
            mode4Availability191D,
            false,
            false,
            false,
            interiorSubtype is null
                ? "SOURCE_MODE4_INTERIOR_SUBTYPE_UNRESOLVED_FAIL_CLOSED"
                : "SOURCE_EXACT_CONNECTED_MINUTE_CALLBACK",
            SourceAuthority);

    /// <summary>
    /// Mode, table and subtype are all -1, so Validate accepts this profile only because of its
    /// FAIL_CLOSED disposition.
    /// </summary>
    public static ArenaNormalizedEncounterEnvironmentProfileV01 FailClosed(string mapFamily) => new(
        "ARENA-ENCOUNTER-ENVIRONMENT-UNRESOLVED-" + Stable(mapFamily) + "-V01",
        -1,
        -1,
        -1,
        false,
        false,
        false,
        false,
        false,
        "SOURCE_RUNTIME_CONTEXT_UNRESOLVED_FAIL_CLOSED",
        SourceAuthority);

    /// <summary>
    /// Matching is exact and case-sensitive. The wilderness and interior families pass null, so
    /// they always yield fail-closed profiles. Unknown families join sourceKind and mapFamily with
    /// a hyphen before the result is made stable.
    /// </summary>
    public static ArenaNormalizedEncounterEnvironmentProfileV01 ForMapFamily(
        string mapFamily,
        string sourceKind) => mapFamily switch
        {
            "FIXED_STARTING_DUNGEON" or "FIXED_STORY_DUNGEON" or "RANDOM_DUNGEON_INSTANCE" => DungeonMode3(),
            "SETTLEMENT_CITY" or "SETTLEMENT_TOWN" or "SETTLEMENT_VILLAGE" => SettlementMode0(),
            "WILDERNESS_COMPOSITION_BASE" => WildernessMode1(null),
            "LOCATION_OWNED_SERVICE_INTERIOR" or "LOCATION_OWNED_PALACE_INTERIOR" => InteriorMode4(null),
            _ => FailClosed(sourceKind + "-" + mapFamily)
        };

    /// <summary>
    /// Null becomes UNSPECIFIED. The text is uppercased, each non-letter-or-digit becomes a hyphen,
    /// and only outer hyphens are trimmed. For example, "cave kind" gives "CAVE-KIND", while "a  b"
    /// keeps both inner hyphens as "A--B".
    /// </summary>
    private static string Stable(string value) => new string((value ?? "UNSPECIFIED")
        .ToUpperInvariant()
        .Select(character => char.IsLetterOrDigit(character) ? character : '-')
        .ToArray()).Trim('-');
}
