/*
 * Turns the world location registry, the terrain climate map and the map source catalog into a
 * settlement catalog, then into production map records. BuildCatalog checks the identity of
 * GLOBAL.BSA, CITYDATA.65 and TERRAIN.IMG and calls BuildPlan once for each active slot. BuildPlan
 * picks a base map, fills a macro grid of interior building kinds and adds an environment and
 * distant-land profile. Both the grid and the distant land come from a small multiplicative RNG
 * whose draw order fixes every result. BuildProductionMapCatalog later needs the same source
 * catalog, matched by GLOBAL.BSA hash, to turn each plan into a map source record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public static class ArenaSettlementLocationCompilerV01
{
    /// <summary>
    /// Identifier and schema strings stamped into every catalog, plan and production record, so
    /// output can be matched to the compiler that built it.
    /// </summary>
    public const string CompilerId = "ARENA_SETTLEMENT_LOCATION_COMPILER_V03";
    public const string ProductionCatalogBuilderId = "ARENA_SETTLEMENT_PRODUCTION_MAP_CATALOG_BUILDER_V03";
    public const string CatalogSchema = "ARENA_SETTLEMENT_LOCATION_CATALOG_V03";
    public const string PlanSchema = "ARENA_SETTLEMENT_LOCATION_PLAN_V03";
    /// <summary>
    /// Expected lowercase SHA-256 hex digests; the terrain digest is enforced in BuildCatalog and
    /// the executable digest is only recorded as an authority in each plan.
    /// </summary>
    public const string TerrainSha256 = "b18766ac8cc242afb180b2360c206d70d532e4fbd02837311ab0be42e79d532f";
    public const string ArenaExecutableSha256 = "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const string CompositeExteriorGeometryPolicy = "SOURCE_BASE_PLUS_20X20_DETAIL_LAYER_COMPOSITION_EXACT";
    public const string BaseGeometryDisposition = "SOURCE_BASE_RESERVED_NO_DETAIL_OVERLAY";
    public const string DetailGeometryDisposition = "SOURCE_DETAIL_MIF_20X20_LAYER_OVERLAY";
    /// <summary>
    /// Written unchanged into every distant-land card and volcano record.
    /// </summary>
    public const int DistantLandRadiusArenaUnits = 20000;
    public const int MorrowindVolcanoFrameRate = 18;
    public const string DistantLandTransparencyMode = "INDEX_0_BINARY_CUTOUT";
    public const string DistantLandGeneratorIsolationPolicy = "ORIGINAL_SKY_RNG_CALLER_STATE_SAVED_AND_RESTORED";
    public const string DistantLandPlacementPolicy = "CAMERA_RELATIVE_HORIZON_PRESERVE_ANGLE_AND_SOURCE_PIXEL_ANGULAR_SIZE";

    /// <summary>
    /// Indented snake_case output used by SerializeCanonical; changing either setting changes every
    /// serialized catalog.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Selector bytes (province index in the top three bits, slot in the low five) that switch
    /// ResolveBaseFamily to its second family for the same location class.
    /// </summary>
    private static readonly HashSet<byte> SpecialSelectors = new()
    {
        0, 1, 2, 4, 6, 16, 17, 23, 32, 33, 34, 35, 36, 41, 45, 57,
        64, 65, 66, 96, 98, 99, 100, 102, 122, 123, 124, 125, 126, 127,
        128, 129, 133, 134, 140, 141, 143, 148, 150, 154, 156, 157, 158,
        162, 164, 166, 167, 170, 176, 193, 194, 196, 223, 225, 228, 230, 231, 254
    };

    /// <summary>
    /// Compositor origin pairs, indexed by base variant minus one; each array has exactly as many
    /// entries as the variant count ResolveBaseFamily pairs it with (5, 3, 5, 2, 5, 2).
    /// </summary>
    private static readonly (byte VOffset, byte UOffset)[] CityPairs =
    {
        (4, 4), (5, 1), (2, 4), (3, 3), (2, 4)
    };

    private static readonly (byte VOffset, byte UOffset)[] CityWallPairs =
    {
        (3, 3), (3, 3), (3, 5)
    };

    private static readonly (byte VOffset, byte UOffset)[] TownPairs =
    {
        (3, 4), (3, 6), (18, 20), (4, 3), (3, 4)
    };

    private static readonly (byte VOffset, byte UOffset)[] TownWallPairs =
    {
        (3, 6), (18, 20)
    };

    private static readonly (byte VOffset, byte UOffset)[] VillagePairs =
    {
        (4, 4), (3, 3), (3, 1), (13, 13), (4, 8)
    };

    private static readonly (byte VOffset, byte UOffset)[] VillageWallPairs =
    {
        (4, 4), (13, 13)
    };

    /// <summary>
    /// Macro cell indices pre-marked as kind 1 before any random placement; row 5 is used for every
    /// special selector, otherwise the row is the base variant minus one.
    /// </summary>
    private static readonly int[][] SourceReservedCells =
    {
        Array.Empty<int>(),
        new[] { 15, 21 },
        new[] { 12, 14, 15, 17 },
        Array.Empty<int>(),
        Array.Empty<int>(),
        new[] { 29, 33, 34, 35 },
        new[] { 33, 34, 35 },
        new[] { 4, 5, 11, 17 }
    };

    /// <summary>
    /// Maps interior kinds 2 to 8 to a MIF name prefix and the modulus used for its variant draw;
    /// kind 1 has no entry because reserved cells never look it up.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, (string Family, int Maximum)> InteriorFamilies =
        new Dictionary<int, (string Family, int Maximum)>
        {
            [2] = ("EQBD", 13),
            [3] = ("MGBD", 11),
            [4] = ("NBBD", 10),
            [5] = ("TPBD", 12),
            [6] = ("TVBD", 15),
            [7] = ("TSBD", 11),
            [8] = ("BSBD", 20)
        };

    /// <summary>
    /// Verifies every input identity before reading any location, so a mismatched installation
    /// fails before any plan is built.
    /// </summary>
    public static ArenaSettlementLocationCatalogV01 BuildCatalog(
        string arenaDirectory,
        ArenaWorldLocationRegistryV02 worldRegistry,
        ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        if (worldRegistry is null) throw new ArgumentNullException(nameof(worldRegistry));
        if (sourceCatalog is null) throw new ArgumentNullException(nameof(sourceCatalog));
        // Both inputs validate themselves first, so later lookups can rely on their internal
        // consistency.
        ArenaCityData65DecoderV01.Validate(worldRegistry);
        sourceCatalog.Validate();
        // The directory is made absolute before the provider opens it, so relative paths resolve
        // against the current working directory.
        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        var global = provider.GlobalBsa ?? throw new InvalidDataException("GLOBAL.BSA is required for settlement compilation.");
        var globalSha = global.ToMetadata().Sha256.ToLowerInvariant();
        // Compared case-insensitively against the source catalog so a differently cased digest
        // still matches.
        if (!string.Equals(globalSha, sourceCatalog.GlobalBsaSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Settlement compiler GLOBAL.BSA identity does not match the map source catalog.");
        var cityData = provider.ReadAllBytes("CITYDATA.65").Bytes;
        var cityDataSha = Hashing.Sha256Hex(cityData).ToLowerInvariant();
        // CITYDATA.65 must match both the registry's recorded source digest and a fixed digest;
        // either mismatch aborts.
        if (!string.Equals(cityDataSha, worldRegistry.SourceSha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(cityDataSha, "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Settlement compiler CITYDATA.65 identity mismatch.");
        var terrain = provider.ReadAllBytes("TERRAIN.IMG").Bytes;
        var terrainSha = Hashing.Sha256Hex(terrain).ToLowerInvariant();
        // Ordinal comparison works because both sides are lowercase hex.
        if (!string.Equals(terrainSha, TerrainSha256, StringComparison.Ordinal))
            throw new InvalidDataException("Settlement compiler TERRAIN.IMG identity mismatch.");
        // Case-insensitive lookup lets generated names such as CITY3.MIF match catalog entries
        // regardless of casing; duplicate MIF names would make ToDictionary throw.
        var sourceByMif = sourceCatalog.Records.ToDictionary(value => value.MifName, StringComparer.OrdinalIgnoreCase);
        var plans = new List<ArenaSettlementLocationPlanV01>();
        var unused = new List<ArenaSettlementUnusedSlotV01>();
        // Only non-bootstrap slots 0 to 31 are compiled, ordered by province then slot, so the
        // plan and unused lists come out in a stable order.
        foreach (var location in worldRegistry.Locations.Where(value =>
                     !value.IsBootstrapLocation && value.SourceSlot is >= 0 and < 32)
                     .OrderBy(value => value.ProvinceIndex).ThenBy(value => value.SourceSlot))
        {
            // An inactive slot gets an unused-slot record instead of a plan and draws nothing from
            // any RNG.
            if (!location.Active)
            {
                unused.Add(new ArenaSettlementUnusedSlotV01(
                    location.LocationId,
                    location.DestinationMapId,
                    location.ProvinceId,
                    location.ProvinceIndex,
                    location.SourceSlot,
                    "SOURCE_UNUSED_WITH_AUTHORITY_CITYDATA_65_ZERO_RECORD"));
                continue;
            }

            // RequireProvince resolves the owning province; BuildDistantLand still rechecks that
            // index and id agree.
            plans.Add(BuildPlan(location, worldRegistry.RequireProvince(location.ProvinceId), sourceCatalog, sourceByMif, provider, terrain, cityDataSha, terrainSha));
        }

        var catalog = new ArenaSettlementLocationCatalogV01(
            CatalogSchema,
            "PASS",
            CompilerId,
            cityDataSha,
            terrainSha,
            globalSha,
            288,
            plans.Count,
            unused.Count,
            plans,
            unused);
        // The finished catalog validates itself before it is returned, so callers never receive
        // one that fails its own checks.
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Validates, then serializes with LF-only line endings and a single trailing newline, so the
    /// same catalog yields identical bytes on every platform.
    /// </summary>
    public static string SerializeCanonical(ArenaSettlementLocationCatalogV01 catalog)
    {
        catalog.Validate();
        return JsonSerializer.Serialize(catalog, JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

    /// <summary>
    /// Converts each settlement plan into a fixed-map source record and builds a new catalog that
    /// carries the same GLOBAL.BSA digest as the source catalog.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 BuildProductionMapCatalog(
        ArenaSettlementLocationCatalogV01 settlementCatalog,
        ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        if (settlementCatalog is null) throw new ArgumentNullException(nameof(settlementCatalog));
        if (sourceCatalog is null) throw new ArgumentNullException(nameof(sourceCatalog));
        settlementCatalog.Validate();
        sourceCatalog.Validate();
        // Ordinal and case-sensitive here, unlike the case-insensitive check in BuildCatalog.
        if (!string.Equals(settlementCatalog.GlobalBsaSha256, sourceCatalog.GlobalBsaSha256, StringComparison.Ordinal))
            throw new InvalidDataException("Settlement and source catalogs do not share the same GLOBAL.BSA identity.");
        var sourceByMif = sourceCatalog.Records.ToDictionary(value => value.MifName, StringComparer.OrdinalIgnoreCase);
        var records = settlementCatalog.Plans
            .OrderBy(value => value.ProvinceIndex)
            .ThenBy(value => value.SourceSlot)
            .Select(plan =>
            {
                // The plan's base MIF must still resolve to the same hash and source record id, so
                // a plan built against a different source catalog is rejected.
                if (!sourceByMif.TryGetValue(plan.BaseMifName, out var source) ||
                    source.MifSha256 != plan.BaseMifSha256 ||
                    source.SourceRecordId != plan.BaseSourceRecordId)
                    throw new InvalidDataException("Settlement base MIF does not resolve to the canonical source catalog: " + plan.MapId + ".");
                // Single needs exactly one available neutral INF entry; the neutral name always
                // ends in CN.INF, and only DCS.INF may be marked unavailable, so a built plan
                // always satisfies it.
                var neutralInf = plan.Environment.InfSources.Single(value => value.InfName == plan.Environment.NeutralInfName && value.SourceAvailable);
                // Maps the upper-case class string written by BuildPlan to a map classification;
                // any other value throws.
                var classification = plan.LocationClass switch
                {
                    "CITYSTATE" => "SETTLEMENT_CITY",
                    "TOWN" => "SETTLEMENT_TOWN",
                    "VILLAGE" => "SETTLEMENT_VILLAGE",
                    _ => throw new InvalidDataException("Unsupported settlement location class: " + plan.LocationClass + ".")
                };
                // Record ids encode province and slot with two digits each, e.g. province 2 slot 3
                // gives ARENA-SOURCE-SETTLEMENT-P02-S03; an empty source name falls back to the
                // location id, and every copied level has its info references replaced by the
                // neutral INF alone.
                return new ArenaWorldMapSourceRecordV01(
                    $"ARENA-SOURCE-SETTLEMENT-P{plan.ProvinceIndex:D2}-S{plan.SourceSlot:D2}",
                    plan.MapId,
                    plan.LocationId,
                    plan.SourceName.Length == 0 ? plan.LocationId : plan.SourceName,
                    plan.BaseMifName,
                    plan.BaseMifSha256,
                    source.SourceContainer,
                    source.ArchiveRecordIndex,
                    source.ArchiveOffset,
                    classification,
                    "FIXED_MAP",
                    "SOURCE_ACTIVE_REQUIRED",
                    "CLASSIC_ORIGINAL",
                    "V03_SETTLEMENT_DISTANT_LAND_PRESENTATION_PACKAGE",
                    "SOURCE_LOCATION_BOUND_BY_CITYDATA_65_AND_SETTLEMENT_PLAN_V03",
                    new[]
                    {
                        new ArenaNormalizedSourceExpectation(
                            neutralInf.InfName,
                            neutralInf.Sha256,
                            "SETTLEMENT_NEUTRAL_ENVIRONMENT_TABLE")
                    },
                    source.Levels.Select(level => level with { InfoReferences = new[] { neutralInf.InfName } }).ToArray(),
                    Array.Empty<ArenaNormalizedTransitionRule>(),
                    source.EntityClassification,
                    Array.Empty<ArenaNormalizedUnresolvedField>(),
                    true,
                    Array.Empty<string>(),
                    "SETTLEMENT_EXTERIOR_WORLD_ARRIVAL_BOUND_INTERIOR_TRANSITIONS_COMPILED_SEPARATELY")
                {
                    // The arrival anchor id built here is the exact form the invariant check after
                    // Validate tests for.
                    LootTableReference = "ARENA-LOOT-ZONE-0-GENERIC-V01",
                    EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.SettlementMode0(),
                    PlayerStartAnchorId = plan.MapId + ":arrival:WORLD_TRAVEL",
                    PreservePlayerStartSubcell = true,
                    AllowImplicitSingleLevelAsConcreteLocation = true
                };
            })
            .ToArray();
        // Total and active counts are both the record count, the inactive count is zero and the
        // family count is the number of distinct map families.
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01",
            "PASS",
            ProductionCatalogBuilderId,
            sourceCatalog.GlobalBsaSha256,
            records.Length,
            records.Length,
            0,
            records.Select(value => value.MapFamily).Distinct(StringComparer.Ordinal).Count(),
            records);
        catalog.Validate();
        // Guards that no plan was dropped and that every record kept the world-travel arrival
        // anchor.
        if (records.Length != settlementCatalog.ActivePlanCount ||
            records.Any(record => record.PlayerStartAnchorId != record.MapId + ":arrival:WORLD_TRAVEL"))
            throw new InvalidDataException("Settlement production-map catalog failed its location and arrival denominator invariant.");
        return catalog;
    }

    /// <summary>
    /// Uses one RNG seeded from world coordinates for the whole macro grid, so the order of draws
    /// below determines every kind, letter and variant; reordering any draw changes all later
    /// cells.
    /// </summary>
    private static ArenaSettlementLocationPlanV01 BuildPlan(
        ArenaWorldLocationDefinitionV02 location,
        ArenaProvinceDefinitionV01 province,
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        IReadOnlyDictionary<string, ArenaWorldMapSourceRecordV01> sourcesByMif,
        ArenaFileProvider provider,
        byte[] terrain,
        string cityDataSha,
        string terrainSha)
    {
        // Province index fills the top three bits and the slot the low five, e.g. province 2, slot
        // 3 gives 64 | 3 = 67.
        var selector = (byte)((location.ProvinceIndex << 5) | location.SourceSlot);
        var special = SpecialSelectors.Contains(selector);
        // Special selectors choose the second family; the tuple also gives the grid side length
        // and the origin pair table.
        var (familyPrefix, variantCount, macroSize, pairs) = ResolveBaseFamily(location.LocationClass, special);
        // Selector modulo variant count picks a 1-based variant, e.g. selector 67 for a city-state
        // gives 67 % 5 + 1 = 3, so CITY3.MIF.
        var baseVariant = (selector % variantCount) + 1;
        var baseMif = $"{familyPrefix}{baseVariant}.MIF";
        var baseRecord = RequireMif(sourcesByMif, baseMif);
        // Special selectors always use reserved row 5; otherwise the row is variant minus one,
        // e.g. variant 3 reserves cells 12, 14, 15 and 17.
        var sourceReservedRow = special ? 5 : baseVariant - 1;
        var sourceReserved = SourceReservedCells[sourceReservedRow].ToArray();
        // WorldX fills the upper 16 bits and WorldY the lower 16, e.g. (100, 50) gives 0x00640032.
        var seed = (uint)((location.WorldX << 16) | (ushort)location.WorldY);
        var rng = new ArenaSettlementSourceRngV01(seed);
        var cellCount = macroSize * macroSize;
        var kinds = new int[cellCount];
        // Indices beyond the grid are dropped, so row 5 reserves nothing in 5x5 and 4x4 grids and
        // all four cells in a 6x6 grid.
        foreach (var index in sourceReserved.Where(index => index < cellCount)) kinds[index] = 1;
        // Kinds 2 to 7 are each placed exactly once before any weighted fill, so kinds 3 and 7
        // appear in every grid exactly once.
        for (var kind = 2; kind <= 7; kind++)
        {
            int selected;
            // Rejection sampling: draws repeat until a still-empty cell is hit, and each retry
            // consumes a draw.
            do selected = rng.Next() % cellCount;
            while (kinds[selected] != 0);
            kinds[selected] = kind;
        }

        // Fills every remaining empty cell; each placement first draws the kind, then the cell.
        while (kinds.Any(value => value == 0))
        {
            var draw = rng.Next();
            // Thresholds split the 16-bit draw range: 29492 of 65536 values give kind 8 (about
            // 45%), 13107 give 6, 9830 give 2, 6554 give 5 and the last 6553 give 4.
            var kind = draw switch
            {
                <= 29_491 => 8,
                <= 42_598 => 6,
                <= 52_428 => 2,
                <= 58_982 => 5,
                _ => 4
            };
            int selected;
            do selected = rng.Next() % cellCount;
            while (kinds[selected] != 0);
            kinds[selected] = kind;
        }

        // Cells are bound in index order, which fixes the order of the letter and variant draws.
        var bindings = new List<ArenaSettlementMacroCellBindingV01>(cellCount);
        for (var index = 0; index < cellCount; index++)
        {
            var kind = kinds[index];
            // Row-major layout, e.g. index 14 in a 6x6 grid is x 2, y 2, and its id ends in
            // :02:02.
            var x = index % macroSize;
            var y = index / macroSize;
            var cellId = $"{location.DestinationMapId}:interior:macro:{y:D2}:{x:D2}";
            // Reserved cells get empty MIF fields and a null variant and consume no RNG draws.
            if (kind == 1)
            {
                bindings.Add(new ArenaSettlementMacroCellBindingV01(
                    cellId,
                    index,
                    x,
                    y,
                    kind,
                    "SOURCE_BASE_RESERVED",
                    "",
                    "",
                    "",
                    "",
                    "",
                    null,
                    "",
                    "SOURCE_BASE_RESERVED",
                    BaseGeometryDisposition));
                continue;
            }

            // The letter comes from the low two bits of one draw (A to D) and the variant from the
            // next draw.
            var (prefix, categoryMax) = InteriorFamilies[kind];
            var letter = (char)('A' + (rng.Next() & 3));
            var variant = rng.Next() % categoryMax;
            // A zero residue is lifted to 1, so variants run from 1 to maximum minus one and
            // variant 1 covers two residues, e.g. EQBD gives 1 to 12.
            if (variant == 0) variant = 1;
            var mif = $"{prefix}{variant}{letter}.MIF";
            var record = RequireMif(sourcesByMif, mif);
            bindings.Add(new ArenaSettlementMacroCellBindingV01(
                cellId,
                index,
                x,
                y,
                kind,
                "SOURCE_CATEGORY_GRID_EXACT",
                record.MifName,
                record.MapId,
                record.SourceRecordId,
                record.MifSha256,
                prefix,
                variant,
                letter.ToString(),
                "SOURCE_BUILDING_DETAIL_GEOMETRY_AND_POPULATION_BINDING",
                DetailGeometryDisposition));
        }

        // Base variant minus one indexes the pair table, e.g. CITY3 takes (2, 4), which gives the
        // packed offset 2 * 2 + 4 * 256 = 1028.
        var compositorPair = pairs[baseVariant - 1];
        var originV = compositorPair.VOffset;
        var originU = compositorPair.UOffset;
        // Environment is built first because the distant-land family depends on its climate class;
        // neither uses the grid RNG, whose final state and draw count are recorded in the plan.
        var environment = BuildEnvironment(location, provider, terrain);
        var distantLand = BuildDistantLand(location, province, environment);
        return new ArenaSettlementLocationPlanV01(
            PlanSchema,
            "PASS",
            CompilerId,
            location.LocationId,
            location.DestinationMapId,
            location.ProvinceId,
            location.ProvinceIndex,
            location.SourceSlot,
            location.SourceName,
            location.LocationClass.ToString().ToUpperInvariant(),
            location.WorldX,
            location.WorldY,
            location.AuthoredFlags,
            selector,
            special,
            baseRecord.MifName,
            baseRecord.MapId,
            baseRecord.SourceRecordId,
            baseRecord.MifSha256,
            baseVariant,
            macroSize,
            new ArenaSettlementSourcePairV01(originV, originU, "EXACT_SETTLEMENT_COMPOSITOR_ORIGIN_X_Y_BYTES"),
            originV,
            originU,
            originV * 2 + originU * 256,
            sourceReservedRow,
            sourceReserved,
            kinds,
            bindings,
            seed,
            rng.State,
            rng.DrawCount,
            "LOCAL_LOCATION_RNG_CALLER_STATE_RESTORED_BY_ORIGINAL_COMPOSER",
            CompositeExteriorGeometryPolicy,
            environment,
            distantLand,
            new[]
            {
                new ArenaSettlementSourceAuthorityV01("CITYDATA.65", cityDataSha, "LOCATION_NAME_COORDINATES_FLAGS_AND_SEED"),
                new ArenaSettlementSourceAuthorityV01("TERRAIN.IMG", terrainSha, "CLIMATE_CLASS_LOOKUP"),
                new ArenaSettlementSourceAuthorityV01("GLOBAL.BSA#" + baseRecord.MifName, baseRecord.MifSha256, "SETTLEMENT_BASE_GEOMETRY_SOURCE"),
                new ArenaSettlementSourceAuthorityV01("ACD.UNPACKED.EXE", ArenaExecutableSha256, "SETTLEMENT_SELECTOR_ORIGIN_BASE_PLUS_DETAIL_COMPOSITOR_AND_DISTANT_LAND_FUN_2194_3B84_3183_FUN_3000_31F9_32FA_954A"),
                new ArenaSettlementSourceAuthorityV01("ARENA_WORLD_MAP_SOURCE_CATALOG_V01", sourceCatalog.GlobalBsaSha256, "SOURCE_TEMPLATE_IDENTITY_CROSSWALK")
            });
    }

    /// <summary>
    /// Uses its own RNG seeded from continental coordinates, so card draws never disturb the macro
    /// grid sequence.
    /// </summary>
    private static ArenaSettlementDistantLandProfileV01 BuildDistantLand(
        ArenaWorldLocationDefinitionV02 location,
        ArenaProvinceDefinitionV01 province,
        ArenaSettlementEnvironmentProfileV01 environment)
    {
        // The province supplies the continental scaling, so a mismatched province would place the
        // location wrongly.
        if (province.ProvinceIndex != location.ProvinceIndex || province.ProvinceId != location.ProvinceId)
            throw new InvalidDataException("Settlement province ownership mismatch: " + location.LocationId + ".");
        // Local coordinates span 320 by 200 and are scaled into the province's continental
        // rectangle.
        var continentalX = ConvertToContinental(location.WorldX, province.ContinentalWidth, 320, province.ContinentalX);
        var continentalY = ConvertToContinental(location.WorldY, province.ContinentalHeight, 200, province.ContinentalY);
        // Low 16 bits are continental Y times the province index; high 16 bits are the low byte of
        // continental X times the province index, each masked to 16 bits.
        var generatorSeed = (uint)((continentalY * location.ProvinceIndex) & 0xFFFF) |
            ((uint)(((continentalX & 0xFF) * location.ProvinceIndex) & 0xFFFF) << 16);
        var rng = new ArenaSettlementSourceRngV01(generatorSeed);
        // Two low bits of the first draw give between 2 and 5 cards.
        var provinceCount = (rng.Next() & 3) + 2;
        // Climate classes 1 and 4 use mountain cards, 3 and 5 desert cards, and every other class
        // temperate cards.
        var (family, maximum) = environment.ClimateClass switch
        {
            1 or 4 => ("MOUNT", 11),
            3 or 5 => ("DESERT", 4),
            _ => ("TEMPERATE", 10)
        };
        var cards = Enumerable.Range(0, provinceCount).Select(index =>
        {
            var modulo = rng.Next() % maximum;
            // Here a zero residue maps to the maximum, so card variants run from 1 to maximum,
            // unlike the interior variant rule.
            var variant = modulo == 0 ? maximum : modulo;
            var mesh = family switch
            {
                "MOUNT" => $"MOUNT{variant:D3}.IMG#frame:0",
                "DESERT" => $"DESERT{variant}.IMG#frame:0",
                _ => $"TEMP{variant:D2}.IMG#frame:0"
            };
            // Low nine bits give a phase from 0 to 511, the same range ExactAngle512 returns.
            var phase = rng.Next() & 511;
            return new ArenaSettlementDistantLandCardV01(
                index,
                mesh,
                phase,
                DistantLandRadiusArenaUnits,
                DistantLandTransparencyMode,
                "ACD_UNPACKED_EXE_FUN_3000_31F9_32FA_EXACT");
        }).ToArray();
        ArenaSettlementDistantLandVolcanoV01? volcano = null;
        // Only province 3 gets a volcano; it adds no RNG draws.
        if (location.ProvinceIndex == 3)
        {
            var deltaX = Math.Abs(132 - continentalX);
            var deltaY = Math.Abs(52 - continentalY);
            // Larger axis delta plus a quarter of the smaller, e.g. continental (200, 100) gives
            // deltas 68 and 48, so 68 + 12 = 80.
            var distance = Math.Max(deltaX, deltaY) + (Math.Min(deltaX, deltaY) / 4);
            var nearVanilla = distance < 150;
            // Below 150 the animated seven-frame DFA is used at the fixed frame rate; otherwise a
            // single static image with frame rate 0.
            var frames = nearVanilla
                ? Enumerable.Range(0, 7).Select(index => (string)$"VOLCANO2.DFA#frame:{index}").ToArray()
                : new[] { "VOLCANO3.IMG#frame:0" };
            volcano = new ArenaSettlementDistantLandVolcanoV01(
                nearVanilla ? "VOLCANO2.DFA" : "VOLCANO3.IMG",
                frames,
                ExactAngle512(continentalX, continentalY, 132, 52),
                DistantLandRadiusArenaUnits,
                distance,
                nearVanilla ? MorrowindVolcanoFrameRate : 0,
                "ACD_UNPACKED_EXE_FUN_3000_954A_AND_FUN_1000_E06A_E084_EXACT");
        }

        // Records the generator's final state and draw count alongside the cards so consumers can
        // check the replay.
        return new ArenaSettlementDistantLandProfileV01(
            $"ARENA-SETTLEMENT-DISTANT-LAND-P{location.ProvinceIndex:D2}-S{location.SourceSlot:D2}",
            continentalX,
            continentalY,
            generatorSeed,
            family,
            cards.Length,
            cards,
            volcano,
            rng.State,
            rng.DrawCount,
            DistantLandGeneratorIsolationPolicy,
            DistantLandPlacementPolicy,
            DistantLandTransparencyMode,
            "ACD_UNPACKED_EXE_212423C1_FUN_2194_3B84_3183_FUN_3000_31F9_32FA_954A");
    }

    /// <summary>
    /// Integer scaling through a percentage, e.g. extent 160, denominator 320 gives scale 50, so
    /// local 100 becomes 50 plus origin; fractional parts are truncated at each division.
    /// </summary>
    private static int ConvertToContinental(int local, int extent, int denominator, int origin)
    {
        var scale = extent * 100 / denominator;
        return ((local * scale) / 100) + origin;
    }

    /// <summary>
    /// Returns a direction from 0 to 511 toward the target, built from one octant ratio folded by
    /// quadrant.
    /// </summary>
    public static int ExactAngle512(int currentX, int currentY, int targetX, int targetY)
    {
        // Y is reversed relative to X, so a larger current Y counts as a negative delta.
        var deltaX = currentX - targetX;
        var deltaY = targetY - currentY;
        var quadrant = 0;
        if (deltaX < 0) { quadrant |= 1; deltaX = -deltaX; }
        if (deltaY < 0) { quadrant |= 2; deltaY = -deltaY; }
        // The first octant yields 0 to 64 and the second 64 to 127; Max(…, 1) avoids division by
        // zero when both deltas are zero, which returns 0.
        var raw = deltaX <= deltaY
            ? deltaX * 64 / Math.Max(deltaY, 1)
            : 127 - (deltaY * 64 / Math.Max(deltaX, 1));
        // Folds into 128 to 255 and then 256 to 511; e.g. from (200, 100) to (132, 52): raw 127 -
        // 3072 / 68 = 82, then 255 - 82 = 173.
        if ((quadrant & 2) != 0) raw = 255 - raw;
        if ((quadrant & 1) != 0) raw = 511 - raw;
        return raw & 511;
    }

    /// <summary>
    /// Reads the climate byte under the location from TERRAIN.IMG and resolves the four N, R, S and
    /// W INF tables for its climate group.
    /// </summary>
    private static ArenaSettlementEnvironmentProfileV01 BuildEnvironment(
        ArenaWorldLocationDefinitionV02 location,
        ArenaFileProvider provider,
        byte[] terrain)
    {
        // The 12-byte header holds signed X and Y origins at 0 and 2 and unsigned width and height
        // at 4 and 6; bytes 8 to 11 are not read.
        if (terrain.Length < 12) throw new InvalidDataException("TERRAIN.IMG header is truncated.");
        var originX = ReadI16(terrain, 0);
        var originY = ReadI16(terrain, 2);
        var width = ReadU16(terrain, 4);
        var height = ReadU16(terrain, 6);
        // Payload must be exactly one byte per cell, stored row-major after the header.
        if (terrain.Length != 12 + width * height)
            throw new InvalidDataException("TERRAIN.IMG dimensions do not match the source payload.");
        // Same percentage scaling as ConvertToContinental, from the 320 by 200 local range into
        // the terrain grid.
        var terrainX = ((location.WorldX * (width * 100 / 320)) / 100) + originX;
        var terrainY = ((location.WorldY * (height * 100 / 200)) / 100) + originY;
        if (terrainX < 0 || terrainY < 0 || terrainX >= width || terrainY >= height)
            throw new InvalidDataException("Settlement terrain coordinate is outside TERRAIN.IMG: " + location.LocationId + ".");
        var climateByte = terrain[12 + (terrainY * width) + terrainX];
        // Only these seven bytes are accepted; any other byte throws with its hex value and
        // position.
        var climateClass = climateByte switch
        {
            0xFE => 0,
            0xF9 => 1,
            0xFB => 2,
            0xFD => 3,
            0xFA => 4,
            0xFC => 5,
            0xF8 => 6,
            _ => throw new InvalidDataException($"Unknown TERRAIN.IMG climate byte 0x{climateByte:X2} at {terrainX},{terrainY}.")
        };
        // Groups M (classes 1, 4), D (3, 5) and T (all others) form INF names such as TCN.INF and
        // TCW.INF.
        var group = climateClass is 1 or 4 ? "M" : climateClass is 3 or 5 ? "D" : "T";
        var infSources = new[] { "N", "R", "S", "W" }
            .Select(suffix =>
            {
                var name = group + "C" + suffix + ".INF";
                // A present member is hashed; DCS.INF alone may be absent and is then recorded
                // with an empty hash and marked unavailable, while any other missing name throws.
                if (provider.TryReadAllBytes(name, out var blob))
                    return new ArenaSettlementInfSourceV01(
                        name,
                        Hashing.Sha256Hex(blob.Bytes).ToLowerInvariant(),
                        suffix,
                        true,
                        "SOURCE_ARCHIVE_MEMBER_PRESENT");
                if (name == "DCS.INF")
                    return new ArenaSettlementInfSourceV01(
                        name,
                        "",
                        suffix,
                        false,
                        "LOGICAL_EXECUTABLE_TABLE_ENTRY_SOURCE_ARCHIVE_MEMBER_ABSENT");
                throw new FileNotFoundException("Required settlement environment INF is absent from the source installation.", name);
            })
            .ToArray();
        // Province times four plus a quadrant bit for each axis, e.g. province 2 at (200, 50)
        // gives 8 + 1 + 0 = 9.
        var infIndex = (location.ProvinceIndex * 4) + (location.WorldX >= 160 ? 1 : 0) + (location.WorldY >= 100 ? 2 : 0);
        // The trailing boolean is set only for climate class 3.
        return new ArenaSettlementEnvironmentProfileV01(
            "ARENA-SETTLEMENT-ENV-" + group + "C",
            infIndex,
            terrainX,
            terrainY,
            climateByte,
            climateClass,
            group,
            group + "CN.INF",
            infSources,
            climateClass == 3,
            "TERRAIN_IMG_HEADER_SCALED_COORDINATE_AND_EXACT_INDEX_BYTE",
            "ACD_CITY_INF_POINTER_TABLE_N_R_S_W_CLIMATE3_S_TO_W_REMAP_DCS_LOGICAL_ENTRY_ABSENT_FROM_VERIFIED_STEAM_GLOBAL_BSA_NO_GUESSED_SUBSTITUTION");
    }

    /// <summary>
    /// Maps class and special flag to MIF prefix, variant count, grid side length and origin table;
    /// non-settlement classes throw.
    /// </summary>
    private static (string Prefix, int VariantCount, int MacroSize, (byte VOffset, byte UOffset)[] Pairs)
        ResolveBaseFamily(ArenaWorldLocationClassV02 locationClass, bool special) => (locationClass, special) switch
        {
            (ArenaWorldLocationClassV02.CityState, false) => ("CITY", 5, 6, CityPairs),
            (ArenaWorldLocationClassV02.CityState, true) => ("CITYW", 3, 6, CityWallPairs),
            (ArenaWorldLocationClassV02.Town, false) => ("TOWN", 5, 5, TownPairs),
            (ArenaWorldLocationClassV02.Town, true) => ("TOWNW", 2, 5, TownWallPairs),
            (ArenaWorldLocationClassV02.Village, false) => ("VILLAGE", 5, 4, VillagePairs),
            (ArenaWorldLocationClassV02.Village, true) => ("VILLAGW", 2, 4, VillageWallPairs),
            _ => throw new InvalidDataException($"Location class {locationClass} is not a settlement class.")
        };

    /// <summary>
    /// Throws when a generated MIF name has no entry in the source catalog.
    /// </summary>
    private static ArenaWorldMapSourceRecordV01 RequireMif(
        IReadOnlyDictionary<string, ArenaWorldMapSourceRecordV01> records,
        string mifName)
    {
        if (!records.TryGetValue(mifName, out var record))
            throw new InvalidDataException("Settlement source MIF is missing from the canonical map catalog: " + mifName + ".");
        return record;
    }

    /// <summary>
    /// Little-endian 16-bit read; the signed form reinterprets the same two bytes.
    /// </summary>
    private static int ReadU16(byte[] source, int offset) => source[offset] | (source[offset + 1] << 8);
    private static int ReadI16(byte[] source, int offset) => unchecked((short)ReadU16(source, offset));

    /// <summary>
    /// Multiplies the 32-bit state by 0x006D002D modulo 2^32 on every draw and returns the new
    /// upper 16 bits; with no additive step, the seed fixes the whole sequence.
    /// </summary>
    private sealed class ArenaSettlementSourceRngV01
    {
        public uint State { get; private set; }
        public int DrawCount { get; private set; }
        public ArenaSettlementSourceRngV01(uint seed) => State = seed;

        /// <summary>
        /// Seed 1 gives product 45, new high 109, so the call returns 109 and leaves state
        /// 0x006D002D.
        /// </summary>
        public ushort Next()
        {
            var low = unchecked((ushort)State);
            var high = unchecked((ushort)(State >> 16));
            var product = unchecked((uint)low * 45U);
            var nextLow = unchecked((ushort)product);
            // The high half collects high*45 + low*109 plus the carry of low*45; the high*109 term
            // only affects bits above 32 and is dropped.
            var nextHigh = unchecked((ushort)((high * 45) + (low * 109) + (product >> 16)));
            State = ((uint)nextHigh << 16) | nextLow;
            DrawCount++;
            return nextHigh;
        }
    }
}
