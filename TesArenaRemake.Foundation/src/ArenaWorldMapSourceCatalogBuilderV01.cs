/*
 * Builds a catalog of every MIF map found in GLOBAL.BSA or as a loose file at the top of the Arena
 * directory, classifies each map by its file name, and turns catalog entries into import requests.
 * Build merges both name sources, reads and parses each map and its INF tables, derives the level
 * structure, assigns family, identifiers and policy strings, then sorts the records by map id and
 * validates the catalog. ToImportRequest, Write and Load all validate the catalog first. Write and
 * Load use the same snake_case JSON naming, so a written catalog loads back with the same property
 * names.
 */
namespace TesArenaRemake.Foundation;

using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Rebuilds the source-derived catalog of every MIF map found in exact Arena 1.07
/// GLOBAL.BSA and as loose files in the Arena directory. Each map keeps every Arena level.
/// </summary>
public static class ArenaWorldMapSourceCatalogBuilderV01
{
    /// <summary>
    /// Written as the catalog's schema identifier; BuilderId below is stored beside it.
    /// </summary>
    public const string SchemaId = "ARENA_WORLD_MAP_SOURCE_CATALOG_V01";
    public const string BuilderId = "ARENA_WORLD_MAP_SOURCE_CATALOG_BUILDER_V01";
    /// <summary>
    /// Every record built here gets this profile.
    /// </summary>
    public const string ClassicProfile = "CLASSIC_ORIGINAL";
    public const string WildernessMifAssetId = "WILD.MIF";
    public const string WildernessArchiveAssetId = "GLOBAL.BSA";

    /// <summary>
    /// Requires GLOBAL.BSA; loose MIF files alone are not enough. Any map that fails to parse
    /// aborts the whole build, so no partial catalog is returned.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 Build(string arenaDirectory)
    {
        // The same absolute root feeds both the file provider and the loose-file scan below.
        string exactArenaRoot = Path.GetFullPath(arenaDirectory);
        ArenaFileProvider provider = ArenaFileProvider.Open(exactArenaRoot);
        BsaArchive archive = provider.GlobalBsa ?? throw new InvalidDataException("GLOBAL.BSA is required for the world source catalog.");
        // Lower-cased so the stored archive hash matches the lower-case hex used for the MIF and
        // INF hashes.
        string archiveSha = archive.ToMetadata().Sha256.ToLowerInvariant();

        // Keys are upper-cased file names. If two loose names differ only by case, ToDictionary
        // throws because the comparer treats them as equal keys.
        Dictionary<string, string> loose = Directory.EnumerateFiles(exactArenaRoot, "*.MIF", SearchOption.TopDirectoryOnly)
            .ToDictionary(path => Path.GetFileName(path).ToUpperInvariant(), path => path, StringComparer.OrdinalIgnoreCase);

        // Unions archive entries with loose names, so a map present in both places appears once.
        // Example: archive START.MIF plus a loose start.mif give the single name "START.MIF". The
        // ordinal sort makes the processing order repeatable.
        string[] mapNames = archive.EnumerateEntries()
            .Where(entry => entry.Name.EndsWith(".MIF", StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Name.ToUpperInvariant())
            .Concat(loose.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        List<ArenaWorldMapSourceRecordV01> maps = new(mapNames.Length);
        foreach (string mifName in mapNames)
        {
            // The provider resolves the name to one source; the blob's Source, record index and
            // offset are carried into the record.
            ArenaFileBlob mifBlob = provider.ReadAllBytes(mifName);
            string mifSha = Hashing.Sha256Hex(mifBlob.Bytes).ToLowerInvariant();
            MifMetadata mif = MifParser.Parse(mifName, mifBlob.Bytes);
            // Every parser error is joined into one message so all problems for a map are reported
            // together.
            if (mif.Errors.Count != 0)
            {
                throw new InvalidDataException($"{mifName} parse errors: {string.Join(" | ", mif.Errors)}");
            }
            IReadOnlyList<MifLayerGridMetadata> grids = MifLayerGridExtractor.Extract(mifBlob.Bytes);
            // Gathers INF references from every level, normalised and deduplicated. Example:
            // "town1" and "TOWN1.INF" both become "TOWN1.INF", so that table is read once.
            string[] inf = mif.Levels
                .SelectMany(level => level.InfoReferences)
                .Select(NormalizeInfoName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
            // sources and infs are filled in the same order, one entry per distinct INF name.
            List<ArenaNormalizedSourceExpectation> sources = new(inf.Length);
            List<InfMetadata> infs = new(inf.Length);
            foreach (string infName in inf)
            {
                ArenaFileBlob infBlob = provider.ReadAllBytes(infName);
                string infSha = Hashing.Sha256Hex(infBlob.Bytes).ToLowerInvariant();
                sources.Add(new ArenaNormalizedSourceExpectation(infName, infSha, "SUPPORTING_TABLE"));
                infs.Add(InfParser.Parse(infName, infBlob));
            }
            // The level structure supplies each level's index, width and height for the per-level
            // entries below.
            IReadOnlyList<ArenaLevelStructureMetadata> exactLevelStructure = ArenaLevelStructureBuilder.Build(
                mif,
                grids,
                infs);
            string family = MapFamily(mifName);
            // Only story dungeons and START.MIF count as fixed maps; every other family is a
            // source template.
            bool fixedMap = family is "FIXED_STARTING_DUNGEON" or "FIXED_STORY_DUNGEON";
            string kind = fixedMap ? "FIXED_MAP" : "SOURCE_TEMPLATE";
            string mapId = StableMapId(mifName, family);
            string locationId = StableLocationId(mifName, family);
            bool startingDungeon = mifName.Equals("START.MIF", StringComparison.OrdinalIgnoreCase);
            // Example: CITY1.MIF becomes "CITY1 — CITY_SETTLEMENT_TEMPLATE".
            string displayName = startingDungeon
                ? "Arena Starting Dungeon — Importer Validation V01"
                : Path.GetFileNameWithoutExtension(mifName) + " — " + family;
            // Only the starting dungeon gets a transition rule, a dungeon exit through GATE.IMG.
            // For every other map the list is empty, which later yields the "NOT_PRESENT"
            // certification.
            IReadOnlyList<ArenaNormalizedTransitionRule> transitions = startingDungeon
                ? new[]
                {
                    new ArenaNormalizedTransitionRule(
                        "GATE.IMG",
                        "DUNGEON_EXIT",
                        "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01",
                        "exact Arena 1.07 packed homeland-province/source-slot destination consumed by GATE.IMG",
                        null,
                        null,
                        null)
                }
                : Array.Empty<ArenaNormalizedTransitionRule>();
            // The last monster list is narrowed to RAT.DFA for the starting dungeon; other maps
            // reuse the full monster list.
            ArenaNormalizedEntityClassificationProfile entities = new(
                MonsterAssetIds,
                new[] { "EQUIPMEN.IMG" },
                new[] { "TREASRE", "CHEST" },
                Array.Empty<string>(),
                startingDungeon ? new[] { "RAT.DFA" } : MonsterAssetIds);
            IReadOnlyList<ArenaNormalizedUnresolvedField> unresolved = Array.Empty<ArenaNormalizedUnresolvedField>();
            string lootTable = ArenaLootTableIdentityV02.ResolveMapLootTableId(mifName, family);
            ArenaNormalizedEncounterEnvironmentProfileV01 encounterProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.ForMapFamily(family, kind);
            // Record id example: CITY1.MIF read from the archive gives
            // "ARENA-SOURCE-MIF-BSA-CITY1"; read as a loose file it gives
            // "ARENA-SOURCE-MIF-LOOSE-CITY1".
            maps.Add(new ArenaWorldMapSourceRecordV01(
                "ARENA-SOURCE-MIF-" + (mifBlob.Source.Equals("GLOBAL.BSA", StringComparison.OrdinalIgnoreCase) ? "BSA" : "LOOSE") + "-" + Stable(Path.GetFileNameWithoutExtension(mifName)),
                mapId,
                locationId,
                displayName,
                mifName,
                mifSha,
                mifBlob.Source.ToUpperInvariant(),
                mifBlob.ArchiveRecordIndex,
                mifBlob.ArchiveOffset,
                family,
                kind,
                kind == "FIXED_MAP" ? "SOURCE_ACTIVE_REQUIRED" : "SOURCE_TEMPLATE_REQUIRED",
                ClassicProfile,
                startingDungeon ? "V02_PRESENTATION_EXTENSION" : "V02_ATLAS_PACKAGE",
                startingDungeon ? "SOURCE_LOCATION_BOUND" : kind == "FIXED_MAP" ? "FIXED_LOCATION_BINDING_PENDING_WORLD_GRAPH" : "SOURCE_TEMPLATE_LOCATION",
                sources,
                exactLevelStructure.OrderBy(level => level.LevelIndex).Select(level =>
                {
                    // Structure levels are matched to parsed MIF levels by index. A level with no
                    // parsed match gets an empty reference list instead of failing.
                    MifLevelMetadata? metadata = mif.Levels.FirstOrDefault(candidate => candidate.Index == level.LevelIndex);
                    string[] references = metadata is null
                        ? Array.Empty<string>()
                        : metadata.InfoReferences.Select(NormalizeInfoName).Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(name => name, StringComparer.Ordinal).ToArray();
                    return new ArenaWorldMapSourceLevelV01(level.LevelIndex, level.Width, level.Height, references);
                }).ToArray(),
                transitions,
                entities,
                unresolved,
                kind == "FIXED_MAP" && mif.Header.StartPoints.Count > 0,
                startingDungeon ? new[] { "DUNGEON_EXIT" } : Array.Empty<string>(),
                startingDungeon
                    ? "PASS_SHIFT_GATE_DESTINATION_ALGORITHM_RESOLVED"
                    : transitions.Count == 0 ? "NOT_PRESENT" : "PASS_DESTINATIONS_PER_DESCRIPTOR")
            {
                // PreservePlayerStartSubcell is set to true on every record built here.
                LootTableReference = lootTable,
                EncounterEnvironmentProfile = encounterProfile,
                PreservePlayerStartSubcell = true
            });
        }

        // Counts are totals of fixed maps, templates and distinct families. Records are re-sorted
        // by MapId, which can differ from the file-name order used while building.
        ArenaWorldMapSourceCatalogV01 catalog = new(
            SchemaId,
            "PASS",
            BuilderId,
            archiveSha,
            maps.Count,
            maps.Count(record => record.SourceKind == "FIXED_MAP"),
            maps.Count(record => record.SourceKind == "SOURCE_TEMPLATE"),
            maps.Select(record => record.MapFamily).Distinct(StringComparer.Ordinal).Count(),
            maps.OrderBy(record => record.MapId, StringComparer.Ordinal).ToArray());
        // Validation runs before the catalog is returned, so Build never hands out an unvalidated
        // catalog.
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Copies one descriptor's fields into an import request and pairs them with the catalog's
    /// archive hash.
    /// </summary>
    public static ArenaNormalizedMapImportRequestV02 ToImportRequest(
        ArenaWorldMapSourceCatalogV01 catalog,
        ArenaWorldMapSourceRecordV01 descriptor,
        string arenaDirectory)
    {
        catalog.Validate();
        // Ownership is checked only by an ordinal MapId match; the rest of the descriptor is not
        // compared with the stored record.
        if (!catalog.Records.Any(record => string.Equals(record.MapId, descriptor.MapId, StringComparison.Ordinal)))
        {
            throw new InvalidDataException("Map descriptor is not owned by the selected source catalog.");
        }
        return new ArenaNormalizedMapImportRequestV02(
            arenaDirectory,
            descriptor.MapId,
            descriptor.DisplayName,
            descriptor.PackageVersion,
            descriptor.MifName,
            descriptor.MifSha256,
            catalog.GlobalBsaSha256,
            descriptor.InfSources,
            descriptor.EntityClassification,
            descriptor.TransitionRules)
        {
            SourceKind = descriptor.SourceKind,
            MapFamily = descriptor.MapFamily,
            LootTableReference = descriptor.LootTableReference,
            EncounterEnvironmentProfile = descriptor.EncounterEnvironmentProfile,
            RequirePlayerStart = descriptor.RequirePlayerStart,
            PlayerStartAnchorId = descriptor.PlayerStartAnchorId,
            PreservePlayerStartSubcell = descriptor.PreservePlayerStartSubcell,
            PlayerStartFacingAuthority = descriptor.PlayerStartFacingAuthority,
            PlayerStartFacingCertification = descriptor.PlayerStartFacingCertification,
            AllowImplicitSingleLevelAsConcreteLocation = descriptor.AllowImplicitSingleLevelAsConcreteLocation,
            RequiredTransitionKinds = descriptor.RequiredTransitionKinds,
            TransitionCertification = descriptor.TransitionCertification,
            AdditionalUnresolvedFields = descriptor.AdditionalUnresolvedFields
        };
    }

    /// <summary>
    /// Validates before touching the disk, so an invalid catalog leaves no file behind. The parent
    /// directory is created if missing.
    /// </summary>
    public static void Write(ArenaWorldMapSourceCatalogV01 catalog, string path)
    {
        catalog.Validate();
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(full, Serialize(catalog), new UTF8Encoding(false));
    }

    /// <summary>
    /// A JSON literal null throws, and a deserialized catalog must pass validation before it is
    /// returned.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 Load(string path)
    {
        ArenaWorldMapSourceCatalogV01 catalog = JsonSerializer.Deserialize<ArenaWorldMapSourceCatalogV01>(
            File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
            ?? throw new InvalidDataException("World map source catalog deserialized to null.");
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Converts any CRLF produced by indented output to LF and appends one trailing newline, so the
    /// same catalog serialises to the same text on every platform.
    /// </summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, JsonOptions)
        .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// The first matching rule wins. Examples: "12345678.MIF" is a story dungeon; "CITYW3.MIF"
    /// fails the CITY pattern because W is not a digit and lands in CITY_WALL_TEMPLATE;
    /// "PALACE.MIF" matches because the digits are optional there; "TSBD12C.MIF" is a building
    /// detail. Unmatched names fall through to OTHER_MIF_TEMPLATE.
    /// </summary>
    private static string MapFamily(string name)
    {
        string n = name.ToUpperInvariant();
        if (Regex.IsMatch(n, "^[0-9]{8}\\.MIF$")) return "FIXED_STORY_DUNGEON";
        if (n == "START.MIF") return "FIXED_STARTING_DUNGEON";
        if (n == "RANDOM1.MIF") return "RANDOM_DUNGEON_ROOM_SET";
        if (n == "BLANK.MIF") return "RANDOM_DUNGEON_COMPOSITION_BASE";
        if (n == "WILD.MIF") return "WILDERNESS_COMPOSITION_BASE";
        if (Regex.IsMatch(n, "^CITY[0-9]+\\.MIF$")) return "CITY_SETTLEMENT_TEMPLATE";
        if (Regex.IsMatch(n, "^CITYW[0-9]+\\.MIF$")) return "CITY_WALL_TEMPLATE";
        if (Regex.IsMatch(n, "^TOWN[0-9]+\\.MIF$")) return "TOWN_SETTLEMENT_TEMPLATE";
        if (Regex.IsMatch(n, "^TOWNW[0-9]+\\.MIF$")) return "TOWN_WALL_TEMPLATE";
        if (Regex.IsMatch(n, "^TOWNPAL[0-9]+\\.MIF$")) return "TOWN_PALACE_TEMPLATE";
        if (Regex.IsMatch(n, "^VILLAGE[0-9]+\\.MIF$")) return "VILLAGE_SETTLEMENT_TEMPLATE";
        if (Regex.IsMatch(n, "^VILLAGW[0-9]+\\.MIF$")) return "VILLAGE_WALL_TEMPLATE";
        if (Regex.IsMatch(n, "^VILPAL[0-9]+\\.MIF$")) return "VILLAGE_PALACE_TEMPLATE";
        if (n == "IMPERIAL.MIF" || n == "IMPPAL.MIF") return "IMPERIAL_LOCATION_TEMPLATE";
        if (Regex.IsMatch(n, "^PALACE[0-9]*\\.MIF$")) return "PALACE_CASTLE_TEMPLATE";
        if (Regex.IsMatch(n, "^WCRYPT[0-9]+\\.MIF$")) return "CRYPT_TEMPLATE";
        if (Regex.IsMatch(n, "^TOWER[0-9]+\\.MIF$")) return "TOWER_TEMPLATE";
        if (Regex.IsMatch(n, "^(BS|EQUIP|MAGE|NOBLE|TAVERN|TEMPLE)[0-9]+\\.MIF$")) return "SERVICE_INTERIOR_TEMPLATE";
        if (Regex.IsMatch(n, "^(BSBD|EQBD|MGBD|NBBD|TPBD|TSBD|TVBD)[0-9]+[A-E]?\\.MIF$")) return "BUILDING_DETAIL_TEMPLATE";
        return "OTHER_MIF_TEMPLATE";
    }

    /// <summary>
    /// Example: CITY1.MIF gives "ARENA-MAP-TEMPLATE-CITY1"; START.MIF always gets the fixed id
    /// regardless of family.
    /// </summary>
    private static string StableMapId(string filename, string family)
    {
        string stem = Stable(Path.GetFileNameWithoutExtension(filename));
        if (filename.Equals("START.MIF", StringComparison.OrdinalIgnoreCase)) return "ARENA-MAP-STARTING-DUNGEON-0001";
        return family == "FIXED_STORY_DUNGEON"
            ? "ARENA-MAP-FIXED-STORY-" + stem
            : "ARENA-MAP-TEMPLATE-" + stem;
    }

    /// <summary>
    /// Mirrors StableMapId with location prefixes. START.MIF is bound to the fixed Imperial
    /// dungeons location id.
    /// </summary>
    private static string StableLocationId(string filename, string family)
    {
        string stem = Stable(Path.GetFileNameWithoutExtension(filename));
        if (filename.Equals("START.MIF", StringComparison.OrdinalIgnoreCase)) return "ARENA-LOCATION-IMPERIAL-DUNGEONS";
        return family == "FIXED_STORY_DUNGEON"
            ? "ARENA-LOCATION-FIXED-STORY-" + stem
            : "ARENA-LOCATION-SOURCE-TEMPLATE-" + stem;
    }

    /// <summary>
    /// Upper-cases, collapses each run of non-alphanumeric characters into one hyphen and trims
    /// hyphens at the ends. Example: "a_b..c" becomes "A-B-C".
    /// </summary>
    private static string Stable(string value) => Regex.Replace(value.ToUpperInvariant(), "[^A-Z0-9]+", "-").Trim('-');

    /// <summary>
    /// Appends ".INF" only when missing and always upper-cases. Example: "town1" becomes
    /// "TOWN1.INF", and "x.inf" becomes "X.INF".
    /// </summary>
    private static string NormalizeInfoName(string value)
        => value.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? value.ToUpperInvariant() : value.ToUpperInvariant() + ".INF";


    /// <summary>
    /// These 23 DFA asset names fill two slots of each map's entity classification; the second slot
    /// is replaced by RAT.DFA alone for the starting dungeon.
    /// </summary>
    private static readonly string[] MonsterAssetIds =
    {
        "RAT.DFA", "GOBLIN.DFA", "LIZRDMAN.DFA", "WOLF.DFA", "SNOWWOLF.DFA",
        "ORC.DFA", "SKELETON.DFA", "OGRE.DFA", "SPIDER.DFA", "GHOUL.DFA",
        "HELLHOUN.DFA", "GHOST.DFA", "ZOMBIE.DFA", "TROLL.DFA", "WRAITH.DFA",
        "BEHOLDER.DFA", "ICEGOLEM.DFA", "STONEGOL.DFA", "IRONGOLE.DFA",
        "FIREDAEM.DFA", "MEDUSA.DFA", "VAMPIRE.DFA", "LICH.DFA"
    };

    /// <summary>
    /// Wrapped as read-only so callers cannot change the shared array that Build also uses.
    /// </summary>
    public static IReadOnlyList<string> WildernessMonsterAssetIds => Array.AsReadOnly(MonsterAssetIds);
}
