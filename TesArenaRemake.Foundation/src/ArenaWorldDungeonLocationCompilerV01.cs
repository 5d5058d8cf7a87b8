/*
 * Compiles deterministic registries and map catalogs that tie dungeon sources to world locations
 * decoded from CITYDATA.65. For fixed-story dungeons, BuildFixedStoryBindingRegistry matches
 * DISKS.BAK copy aliases against a source catalog and named CITYDATA.65 slots.
 * BuildFixedStoryProductionCatalog then merges those bindings with level-transition markers into
 * catalog records. For procedural dungeons, BuildProceduralDungeonBindingRegistry derives a seed
 * for each unnamed location in slots 34–47. BuildProceduralDungeonProductionCatalog and
 * BuildProceduralDungeonCompositionRequest then combine each binding with an optional four-level
 * override state into catalog records or a compositor request. Each file read from disk must match
 * a pinned SHA-256 digest before decoding, and registries are written as snake_case, LF-only JSON.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Binds the sixteen fixed-story Arena dungeon sources named in DISKS.BAK, and
/// the procedural dungeon slots, to their CITYDATA.65 locations. The
/// NNNNNNNN.MIF payload named by each DISKS.BAK alias is the bound source.
/// </summary>
public static class ArenaWorldDungeonLocationCompilerV01
{
    /// <summary>
    /// Stamped into every registry and catalog built here, so the output identifies the compiler
    /// that produced it.
    /// </summary>
    public const string CompilerId = "ARENA_WORLD_DUNGEON_LOCATION_COMPILER_V02";
    public const string BindingSchema = "ARENA_FIXED_STORY_LOCATION_BINDING_REGISTRY_V01";
    public const string ProceduralBindingSchema = "ARENA_PROCEDURAL_DUNGEON_LOCATION_BINDING_REGISTRY_V01";
    public const string FourLevelOverrideStateSchema = "ARENA_PROCEDURAL_DUNGEON_FOUR_LEVEL_OVERRIDE_STATE_V01";
    /// <summary>
    /// Lowercase hex digest that DISKS.BAK must hash to; the computed digest is lowercased before
    /// the ordinal comparison so that hex casing cannot cause a false mismatch.
    /// </summary>
    public const string DisksBakSha256 = "ea8ab4666b81e9c9a82fae0ff6812473330b5781060654ae4cd8e4825e4fa3fc";
    /// <summary>
    /// This is both the exact number of aliases ParseDisksAliases must find and the number of
    /// ExpectedBindings entries, so extra or missing copy lines fail the parse.
    /// </summary>
    public const int FixedStoryCount = 16;
    /// <summary>
    /// Inclusive range of CITYDATA.65 source slots treated as procedural dungeons; the fixed-story
    /// entries use slots 32 and 33, just below it.
    /// </summary>
    public const int ProceduralSlotMinimum = 34;
    public const int ProceduralSlotMaximum = 47;
    /// <summary>
    /// 47 − 34 + 1 gives 14 slots per province, so with nine provinces the count below is 9 × 14 =
    /// 126.
    /// </summary>
    public const int ProceduralSlotsPerProvince = ProceduralSlotMaximum - ProceduralSlotMinimum + 1;
    public const int ProceduralDungeonCount = 9 * ProceduralSlotsPerProvince;
    /// <summary>
    /// Procedural catalog records are copies of the BLANK.MIF record; RANDOM1.MIF and its RD1.INF
    /// table are only hash-pinned in the registry and handed to the compositor.
    /// </summary>
    public const string ProceduralBaseMifName = "BLANK.MIF";
    public const string ProceduralTemplateMifName = "RANDOM1.MIF";
    public const string ProceduralInfoName = "RD1.INF";
    public const string LocationBindingDisposition =
        "SOURCE_LOCATION_BOUND_DISKS_BAK_CITYDATA_65";
    public const string ProceduralLocationBindingDisposition =
        "SOURCE_LOCATION_BOUND_CITYDATA_65_PROCEDURAL";
    /// <summary>
    /// Authority strings are copied verbatim into bindings and records and are never parsed by this
    /// class.
    /// </summary>
    public const string ProceduralSeedAuthority =
        "ACD.UNPACKED.EXE:2194:3B0C-3B83:" +
        "PACK_WORLD_Y_WORLD_X_REPLACE_LOW_BYTE_WITH_X_PLUS_PROVINCE_ROTL5_NOT";
    public const string DirectWorldFootprintAuthority =
        "ACD.UNPACKED.EXE:1000:0DE6-0E2C;1000:09FA-0A34:" +
        "DIRECT_WORLD_ENTRY_FLAG_0X80_CLEAR_BX_0_2X1";
    public const string SessionFourLevelOverrideAuthority =
        "ACD.UNPACKED.EXE:2000:E75B,E8EF,E91F;" +
        "3294:0ED4-0F10:SESSION_QUEST_COORDINATE_PAIR_MATCH";

    /// <summary>
    /// Expected DISKS.BAK alias, province index, source slot and decoded CITYDATA.65 name for each
    /// fixed-story dungeon. Provinces 0–7 each hold two entries, at slots 32 and 33, which makes
    /// sixteen. A decoded name that differs from SourceName aborts the build.
    /// </summary>
    private static readonly ExpectedBindingV01[] ExpectedBindings =
    [
        new("CRYPT.MIF", 0, 32, "Crypt of Hearts"),
        new("KHU.MIF", 0, 33, "Mines of Khuras"),
        new("FANG.MIF", 1, 32, "Fang Lair"),
        new("SKEEP.MIF", 1, 33, "Stonekeep"),
        new("LABRNTH.MIF", 2, 32, "Labyrinthian"),
        new("FORTI.MIF", 2, 33, "Fortress of Ice"),
        new("DAGOTH.MIF", 3, 32, "Dagoth-Ur"),
        new("BGATE.MIF", 3, 33, "Black Gate"),
        new("CRYSTAL.MIF", 4, 32, "Crystal Tower"),
        new("MGTEMPL.MIF", 4, 33, "Temple of Mad God"),
        new("ELDEN.MIF", 5, 32, "Elden Grove"),
        new("SELENE.MIF", 5, 33, "Selene's Web"),
        new("HALLS.MIF", 6, 32, "Halls of Colossus"),
        new("AGTEMPL.MIF", 6, 33, "Temple of Agamanus"),
        new("MURK.MIF", 7, 32, "Murkwood"),
        new("GEMIN.MIF", 7, 33, "Vaults of Gemin"),
    ];

    /// <summary>
    /// Matches whole lines of the form copy &lt;path&gt;\&lt;alias&gt;.mif &lt;eight
    /// digits&gt;.mif, case-insensitively and per line; since the alias cannot contain a backslash,
    /// it is the last path segment. For example, "copy a\crypt.mif 12345678.mif" yields alias crypt
    /// and numeric 12345678. A trailing CR would defeat the $ anchor, which is why input is
    /// LF-normalized first.
    /// </summary>
    private static readonly Regex DisksCopyPattern = new(
        @"(?im)^[ \t]*copy[ \t]+[^ \t\r\n]*\\(?<alias>[a-z0-9_]+)\.mif[ \t]+(?<numeric>[0-9]{8})\.mif[ \t]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Indented snake_case settings, used only by SerializeCanonical.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Builds the sixteen fixed-story bindings. Each ExpectedBindings entry resolves its alias to
    /// an eight-digit MIF name through DISKS.BAK, finds that MIF in the source catalog, and checks
    /// it against the decoded location at the same province and slot. Any missing or mismatched
    /// piece throws rather than being skipped, so a returned registry holds exactly sixteen
    /// bindings.
    /// </summary>
    public static ArenaFixedStoryLocationBindingRegistryV01 BuildFixedStoryBindingRegistry(
        string arenaDirectory, ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory)) throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        sourceCatalog.Validate();
        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        var disks = provider.ReadAllBytes("DISKS.BAK");
        var cityData = provider.ReadAllBytes("CITYDATA.65");
        // Both digests are lowercased so that the comparisons against the lowercase constants do
        // not depend on the casing Hashing returns.
        string diskHash = Hashing.Sha256Hex(disks.Bytes).ToLowerInvariant();
        string cityHash = Hashing.Sha256Hex(cityData.Bytes).ToLowerInvariant();
        if (diskHash != DisksBakSha256) throw new InvalidDataException("DISKS.BAK identity mismatch: " + diskHash);
        // The same CITYDATA.65 digest is pinned in BuildProceduralDungeonBindingRegistry, so the
        // two literals must change together.
        if (cityHash != "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2") throw new InvalidDataException("CITYDATA.65 identity mismatch: " + cityHash);
        // Decoding starts only after both digests match, so the decoder only ever sees the pinned
        // bytes.
        var registry = ArenaCityData65DecoderV01.Decode(cityData.Bytes, cityHash);
        var aliases = ParseDisksAliases(disks.Bytes);
        var bindings = new List<ArenaFixedStoryLocationBindingV01>(FixedStoryCount);
        foreach (var expected in ExpectedBindings)
        {
            if (!aliases.TryGetValue(expected.SemanticMifName, out var alias))
            {
                throw new InvalidDataException("DISKS.BAK does not contain the required fixed-story alias: " + expected.SemanticMifName);
            }
            // SingleOrDefault throws if two catalog records share the numeric name, and the null
            // case becomes a descriptive error. The comparison ignores case because
            // ParseDisksAliases appends an uppercase .MIF suffix.
            var source = sourceCatalog.Records.SingleOrDefault(value =>
                    string.Equals(value.MifName, alias.NumericMifName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("Source catalog lacks the fixed-story MIF: " + alias.NumericMifName);
            if (source.SourceKind != "FIXED_MAP" || source.MapFamily != "FIXED_STORY_DUNGEON")
            {
                throw new InvalidDataException("Fixed-story alias resolves a non-fixed source descriptor: " + alias.NumericMifName);
            }
            // Single throws InvalidOperationException rather than InvalidDataException when the
            // decoded registry has no location, or more than one, at this province and slot.
            var location = registry.Locations.Single(value =>
                value.ProvinceIndex == expected.ProvinceIndex &&
                value.SourceSlot == expected.SourceSlot);
            // A slot that is inactive, not specially named, or named differently means the alias
            // table and CITYDATA.65 disagree, so the whole build stops.
            if (!location.Active || !location.SpecialNamed || location.SourceName != expected.SourceName)
            {
                throw new InvalidDataException(
                    $"CITYDATA.65 fixed-story identity mismatch at P{expected.ProvinceIndex:D2}-S{expected.SourceSlot:D2}: {location.SourceName}");
            }
            // The binding id is zero-padded; for example, province 3 slot 32 gives
            // ARENA-FIXED-STORY-BINDING-P03-S32. The last argument records the DISKS.BAK line and
            // the CITYDATA.65 coordinates the binding was derived from.
            bindings.Add(new ArenaFixedStoryLocationBindingV01(
                "ARENA-FIXED-STORY-BINDING-P" + expected.ProvinceIndex.ToString("D2") + "-S" + expected.SourceSlot.ToString("D2"),
                source.SourceRecordId, alias.NumericMifName, source.MifSha256,
                alias.SemanticMifName, alias.LineNumber, expected.ProvinceIndex, location.ProvinceId,
                expected.SourceSlot, location.LocationId, location.SourceName,
                location.DestinationMapId, location.ArrivalAnchorId,
                $"DISKS.BAK:{alias.LineNumber};CITYDATA.65:P{expected.ProvinceIndex:D2}:S{expected.SourceSlot:D2}"));
        }
        // Bindings are re-sorted by province then slot so output order does not depend on
        // ExpectedBindings order, and the count argument comes from the list itself.
        var bindingRegistry = new ArenaFixedStoryLocationBindingRegistryV01(BindingSchema,
            "PASS", CompilerId, diskHash, cityHash, sourceCatalog.GlobalBsaSha256,
            bindings.Count, bindings.OrderBy(value => value.ProvinceIndex).ThenBy(value => value.SourceSlot).ToArray());
        // Validating before the return means this method cannot hand back a registry that its own
        // Validate rejects.
        bindingRegistry.Validate();
        return bindingRegistry;
    }

    /// <summary>
    /// Turns fixed-story bindings into catalog records. Each binding's source record is copied with
    /// a with-expression, its map and location ids are replaced by the CITYDATA.65 destination, and
    /// its transition rules are rebuilt from the markers the transition registry declares valid for
    /// that map. All three inputs must share one GLOBAL.BSA digest, and the binding counts must
    /// agree, before anything is merged.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 BuildFixedStoryProductionCatalog(
        ArenaFixedStoryLocationBindingRegistryV01 bindingRegistry,
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        ArenaFixedMapLevelTransitionRuntimeRegistryV01 transitionRegistry)
    {
        bindingRegistry.Validate();
        sourceCatalog.Validate();
        transitionRegistry.Validate();
        if (bindingRegistry.GlobalBsaSha256 != sourceCatalog.GlobalBsaSha256 ||
            transitionRegistry.GlobalBsaSha256 != sourceCatalog.GlobalBsaSha256 ||
            transitionRegistry.BindingCount != bindingRegistry.BindingCount)
        {
            throw new InvalidDataException("Fixed-story bindings, transitions and source catalog do not share one source identity.");
        }

        var records = bindingRegistry.Bindings
            .OrderBy(value => value.ProvinceIndex).ThenBy(value => value.SourceSlot).Select(binding =>
            {
                // Matching both the record id and the MIF name confirms the binding still points
                // at the record it was built from; Single throws if the catalog no longer holds
                // exactly one such record.
                var baseRecord = sourceCatalog.Records.Single(value =>
                    value.SourceRecordId == binding.SourceRecordId &&
                    string.Equals(value.MifName, binding.NumericMifName, StringComparison.OrdinalIgnoreCase));
                // Only VALID_LEVEL_CHANGE markers count. Sorting by level, Y, X and then ordinal
                // kind makes the rule order deterministic, and any Kind other than LevelUp is
                // written as LEVEL_DOWN.
                var rules = transitionRegistry.Markers
                    .Where(value => value.MapId == binding.DestinationMapId &&
                        value.Disposition == "VALID_LEVEL_CHANGE")
                    .OrderBy(value => value.LevelIndex).ThenBy(value => value.Y)
                    .ThenBy(value => value.X).ThenBy(value => value.Kind, StringComparer.Ordinal)
                    .Select(value => new ArenaNormalizedTransitionRule(
                        value.SourceAssetId, value.Kind == "LevelUp" ? "LEVEL_UP" : "LEVEL_DOWN",
                        value.DestinationId, value.Authority, LevelIndex: value.LevelIndex,
                        X: value.X, Y: value.Y)
                    {
                        ActivationPolicy = value.ActivationPolicy,
                        SourceApproachX = value.SourceApproachX,
                        SourceApproachY = value.SourceApproachY,
                        SourceApproachDirection = value.SourceApproachDirection,
                        HeadingDelta512 = value.HeadingDelta512,
                        ReciprocityPolicy = value.ReciprocityPolicy
                    }).ToArray();
                // The map entry's ValidTransitionCount acts as a check: if the filtered markers
                // for a map number 3 while the map declares 4, the build throws.
                var expectedMap = transitionRegistry.Maps.Single(value =>
                    value.MapId == binding.DestinationMapId && value.LocationId == binding.LocationId);
                if (rules.Length != expectedMap.ValidTransitionCount)
                {
                    throw new InvalidDataException(
                        "Fixed-story production transition denominator mismatch: " + binding.DestinationMapId);
                }
                // Members not listed here, such as MifSha256 and MapFamily, carry over from the
                // source record. RequiredTransitionKinds holds the distinct rule kinds in ordinal
                // order, so rules DOWN, UP, DOWN give [LEVEL_DOWN, LEVEL_UP].
                return baseRecord with
                {
                    MapId = binding.DestinationMapId,
                    LocationId = binding.LocationId,
                    DisplayName = binding.SourceName + " — FIXED_STORY_DUNGEON",
                    PackageVersion = "V04_ATLAS_PACKAGE_WORLD_BOUND_ARRIVAL_AND_LEVEL_TRANSITIONS",
                    LocationBindingDisposition = LocationBindingDisposition,
                    PlayerStartAnchorId = binding.ArrivalAnchorId,
                    TransitionRules = rules,
                    RequiredTransitionKinds = rules.Select(value => value.Kind).Distinct(StringComparer.Ordinal)
                        .OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                    TransitionCertification =
                        "PASS_EXECUTABLE_BACKED_FORWARD_COLLISION_LEVEL_TRANSITIONS"
                };
            }).ToArray();
        // The family count passed here is the number of distinct MapFamily values among the new
        // records.
        var catalog = new ArenaWorldMapSourceCatalogV01("ARENA_WORLD_MAP_SOURCE_CATALOG_V01",
            "PASS", CompilerId, sourceCatalog.GlobalBsaSha256, records.Length, records.Length, 0,
            records.Select(value => value.MapFamily).Distinct(StringComparer.Ordinal).Count(), records);
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Binds every active, non-bootstrap dungeon-or-special location in slots 34–47 to the
    /// BLANK.MIF base and the RANDOM1.MIF template. Only CITYDATA.65 is read from disk. Each
    /// location's seed comes from its province and world coordinates. The base, template and
    /// RD1.INF hashes are pinned in the registry so later calls can detect a different catalog.
    /// </summary>
    public static ArenaProceduralDungeonLocationBindingRegistryV01
        BuildProceduralDungeonBindingRegistry(
        string arenaDirectory, ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory)) throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        sourceCatalog.Validate();
        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        var cityData = provider.ReadAllBytes("CITYDATA.65");
        string cityHash = Hashing.Sha256Hex(cityData.Bytes).ToLowerInvariant();
        if (cityHash != "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2")
        {
            throw new InvalidDataException("CITYDATA.65 identity mismatch: " + cityHash);
        }
        // Single requires exactly one catalog record per name, and the info table must be listed
        // among the template's InfSources.
        var baseSource = sourceCatalog.Records.Single(value =>
            string.Equals(value.MifName, ProceduralBaseMifName, StringComparison.OrdinalIgnoreCase));
        var templateSource = sourceCatalog.Records.Single(value =>
            string.Equals(value.MifName, ProceduralTemplateMifName, StringComparison.OrdinalIgnoreCase));
        var infoSource = templateSource.InfSources.Single(value =>
            string.Equals(value.Filename, ProceduralInfoName, StringComparison.OrdinalIgnoreCase));
        // The base and template are only usable in their template roles, so a catalog that lists
        // these files under other kinds or families is rejected rather than bound.
        if (baseSource.SourceKind != "SOURCE_TEMPLATE" ||
            templateSource.SourceKind != "SOURCE_TEMPLATE" ||
            baseSource.MapFamily != "RANDOM_DUNGEON_COMPOSITION_BASE" ||
            templateSource.MapFamily != "RANDOM_DUNGEON_ROOM_SET")
        {
            throw new InvalidDataException("Random-dungeon base/template source classification is invalid.");
        }

        var registry = ArenaCityData65DecoderV01.Decode(cityData.Bytes, cityHash);
        // Ordering by province then slot fixes the binding order in the serialized registry.
        var bindings = registry.Locations
            .Where(value => !value.IsBootstrapLocation && value.Active &&
                value.LocationClass == ArenaWorldLocationClassV02.DungeonOrSpecial &&
                value.SourceSlot is >= ProceduralSlotMinimum and <= ProceduralSlotMaximum)
            .OrderBy(value => value.ProvinceIndex).ThenBy(value => value.SourceSlot)
            .Select(location =>
            {
                // Every selected slot must be a hidden-coordinate candidate with an empty name and
                // zero authored flags. A named or flagged location in this range means the data
                // disagrees with the procedural layout, so the build throws instead of dropping
                // that location.
                if (!location.HiddenCoordinateCandidate ||
                    location.SourceName.Length != 0 ||
                    location.AuthoredFlags != 0)
                {
                    throw new InvalidDataException(
                        $"CITYDATA.65 procedural-dungeon identity mismatch at P{location.ProvinceIndex:D2}-S{location.SourceSlot:D2}.");
                }
                // Each binding carries both source record ids and its seed, so
                // BuildProceduralDungeonCompositionRequest can form a request from the binding,
                // the registry, the catalog and the override state alone.
                return new ArenaProceduralDungeonLocationBindingV01(
                    "ARENA-PROCEDURAL-DUNGEON-BINDING-P" +
                        location.ProvinceIndex.ToString("D2") + "-S" +
                        location.SourceSlot.ToString("D2"),
                    baseSource.SourceRecordId,
                    templateSource.SourceRecordId,
                    location.ProvinceIndex,
                    location.ProvinceId,
                    location.SourceSlot,
                    location.LocationId,
                    location.SourceName,
                    location.WorldX,
                    location.WorldY,
                    location.AuthoredFlags,
                    ComputeProceduralDungeonSeed(
                        location.ProvinceIndex, location.WorldX, location.WorldY),
                    location.DestinationMapId,
                    location.ArrivalAnchorId,
                    false,
                    ProceduralSeedAuthority,
                    DirectWorldFootprintAuthority,
                    SessionFourLevelOverrideAuthority);
            }).ToArray();
        // The three content hashes stored here are rechecked by
        // BuildProceduralDungeonCompositionRequest against whichever catalog it is given.
        var bindingRegistry = new ArenaProceduralDungeonLocationBindingRegistryV01(
            ProceduralBindingSchema,
            "PASS",
            CompilerId,
            cityHash,
            sourceCatalog.GlobalBsaSha256,
            baseSource.MifSha256,
            templateSource.MifSha256,
            infoSource.Sha256,
            bindings.Length,
            bindings);
        bindingRegistry.Validate();
        return bindingRegistry;
    }

    /// <summary>
    /// Creates one catalog record per procedural binding by copying the BLANK.MIF record and
    /// replacing its identity, family, kind and level layout. The layout comes from
    /// ArenaRandomDungeonMapCompositorV01.GeneratePlan, run with the binding's seed and the
    /// four-level override, so the listed level count and active size depend on the override state
    /// passed in.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 BuildProceduralDungeonProductionCatalog(
        ArenaProceduralDungeonLocationBindingRegistryV01 bindingRegistry,
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        ArenaProceduralDungeonFourLevelOverrideStateV01? overrideState = null)
    {
        bindingRegistry.Validate();
        sourceCatalog.Validate();
        // A null override state is replaced by the shared Empty state, which is validated like any
        // other.
        var state = overrideState ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
        state.Validate();
        if (bindingRegistry.GlobalBsaSha256 != sourceCatalog.GlobalBsaSha256)
        {
            throw new InvalidDataException("Procedural-dungeon bindings and source catalog do not share one GLOBAL.BSA identity.");
        }
        // Bindings[0] supplies the base record id, so the registry must hold at least one binding.
        // The binding builder gives every binding the same base id, so the first binding stands
        // for all of them.
        var baseSource = sourceCatalog.Records.Single(value =>
            value.SourceRecordId == bindingRegistry.Bindings[0].BaseSourceRecordId &&
            string.Equals(value.MifName, ProceduralBaseMifName, StringComparison.OrdinalIgnoreCase));
        // Each generated record lists only RD1.INF as its info source, and it uses the hash pinned
        // in the registry rather than a catalog lookup.
        var infoSource = new ArenaNormalizedSourceExpectation(
            ProceduralInfoName, bindingRegistry.InfoSha256, "SUPPORTING_TABLE");
        var records = bindingRegistry.Bindings
            .OrderBy(value => value.ProvinceIndex).ThenBy(value => value.SourceSlot)
            .Select(binding =>
            {
                // The same override decision feeds both the plan and the authority string, so a
                // forced plan is always tagged with the coordinate-match authority.
                bool forceFourLevels = ResolveFourLevelOverride(binding, state);
                var plan = ArenaRandomDungeonMapCompositorV01.GeneratePlan(
                    binding.InitialRngState, binding.HasSecondBlockRow,
                    forceFourLevels,
                    forceFourLevels
                        ? "ACD.UNPACKED.EXE:3294:0EE1-0F10:SPECIAL_SOURCE_COORDINATE_MATCH"
                        : "NOT_APPLICABLE");
                // The generated id keeps the base record id as a prefix, e.g.
                // <base>:GENERATED:ARENA-PROCEDURAL-DUNGEON-BINDING-P02-S34. This ties each
                // generated record to BLANK.MIF and keeps ids distinct per province and slot.
                string generatedRecordId = baseSource.SourceRecordId + ":GENERATED:" +
                    binding.BindingId;
                // A single-level plan needs no connectors, so it requires no transition kinds and
                // its certification is NOT_PRESENT. Two or more levels require both LEVEL_UP and
                // LEVEL_DOWN.
                var requiredTransitionKinds = plan.LevelCount > 1
                    ? new[] { "LEVEL_UP", "LEVEL_DOWN" }
                    : Array.Empty<string>();
                // TransitionRules stay empty because connectors come from generation. Each plan
                // level gets one level entry with the plan's active width and height, so a
                // four-level plan yields indices 0–3.
                return baseSource with
                {
                    SourceRecordId = generatedRecordId,
                    MapId = binding.DestinationMapId,
                    LocationId = binding.LocationId,
                    DisplayName = "Arena Procedural Dungeon P" +
                        binding.ProvinceIndex.ToString("D2") + " S" +
                        binding.SourceSlot.ToString("D2"),
                    MapFamily = "RANDOM_DUNGEON_INSTANCE",
                    SourceKind = "PROCEDURAL_MAP_INSTANCE",
                    EncounterEnvironmentProfile =
                        ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(),
                    SourceDisposition = "SOURCE_PROCEDURAL_GENERATOR_REQUIRED",
                    PackageVersion = "V03_PROCEDURAL_RANDOM_DUNGEON_WORLD_BOUND_ARRIVAL",
                    LocationBindingDisposition = ProceduralLocationBindingDisposition,
                    InfSources = [infoSource],
                    Levels = Enumerable.Range(0, plan.LevelCount)
                        .Select(level => new ArenaWorldMapSourceLevelV01(
                            level, plan.ActiveWidth, plan.ActiveHeight,
                            [ProceduralInfoName])).ToArray(),
                    TransitionRules = [],
                    AdditionalUnresolvedFields = baseSource.AdditionalUnresolvedFields,
                    RequirePlayerStart = true,
                    RequiredTransitionKinds = requiredTransitionKinds,
                    TransitionCertification = plan.LevelCount > 1
                        ? "PASS_SOURCE_GENERATED_LEVEL_CONNECTORS"
                        : "NOT_PRESENT",
                    PlayerStartAnchorId = binding.ArrivalAnchorId,
                    PreservePlayerStartSubcell = true,
                    PlayerStartFacingAuthority =
                        "ACD.UNPACKED.EXE:FUN_317B_04DC DS:C3DA_TO_DS:0614;"
                        + "FUN_317B_0084 DS:0614_TO_DS:C3DA;"
                        + "FUN_1000_28BC_NO_HEADING_WRITE",
                    PlayerStartFacingCertification =
                        "PASS_POSITION_SESSION_HEADING_CAPTURE_RESTORE",
                    AllowImplicitSingleLevelAsConcreteLocation = false
                };
            }).ToArray();
        // Compared with the fixed-story catalog, the second and third counts are swapped (0 and
        // the record count). The family count is 1 because every record is assigned
        // RANDOM_DUNGEON_INSTANCE.
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01", "PASS", CompilerId,
            sourceCatalog.GlobalBsaSha256, records.Length, 0, records.Length,
            1, records);
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Builds the compositor input for one binding. The binding must be the registry's own entry,
    /// and the catalog's base, template and RD1.INF hashes must equal those pinned in the registry.
    /// A request can therefore only combine sources the registry was built against.
    /// </summary>
    public static ArenaRandomDungeonCompositionRequestV01
        BuildProceduralDungeonCompositionRequest(
        ArenaProceduralDungeonLocationBindingV01 binding,
        ArenaProceduralDungeonLocationBindingRegistryV01 bindingRegistry,
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        ArenaProceduralDungeonFourLevelOverrideStateV01? overrideState = null)
    {
        bindingRegistry.Validate();
        sourceCatalog.Validate();
        var state = overrideState ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
        state.Validate();
        // Single throws if the registry holds no binding with this id, location and map, or more
        // than one.
        var selected = bindingRegistry.Bindings.Single(value =>
            value.BindingId == binding.BindingId &&
            value.LocationId == binding.LocationId &&
            value.DestinationMapId == binding.DestinationMapId);
        // A caller's binding that matches on ids but differs elsewhere, such as carrying a
        // different seed, fails this comparison and is rejected.
        if (selected != binding)
        {
            throw new InvalidDataException("Procedural-dungeon binding is not byte-for-byte owned by the selected registry.");
        }
        var baseSource = sourceCatalog.Records.Single(value =>
            value.SourceRecordId == binding.BaseSourceRecordId &&
            string.Equals(value.MifName, ProceduralBaseMifName, StringComparison.OrdinalIgnoreCase));
        var templateSource = sourceCatalog.Records.Single(value =>
            value.SourceRecordId == binding.TemplateSourceRecordId &&
            string.Equals(value.MifName, ProceduralTemplateMifName, StringComparison.OrdinalIgnoreCase));
        var info = templateSource.InfSources.Single(value =>
            string.Equals(value.Filename, ProceduralInfoName, StringComparison.OrdinalIgnoreCase));
        if (baseSource.MifSha256 != bindingRegistry.BaseMifSha256 ||
            templateSource.MifSha256 != bindingRegistry.TemplateMifSha256 ||
            info.Sha256 != bindingRegistry.InfoSha256)
        {
            throw new InvalidDataException("Procedural-dungeon binding source hashes do not match the selected catalog.");
        }
        // The override and authority string are resolved exactly as in
        // BuildProceduralDungeonProductionCatalog, so a request and a catalog built from the same
        // state agree on forceFourLevels.
        bool forceFourLevels = ResolveFourLevelOverride(binding, state);
        return new ArenaRandomDungeonCompositionRequestV01(
            "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01",
            binding.DestinationMapId,
            binding.LocationId,
            binding.ArrivalAnchorId,
            baseSource.MifName,
            baseSource.MifSha256,
            templateSource.MifName,
            templateSource.MifSha256,
            info.Filename,
            info.Sha256,
            binding.InitialRngState,
            binding.HasSecondBlockRow,
            forceFourLevels,
            forceFourLevels
                ? "ACD.UNPACKED.EXE:3294:0EE1-0F10:SPECIAL_SOURCE_COORDINATE_MATCH"
                : "NOT_APPLICABLE");
    }

    /// <summary>
    /// Derives the 32-bit generator seed. It packs worldY into the high 16 bits and worldX into the
    /// low 16, replaces the low byte with worldX's low byte plus the province index (wrapping mod
    /// 256), rotates left by 5 and inverts every bit. Example: province 2, worldX 0x0123, worldY
    /// 0x0045 packs to 0x00450123, becomes 0x00450125, rotates to 0x08A024A0 and inverts to
    /// 0xF75FDB5F. Province outside 0–8 or a coordinate outside 0–65535 throws.
    /// </summary>
    public static uint ComputeProceduralDungeonSeed(
        int provinceIndex, int worldX, int worldY)
    {
        if (provinceIndex is < 0 or >= 9 ||
            worldX is < 0 or > ushort.MaxValue ||
            worldY is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(provinceIndex),
                "Procedural-dungeon seed input is outside the source domain.");
        }
        uint packed = ((uint)(ushort)worldY << 16) | (ushort)worldX;
        // The byte sum wraps without carrying into bit 8: worldX 0x00FE with province 3 gives a
        // low byte of 0x01, and the byte above it stays 0x00.
        byte adjustedLowByte = unchecked((byte)((byte)worldX + provinceIndex));
        packed = (packed & 0xffffff00u) | adjustedLowByte;
        return uint.RotateLeft(packed, 5) ^ 0xffffffffu;
    }

    /// <summary>
    /// Returns true when any key in the validated state has this binding's province index and
    /// source slot; every other binding field is ignored.
    /// </summary>
    public static bool ResolveFourLevelOverride(
        ArenaProceduralDungeonLocationBindingV01 binding,
        ArenaProceduralDungeonFourLevelOverrideStateV01 state)
    {
        state.Validate();
        return state.Keys.Any(value =>
            value.ProvinceIndex == binding.ProvinceIndex &&
            value.SourceSlot == binding.SourceSlot);
    }

    /// <summary>
    /// Any CRLF the serializer emits becomes LF, and one trailing LF is appended, so the written
    /// text does not depend on the platform's newline.
    /// </summary>
    public static string SerializeCanonical<T>(T value)
        => JsonSerializer.Serialize(value, JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

    /// <summary>
    /// Validates before touching the file system, so an invalid registry is not written. The target
    /// directory is created if needed, and an existing file is overwritten.
    /// </summary>
    public static void WriteBindingRegistry(
        ArenaFixedStoryLocationBindingRegistryV01 registry, string path)
    {
        registry.Validate();
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, SerializeCanonical(registry));
    }

    /// <summary>
    /// Follows the same validate, create-directory and overwrite steps as WriteBindingRegistry, for
    /// the procedural registry.
    /// </summary>
    public static void WriteProceduralBindingRegistry(
        ArenaProceduralDungeonLocationBindingRegistryV01 registry, string path)
    {
        registry.Validate();
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, SerializeCanonical(registry));
    }

    /// <summary>
    /// Decodes DISKS.BAK as ASCII and normalizes CRLF to LF so the pattern's line anchors apply. It
    /// then maps each uppercase alias, such as CRYPT.MIF, to its eight-digit MIF name and its
    /// 1-based line number. A repeated alias, or any total other than sixteen, throws.
    /// </summary>
    private static IReadOnlyDictionary<string, DisksAliasV01> ParseDisksAliases(byte[] source)
    {
        string text = Encoding.ASCII.GetString(source).Replace("\r\n", "\n", StringComparison.Ordinal);
        var result = new Dictionary<string, DisksAliasV01>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in DisksCopyPattern.Matches(text))
        {
            // Upper-casing gives stored alias names the same casing as ExpectedBindings, so
            // crypt.mif and CRYPT.MIF both become CRYPT.MIF and collide as duplicates.
            string aliasName = match.Groups["alias"].Value.ToUpperInvariant() + ".MIF";
            string numericName = match.Groups["numeric"].Value + ".MIF";
            int lineNumber = 1;
            for (int i = 0; i < match.Index; i++) if (text[i] == '\n') lineNumber++;
            if (!result.TryAdd(aliasName, new DisksAliasV01(numericName, aliasName, lineNumber)))
            {
                throw new InvalidDataException("DISKS.BAK contains a duplicate fixed-story alias: " + aliasName);
            }
        }
        if (result.Count != FixedStoryCount)
        {
            throw new InvalidDataException(
                $"DISKS.BAK fixed-story alias denominator mismatch: {result.Count}:{FixedStoryCount}");
        }
        return result;
    }

    private static string RebaseOwnedId(string value, string priorMapId, string destinationMapId)
        => value.Length == 0 ? value
            : value.StartsWith(priorMapId + ":", StringComparison.Ordinal)
                ? destinationMapId + value[priorMapId.Length..]
                : throw new InvalidDataException("Source descriptor owns an invalid player-start identity: " + value);

    private sealed record ExpectedBindingV01(
        string SemanticMifName,
        int ProvinceIndex,
        int SourceSlot,
        string SourceName);

    /// <summary>
    /// One parsed DISKS.BAK copy line. LineNumber is 1-based within the LF-normalized text and ends
    /// up in each fixed-story binding's evidence string.
    /// </summary>
    private sealed record DisksAliasV01(
        string NumericMifName,
        string SemanticMifName,
        int LineNumber);
}
