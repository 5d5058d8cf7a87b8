/*
 * Builds settlement location plans from a game installation and turns them into map-source
 * records. BuildCatalog first checks the hashes of GLOBAL.BSA, CITYDATA.65 and TERRAIN.IMG against
 * its inputs and constants. It then calls BuildPlan once for each active slot. BuildPlan picks a
 * base MIF from a selector byte and lays out a macro grid of building categories, using a
 * generator seeded from the location. It binds a detail MIF to each non-reserved cell, then adds a
 * climate profile from BuildEnvironment and horizon scenery from BuildDistantLand.
 * BuildProductionMapCatalog later converts a validated settlement catalog, together with the
 * source catalog, into world-map source records; the only shared state is the static read-only
 * tables.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public static class ArenaSettlementLocationCompilerV01
{
    /// <summary>
    /// These identifiers and schema strings are stamped into the plans and catalogs built here, so
    /// changing one changes the serialized output.
    /// </summary>
    public const string CompilerId = "ARENA_SETTLEMENT_LOCATION_COMPILER_V03";
    public const string ProductionCatalogBuilderId = "ARENA_SETTLEMENT_PRODUCTION_MAP_CATALOG_BUILDER_V03";
    public const string CatalogSchema = "ARENA_SETTLEMENT_LOCATION_CATALOG_V03";
    public const string PlanSchema = "ARENA_SETTLEMENT_LOCATION_PLAN_V03";
    /// <summary>
    /// The TERRAIN.IMG hash is lowercased and compared with this value using ordinal,
    /// case-sensitive equality, so this constant must stay in lowercase hex.
    /// </summary>
    public const string TerrainSha256 = "b18766ac8cc242afb180b2360c206d70d532e4fbd02837311ab0be42e79d532f";
    /// <summary>
    /// This value is only written into each plan's authority list; no file is hashed and compared
    /// against it here.
    /// </summary>
    public const string ArenaExecutableSha256 = "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const string CompositeExteriorGeometryPolicy = "SOURCE_BASE_PLUS_20X20_DETAIL_LAYER_COMPOSITION_EXACT";
    public const string BaseGeometryDisposition = "SOURCE_BASE_RESERVED_NO_DETAIL_OVERLAY";
    public const string DetailGeometryDisposition = "SOURCE_DETAIL_MIF_20X20_LAYER_OVERLAY";
    /// <summary>
    /// Every land card and the volcano placed by BuildDistantLand use this one radius.
    /// </summary>
    public const int DistantLandRadiusArenaUnits = 20000;
    /// <summary>
    /// This frame rate applies only when the animated volcano asset is chosen; the static image
    /// gets a frame rate of 0.
    /// </summary>
    public const int MorrowindVolcanoFrameRate = 18;
    public const string DistantLandTransparencyMode = "INDEX_0_BINARY_CUTOUT";
    public const string DistantLandGeneratorIsolationPolicy = "ORIGINAL_SKY_RNG_CALLER_STATE_SAVED_AND_RESTORED";
    public const string DistantLandPlacementPolicy = "CAMERA_RELATIVE_HORIZON_PRESERVE_ANGLE_AND_SOURCE_PIXEL_ANGULAR_SIZE";
    /// <summary>
    /// Snake-case property names and indented output fix the JSON layout that SerializeCanonical
    /// emits.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
    /// <summary>
    /// A selector byte found in this set switches BuildPlan to the walled base family and to
    /// reserved-cell row 5.
    /// </summary>
    private static readonly HashSet<byte> SpecialSelectors = new HashSet<byte>
    {
        0, 1, 2, 4, 6, 16, 17, 23, 32, 33, 34, 35, 36, 41, 45, 57, 64, 65, 66,
        96, 98, 99, 100, 102, 122, 123, 124, 125, 126, 127, 128, 129, 133, 134,
        140, 141, 143, 148, 150, 154, 156, 157, 158, 162, 164, 166, 167, 170,
        176, 193, 194, 196, 223, 225, 228, 230, 231,
        254
    };
    /// <summary>
    /// Each row lists the macro-cell indices labelled 1 (reserved) before random labelling starts.
    /// Non-special plans use row baseSlot-1 and special plans use row 5. Indices at or beyond the
    /// grid's cell count are ignored.
    /// </summary>
    private static readonly int[][] SourceReservedCells =
    [
        [],
        [15, 21],
        [12, 14, 15, 17],
        [],
        [],
        [29, 33, 34, 35],
        [33, 34, 35],
        [4, 5, 11, 17]
    ];
    /// <summary>
    /// The keys are exactly the labels 2 to 8 that BuildPlan can give a non-reserved cell, so every
    /// lookup finds an entry. Count bounds the detail slot drawn for that category.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, (string Family, int Count)> InteriorFamilies =
        new Dictionary<int, (string Family, int Count)>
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
    /// Each pair array has as many entries as its family's Count in ResolveBaseFamily, so indexing
    /// with baseSlot-1 stays in range.
    /// </summary>
    private static readonly (byte OriginX, byte OriginY)[] CityPairs =
    [
        (4, 4), (5, 1), (2, 4), (3, 3), (2, 4)
    ];
    private static readonly (byte OriginX, byte OriginY)[] CityWallPairs =
    [
        (3, 3), (3, 3), (3, 5)
    ];
    private static readonly (byte OriginX, byte OriginY)[] TownPairs =
    [
        (3, 4), (3, 6), (18, 20), (4, 3), (3, 4)
    ];
    private static readonly (byte OriginX, byte OriginY)[] TownWallPairs =
    [
        (3, 6), (18, 20)
    ];
    private static readonly (byte OriginX, byte OriginY)[] VillagePairs =
    [
        (4, 4), (3, 3), (3, 1), (13, 13), (4, 8)
    ];
    private static readonly (byte OriginX, byte OriginY)[] VillageWallPairs =
    [
        (4, 4), (13, 13)
    ];

    /// <summary>
    /// Next multiplies the 32-bit state by 0x006D002D modulo 2^32, computed in 16-bit halves, and
    /// returns the new high half. Example: seed 1 gives state 0x006D002D and returns 109. A zero
    /// seed stays zero, so every draw returns 0.
    /// </summary>
    private sealed class ArenaSettlementSourceRngV01
    {
        public uint State { get; private set; }

        /// <summary>
        /// DrawCount is counted so a plan can record how many draws its layout consumed, next to
        /// the final State.
        /// </summary>
        public int DrawCount { get; private set; }

        public ArenaSettlementSourceRngV01(uint seed)
        {
            State = seed;
        }

        public ushort Next()
        {
            var low = unchecked((ushort)State);
            var high = unchecked((ushort)(State >> 16));
            // low*45 fits in 32 bits; its upper 16 bits are the carry into the high word.
            var product = unchecked(low * 45u);
            var nextLow = unchecked((ushort)product);
            // The high word gets high*45, low*0x6d and that carry; the ushort cast drops
            // everything above bit 31 of the full product.
            var nextHigh = unchecked((ushort)((high * 45) + (low * 0x6d) + (product >> 16)));
            State = (uint)nextHigh << 16 | nextLow;
            DrawCount++;
            return nextHigh;
        }
    }

    /// <summary>
    /// Throws InvalidDataException on any identity mismatch before building anything. It emits one
    /// plan per active slot and one unused record per inactive slot, in province-then-slot order.
    /// </summary>
    public static ArenaSettlementLocationCatalogV01 BuildCatalog(
        string arenaDirectory,
        ArenaWorldLocationRegistryV02 worldRegistry,
        ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        if (worldRegistry is null) throw new ArgumentNullException(nameof(worldRegistry));
        if (sourceCatalog is null) throw new ArgumentNullException(nameof(sourceCatalog));
        ArenaCityData65DecoderV01.Validate(worldRegistry);
        sourceCatalog.Validate();

        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        // GLOBAL.BSA must be present. Its hash is lowercased so the catalog stores one canonical
        // case.
        var globalSha = (provider.GlobalBsa
            ?? throw new InvalidDataException("GLOBAL.BSA is required for settlement compilation."))
            .ToMetadata().Sha256.ToLowerInvariant();
        if (!string.Equals(globalSha, sourceCatalog.GlobalBsaSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Settlement compiler GLOBAL.BSA identity does not match the map source catalog.");
        var cityDataSha = Hashing.Sha256Hex(provider.ReadAllBytes("CITYDATA.65").Bytes).ToLowerInvariant();
        // CITYDATA.65 must match both the registry's recorded hash and a fixed expected hash, so a
        // registry built from other data is also rejected.
        if (!string.Equals(cityDataSha, worldRegistry.SourceSha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(cityDataSha, "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Settlement compiler CITYDATA.65 identity mismatch.");
        var terrainBlob = provider.ReadAllBytes("TERRAIN.IMG");
        var terrainSha = Hashing.Sha256Hex(terrainBlob.Bytes).ToLowerInvariant();
        if (!string.Equals(terrainSha, TerrainSha256, StringComparison.Ordinal))
            throw new InvalidDataException("Settlement compiler TERRAIN.IMG identity mismatch.");

        // Case-insensitive keys let BuildPlan find generated names such as CITY5.MIF whatever case
        // the records use. ToDictionary throws on a duplicate MIF name.
        var sourcesByMif = sourceCatalog.Records.ToDictionary(
            static value => value.MifName,
            StringComparer.OrdinalIgnoreCase);
        var plans = new List<ArenaSettlementLocationPlanV01>();
        var unused = new List<ArenaSettlementUnusedSlotV01>();
        // Bootstrap locations and slots outside 0 to 31 are excluded. The ordering fixes the order
        // of plans and unused entries in the output.
        foreach (var location in worldRegistry.Locations
            .Where(static value => !value.IsBootstrapLocation && value.SourceSlot is >= 0 and < 32)
            .OrderBy(static value => value.ProvinceIndex)
            .ThenBy(static value => value.SourceSlot))
        {
            // An inactive slot is recorded as unused and is not compiled, so it consumes no
            // generator draws.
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
            plans.Add(BuildPlan(
                location,
                worldRegistry.RequireProvince(location.ProvinceId),
                sourceCatalog,
                sourcesByMif,
                provider,
                terrainBlob.Bytes,
                cityDataSha,
                terrainSha));
        }
        // The active and unused counts come from the lists themselves, so they always agree with
        // the lists passed alongside.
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
        catalog.Validate();
        return catalog;
    }

    /// <summary>
    /// Validates first, then forces LF line endings and exactly one trailing newline, so the text
    /// is byte-identical on Windows and Unix hosts.
    /// </summary>
    public static string SerializeCanonical(ArenaSettlementLocationCatalogV01 catalog)
    {
        catalog.Validate();
        return JsonSerializer.Serialize(catalog, JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

    /// <summary>
    /// Each plan becomes a map-source record that reuses its base MIF's container, archive index,
    /// offset, levels and entity classification. Throws if the catalogs disagree on GLOBAL.BSA, or
    /// if a plan's base MIF no longer matches the source record by hash and record id.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 BuildProductionMapCatalog(
        ArenaSettlementLocationCatalogV01 settlementCatalog,
        ArenaWorldMapSourceCatalogV01 sourceCatalog)
    {
        if (settlementCatalog is null) throw new ArgumentNullException(nameof(settlementCatalog));
        if (sourceCatalog is null) throw new ArgumentNullException(nameof(sourceCatalog));
        settlementCatalog.Validate();
        sourceCatalog.Validate();
        // This is an ordinal comparison, so both hashes must use the same casing; BuildCatalog
        // stores the settlement hash lowercased.
        if (!string.Equals(settlementCatalog.GlobalBsaSha256, sourceCatalog.GlobalBsaSha256, StringComparison.Ordinal))
            throw new InvalidDataException("Settlement and source catalogs do not share the same GLOBAL.BSA identity.");
        var sourceByMif = sourceCatalog.Records.ToDictionary(
            static value => value.MifName,
            StringComparer.OrdinalIgnoreCase);
        var records = settlementCatalog.Plans
            .OrderBy(static value => value.ProvinceIndex)
            .ThenBy(static value => value.SourceSlot)
            .Select(plan =>
            {
                if (!sourceByMif.TryGetValue(plan.BaseMifName, out var baseRecord) ||
                    baseRecord.MifSha256 != plan.BaseMifSha256 ||
                    baseRecord.SourceRecordId != plan.BaseSourceRecordId)
                    throw new InvalidDataException("Settlement base MIF does not resolve to the canonical source catalog: " + plan.MapId + ".");
                // Single throws unless exactly one available INF source has the neutral name. A
                // plan whose neutral table was missing from the archive therefore cannot be
                // converted.
                var neutral = plan.Environment.InfSources.Single(
                    value => value.InfName == plan.Environment.NeutralInfName && value.SourceAvailable);
                // Only three families can result, so the distinct-family count below is at most
                // three.
                var locationFamily = plan.LocationClass switch
                {
                    "CITYSTATE" => "SETTLEMENT_CITY",
                    "TOWN" => "SETTLEMENT_TOWN",
                    "VILLAGE" => "SETTLEMENT_VILLAGE",
                    _ => throw new InvalidDataException("Unsupported settlement location class: " + plan.LocationClass + ".")
                };
                // Example id: province 3, slot 7 gives ARENA-SOURCE-SETTLEMENT-P03-S07. An empty
                // source name falls back to the location id.
                return new ArenaWorldMapSourceRecordV01(
                    $"ARENA-SOURCE-SETTLEMENT-P{plan.ProvinceIndex:D2}-S{plan.SourceSlot:D2}",
                    plan.MapId,
                    plan.LocationId,
                    plan.SourceName.Length == 0 ? plan.LocationId : plan.SourceName,
                    plan.BaseMifName,
                    plan.BaseMifSha256,
                    baseRecord.SourceContainer,
                    baseRecord.ArchiveRecordIndex,
                    baseRecord.ArchiveOffset,
                    locationFamily,
                    "FIXED_MAP",
                    "SOURCE_ACTIVE_REQUIRED",
                    "CLASSIC_ORIGINAL",
                    "V03_SETTLEMENT_DISTANT_LAND_PRESENTATION_PACKAGE",
                    "SOURCE_LOCATION_BOUND_BY_CITYDATA_65_AND_SETTLEMENT_PLAN_V03",
                    [new ArenaNormalizedSourceExpectation(neutral.InfName, neutral.Sha256, "SETTLEMENT_NEUTRAL_ENVIRONMENT_TABLE")],
                    baseRecord.Levels.Select(level => level with { InfoReferences = [neutral.InfName] }).ToArray(),
                    [],
                    baseRecord.EntityClassification,
                    [],
                    true,
                    [],
                    "SETTLEMENT_EXTERIOR_WORLD_ARRIVAL_BOUND_INTERIOR_TRANSITIONS_COMPILED_SEPARATELY")
                {
                    // The arrival anchor format set here is checked again after validation, so
                    // both places must change together.
                    LootTableReference = "ARENA-LOOT-ZONE-0-GENERIC-V01",
                    EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.SettlementMode0(),
                    PlayerStartAnchorId = plan.MapId + ":arrival:WORLD_TRAVEL",
                    PreservePlayerStartSubcell = true,
                    AllowImplicitSingleLevelAsConcreteLocation = true
                };
            })
            .ToArray();
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01",
            "PASS",
            ProductionCatalogBuilderId,
            sourceCatalog.GlobalBsaSha256,
            records.Length,
            records.Length,
            0,
            records.Select(static value => value.MapFamily).Distinct(StringComparer.Ordinal).Count(),
            records);
        catalog.Validate();
        // After validation, requires one record per active plan and every arrival anchor in the
        // expected form.
        if (records.Length != settlementCatalog.ActivePlanCount ||
            records.Any(static record => record.PlayerStartAnchorId != record.MapId + ":arrival:WORLD_TRAVEL"))
            throw new InvalidDataException("Settlement production-map catalog failed its location and arrival denominator invariant.");
        return catalog;
    }

    /// <summary>
    /// Draws are consumed in a fixed order: six unique labels, then the fill, then two draws per
    /// non-reserved cell in row-major order. The final State and DrawCount are recorded, so
    /// reordering any step changes every later choice and both recorded values.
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
        // The province index sits in bits 5 and up and the slot in the low five bits. Example:
        // province 2, slot 5 gives 69. The byte cast keeps only 8 bits, so province indices of 8
        // or more wrap around.
        var selector = unchecked((byte)((location.ProvinceIndex << 5) | location.SourceSlot));
        var special = SpecialSelectors.Contains(selector);
        var family = ResolveBaseFamily(location.LocationClass, special);
        // Example: selector 69 with the non-special city family (Count 5) gives 69 % 5 = 4, so
        // slot 5 and CITY5.MIF. Slots run from 1 to Count.
        var baseSlot = (selector % family.Count) + 1;
        var baseMif = $"{family.Family}{baseSlot}.MIF";
        var baseRecord = RequireMif(sourcesByMif, baseMif);
        var reservedIndex = special ? 5 : baseSlot - 1;
        // ToArray copies the row, so the plan does not share the static table.
        var reservedCells = SourceReservedCells[reservedIndex].ToArray();
        var seed = location.SourceSeed;
        var rng = new ArenaSettlementSourceRngV01(seed);
        var cellCount = family.GridSize * family.GridSize;
        var labels = new int[cellCount];
        // Reserved indices past the grid are dropped; for example, 29 and 33 do not exist in a
        // 25-cell town grid.
        foreach (var reserved in reservedCells.Where(index => index < cellCount))
            labels[reserved] = 1;
        // Labels 2 through 7 each land on exactly one free cell, found by redrawing until an
        // unlabelled index comes up. This needs at least six free cells, which holds: the smallest
        // grid has 16 cells and each reserved row has at most four in-range entries.
        for (var label = 2; label <= 7; label++)
        {
            int index;
            do
            {
                index = (int)(rng.Next() % cellCount);
            } while (labels[index] != 0);
            labels[index] = label;
        }
        // Each pass spends one draw on the category and then at least one draw to find a free
        // cell. Of the 65536 draw values, about 45% give label 8, 20% label 6, 15% label 2, 10%
        // label 5 and 10% label 4. Labels 3 and 7 occur only once, from the first phase.
        while (labels.Any(static value => value == 0))
        {
            var draw = rng.Next();
            int label = draw switch
            {
                <= 0x7333 => 8,
                <= 0xa666 => 6,
                <= 0xcccc => 2,
                <= 0xe666 => 5,
                _ => 4
            };
            int index;
            do
            {
                index = (int)(rng.Next() % cellCount);
            } while (labels[index] != 0);
            labels[index] = label;
        }

        var macroCells = new List<ArenaSettlementMacroCellBindingV01>(cellCount);
        for (var cellIndex = 0; cellIndex < cellCount; cellIndex++)
        {
            // Cells are in row-major order: in a 6-wide grid, cell 14 is x 2, y 2. The interior id
            // writes y before x, with two digits each.
            var category = labels[cellIndex];
            var macroX = cellIndex % family.GridSize;
            var macroY = cellIndex / family.GridSize;
            var interiorMapId = $"{location.DestinationMapId}:interior:macro:{macroY:D2}:{macroX:D2}";
            // Reserved cells bind no detail MIF and consume no draws.
            if (category == 1)
            {
                macroCells.Add(new ArenaSettlementMacroCellBindingV01(
                    interiorMapId, cellIndex, macroX, macroY, category, "SOURCE_BASE_RESERVED",
                    "", "", "", "", "", null, "", "SOURCE_BASE_RESERVED", BaseGeometryDisposition));
                continue;
            }
            var detailFamily = InteriorFamilies[category];
            // The orientation draw comes first; its low two bits pick a letter from A to D.
            var orientationLetter = (char)('A' + (rng.Next() & 3));
            var detailSlot = rng.Next() % detailFamily.Count;
            // A remainder of 0 is raised to 1, so slots run from 1 to Count-1 and slot 1 covers
            // two remainders. Example: category 2 (Count 13) with a draw of 26 gives remainder 0,
            // so slot 1.
            if (detailSlot == 0) detailSlot = 1;
            // Example: category 8, slot 4, orientation C gives BSBD4C.MIF. RequireMif throws if
            // that name is absent.
            var detailMif = $"{detailFamily.Family}{detailSlot}{orientationLetter}.MIF";
            var detailRecord = RequireMif(sourcesByMif, detailMif);
            macroCells.Add(new ArenaSettlementMacroCellBindingV01(
                interiorMapId, cellIndex, macroX, macroY, category, "SOURCE_CATEGORY_GRID_EXACT",
                detailRecord.MifName, detailRecord.MapId, detailRecord.SourceRecordId,
                detailRecord.MifSha256, detailFamily.Family, detailSlot, orientationLetter.ToString(),
                "SOURCE_BUILDING_DETAIL_GEOMETRY_AND_POPULATION_BINDING", DetailGeometryDisposition));
        }

        // The pair uses the same index as the base MIF, so both come from the same family entry.
        var pair = family.Pairs[baseSlot - 1];
        // The environment must be built first because the distant land reads its climate class.
        // Neither uses this generator, so the recorded State covers only the grid layout.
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
            baseSlot,
            family.GridSize,
            new ArenaSettlementSourcePairV01(
                pair.OriginX,
                pair.OriginY,
                "EXACT_SETTLEMENT_COMPOSITOR_ORIGIN_X_Y_BYTES"),
            pair.OriginX,
            pair.OriginY,
            pair.OriginX * 2 + pair.OriginY * 256,
            reservedIndex,
            reservedCells,
            labels,
            macroCells,
            seed,
            rng.State,
            rng.DrawCount,
            "LOCAL_LOCATION_RNG_CALLER_STATE_RESTORED_BY_ORIGINAL_COMPOSER",
            CompositeExteriorGeometryPolicy,
            environment,
            distantLand,
            [
                new ArenaSettlementSourceAuthorityV01("CITYDATA.65", cityDataSha, "LOCATION_NAME_COORDINATES_FLAGS_AND_SEED"),
                new ArenaSettlementSourceAuthorityV01("TERRAIN.IMG", terrainSha, "CLIMATE_CLASS_LOOKUP"),
                new ArenaSettlementSourceAuthorityV01("GLOBAL.BSA#" + baseRecord.MifName, baseRecord.MifSha256, "SETTLEMENT_BASE_GEOMETRY_SOURCE"),
                new ArenaSettlementSourceAuthorityV01("ACD.UNPACKED.EXE", ArenaExecutableSha256, "SETTLEMENT_SELECTOR_ORIGIN_BASE_PLUS_DETAIL_COMPOSITOR_AND_DISTANT_LAND_FUN_2194_3B84_3183_FUN_3000_31F9_32FA_954A"),
                new ArenaSettlementSourceAuthorityV01("ARENA_WORLD_MAP_SOURCE_CATALOG_V01", sourceCatalog.GlobalBsaSha256, "SOURCE_TEMPLATE_IDENTITY_CROSSWALK")
            ]);
    }

    /// <summary>
    /// Uses its own generator seeded from continental coordinates, so the scenery is independent of
    /// the grid layout. Throws if the province does not own the location.
    /// </summary>
    private static ArenaSettlementDistantLandProfileV01 BuildDistantLand(
        ArenaWorldLocationDefinitionV02 location,
        ArenaProvinceDefinitionV01 province,
        ArenaSettlementEnvironmentProfileV01 environment)
    {
        if (province.ProvinceIndex != location.ProvinceIndex || province.ProvinceId != location.ProvinceId)
            throw new InvalidDataException("Settlement province ownership mismatch: " + location.LocationId + ".");

        var continentalX = ConvertToContinental(location.WorldX, province.ContinentalWidth, 320, province.ContinentalX);
        var continentalY = ConvertToContinental(location.WorldY, province.ContinentalHeight, 200, province.ContinentalY);
        // The low word is y times province and the high word is the low byte of x times province,
        // each masked to 16 bits. Province 0 gives seed 0, and every draw is then 0: two cards,
        // each with the maximum asset number and yaw 0.
        var seed = unchecked((uint)((continentalY * location.ProvinceIndex) & 0xffff))
            | (unchecked((uint)(((continentalX & 0xff) * location.ProvinceIndex) & 0xffff)) << 16);
        var rng = new ArenaSettlementSourceRngV01(seed);
        // The low two bits plus 2 give between 2 and 5 cards.
        var landCardCount = (rng.Next() & 3) + 2;
        // This uses the same grouping as BuildEnvironment: classes 1 and 4 are mountain, 3 and 5
        // are desert, and all others are temperate.
        var (family, maximum) = environment.ClimateClass switch
        {
            1 or 4 => ("MOUNT", 11),
            3 or 5 => ("DESERT", 4),
            _ => ("TEMPERATE", 10)
        };
        var landCards = Enumerable.Range(0, landCardCount).Select(index =>
        {
            // Each card takes an asset draw, then a yaw draw. A remainder of 0 maps to the
            // maximum, so numbers run from 1 to maximum. Example: desert with draw 8 gives 8 % 4 =
            // 0, so DESERT4.
            var draw = rng.Next() % maximum;
            var assetNumber = draw == 0 ? maximum : draw;
            // Padding differs by family: MOUNT007, DESERT3, TEMP07.
            var asset = family switch
            {
                "MOUNT" => $"MOUNT{assetNumber:D3}.IMG#frame:0",
                "DESERT" => $"DESERT{assetNumber}.IMG#frame:0",
                _ => $"TEMP{assetNumber:D2}.IMG#frame:0"
            };
            // The low nine bits give 0 to 511, the same 512-step circle ExactAngle512 returns.
            var yawDegrees = rng.Next() & 0x1ff;
            return new ArenaSettlementDistantLandCardV01(
                index,
                asset,
                yawDegrees,
                DistantLandRadiusArenaUnits,
                DistantLandTransparencyMode,
                "ACD_UNPACKED_EXE_FUN_3000_31F9_32FA_EXACT");
        }).ToArray();
        ArenaSettlementDistantLandVolcanoV01? volcano = null;
        // Only province index 3 gets a volcano. It uses no draws, so the recorded generator state
        // is the same with or without it.
        if (location.ProvinceIndex == 3)
        {
            var deltaX = Math.Abs(132 - continentalX);
            var deltaY = Math.Abs(52 - continentalY);
            // Distance is the larger axis gap plus a quarter of the smaller. Example: position
            // (100,100) gives gaps 32 and 48, so 48 + 8 = 56. That is under 150, so the animated
            // asset with frames 0 to 6 is used.
            var distance = Math.Max(deltaX, deltaY) + (Math.Min(deltaX, deltaY) / 4);
            var animatedVolcano = distance < 150;
            var asset = animatedVolcano ? "VOLCANO2.DFA" : "VOLCANO3.IMG";
            var selectedFrames = animatedVolcano
                ? Enumerable.Range(0, 7).Select(index => $"VOLCANO2.DFA#frame:{index}").ToArray()
                : ["VOLCANO3.IMG#frame:0"];
            volcano = new ArenaSettlementDistantLandVolcanoV01(
                asset,
                selectedFrames,
                ExactAngle512(continentalX, continentalY, 132, 52),
                DistantLandRadiusArenaUnits,
                distance,
                animatedVolcano ? MorrowindVolcanoFrameRate : 0,
                "ACD_UNPACKED_EXE_FUN_3000_954A_AND_FUN_1000_E06A_E084_EXACT");
        }
        return new ArenaSettlementDistantLandProfileV01(
            $"ARENA-SETTLEMENT-DISTANT-LAND-P{location.ProvinceIndex:D2}-S{location.SourceSlot:D2}",
            continentalX,
            continentalY,
            seed,
            family,
            landCardCount,
            landCards,
            volcano,
            rng.State,
            rng.DrawCount,
            DistantLandGeneratorIsolationPolicy,
            DistantLandPlacementPolicy,
            DistantLandTransparencyMode,
            "ACD_UNPACKED_EXE_212423C1_FUN_2194_3B84_3183_FUN_3000_31F9_32FA_954A");
    }

    /// <summary>
    /// Integer division truncates at both stages. Example: extent 160 over 320 gives step 50; local
    /// 101 then gives 5050 / 100 = 50, plus origin.
    /// </summary>
    private static int ConvertToContinental(int local, int extent, int denominator, int origin)
    {
        var step = extent * 100 / denominator;
        return local * step / 100 + origin;
    }

    /// <summary>
    /// Returns the direction from current to target on a 512-step circle; equal points give 0.
    /// Example: (100,100) toward (132,52) gives dx 32 (quadrant bit 1) and dy 48 (quadrant bit 2).
    /// That yields 2048 / 48 = 42, then 255 - 42 = 213, then 511 - 213 = 298.
    /// </summary>
    public static int ExactAngle512(int currentX, int currentY, int targetX, int targetY)
    {
        var deltaX = currentX - targetX;
        var deltaY = targetY - currentY;
        var quadrant = 0;
        if (deltaX < 0)
        {
            quadrant |= 1;
            deltaX = -deltaX;
        }
        if (deltaY < 0)
        {
            quadrant |= 2;
            deltaY = -deltaY;
        }
        // Within an octant, the result is 0 to 64 when dx does not exceed dy, and 64 to 127
        // otherwise. The Math.Max guard stops a division by zero when both gaps are zero.
        var degrees = deltaX <= deltaY
            ? deltaX * 64 / Math.Max(deltaY, 1)
            : 127 - ((deltaY * 64) / Math.Max(deltaX, 1));
        if ((quadrant & 2) != 0) degrees = 255 - degrees;
        if ((quadrant & 1) != 0) degrees = 511 - degrees;
        return degrees & 511;
    }

    private static ArenaSettlementEnvironmentProfileV01 BuildEnvironment(
        ArenaWorldLocationDefinitionV02 location,
        ArenaFileProvider provider,
        byte[] terrain)
    {
        // The header holds signed little-endian origin x and y at bytes 0 and 2, and unsigned
        // width and height at 4 and 6. Bytes 8 to 11 are not read, and exactly width*height
        // payload bytes must follow.
        if (terrain.Length < 12) throw new InvalidDataException("TERRAIN.IMG header is truncated.");
        var originX = ReadI16(terrain, 0);
        var originY = ReadI16(terrain, 2);
        var width = ReadU16(terrain, 4);
        var height = ReadU16(terrain, 6);
        if (terrain.Length != 12 + width * height)
            throw new InvalidDataException("TERRAIN.IMG dimensions do not match the source payload.");
        // Uses the same two-step scaling as ConvertToContinental, over 320 by 200 local units; a
        // result outside the grid throws.
        var terrainX = location.WorldX * ((width * 100) / 320) / 100 + originX;
        var terrainY = location.WorldY * ((height * 100) / 200) / 100 + originY;
        if (terrainX < 0 || terrainY < 0 || terrainX >= width || terrainY >= height)
            throw new InvalidDataException("Settlement terrain coordinate is outside TERRAIN.IMG: " + location.LocationId + ".");
        // The grid is row-major and starts right after the 12-byte header.
        var climateByte = terrain[12 + terrainY * width + terrainX];
        var climate = climateByte switch
        {
            254 => 0,
            249 => 1,
            251 => 2,
            253 => 3,
            250 => 4,
            252 => 5,
            248 => 6,
            _ => throw new InvalidDataException($"Unknown TERRAIN.IMG climate byte 0x{climateByte:X2} at {terrainX},{terrainY}.")
        };
        // Classes 1 and 4 give M, 3 and 5 give D, and 0, 2 and 6 give T. The neutral table is
        // then, for example, TCN.INF.
        var climateGroup = climate is 1 or 4 ? "M" : climate is 3 or 5 ? "D" : "T";
        var suffixes = new[] { "N", "R", "S", "W" };
        var infSources = suffixes.Select(suffix =>
        {
            var name = climateGroup + "C" + suffix + ".INF";
            if (provider.TryReadAllBytes(name, out var blob))
            {
                return new ArenaSettlementInfSourceV01(
                    name,
                    Hashing.Sha256Hex(blob.Bytes).ToLowerInvariant(),
                    suffix,
                    true,
                    "SOURCE_ARCHIVE_MEMBER_PRESENT");
            }
            // Only DCS.INF may be missing; it is recorded as unavailable with an empty hash. Any
            // other missing INF throws. The neutral DCN.INF must still exist.
            if (name == "DCS.INF")
            {
                return new ArenaSettlementInfSourceV01(
                    name,
                    "",
                    suffix,
                    false,
                    "LOGICAL_EXECUTABLE_TABLE_ENTRY_SOURCE_ARCHIVE_MEMBER_ABSENT");
            }
            throw new FileNotFoundException("Required settlement environment INF is absent from the source installation.", name);
        }).ToArray();
        // Computes province*4, plus 1 when x is at least 160 and 2 when y is at least 100.
        // Example: province 2 at (200,50) gives 9.
        var provinceTableIndex = location.ProvinceIndex * 4 + (location.WorldX >= 160 ? 1 : 0) + (location.WorldY >= 100 ? 2 : 0);
        return new ArenaSettlementEnvironmentProfileV01(
            "ARENA-SETTLEMENT-ENV-" + climateGroup + "C",
            provinceTableIndex,
            terrainX,
            terrainY,
            climateByte,
            climate,
            climateGroup,
            climateGroup + "CN.INF",
            infSources,
            climate == 3,
            "TERRAIN_IMG_HEADER_SCALED_COORDINATE_AND_EXACT_INDEX_BYTE",
            "ACD_CITY_INF_POINTER_TABLE_N_R_S_W_CLIMATE3_S_TO_W_REMAP_DCS_LOGICAL_ENTRY_ABSENT_FROM_VERIFIED_STEAM_GLOBAL_BSA_NO_GUESSED_SUBSTITUTION");
    }

    /// <summary>
    /// Count is the number of base variants, GridSize is the edge of the square macro grid (36, 25
    /// or 16 cells), and Pairs holds the origin bytes for each variant. Non-settlement classes
    /// throw.
    /// </summary>
    private static (string Family, int Count, int GridSize, (byte OriginX, byte OriginY)[] Pairs) ResolveBaseFamily(
        ArenaWorldLocationClassV02 locationClass,
        bool special) => locationClass switch
    {
        ArenaWorldLocationClassV02.CityState => special
            ? ("CITYW", 3, 6, CityWallPairs) : ("CITY", 5, 6, CityPairs),
        ArenaWorldLocationClassV02.Town => special
            ? ("TOWNW", 2, 5, TownWallPairs) : ("TOWN", 5, 5, TownPairs),
        ArenaWorldLocationClassV02.Village => special
            ? ("VILLAGW", 2, 4, VillageWallPairs) : ("VILLAGE", 5, 4, VillagePairs),
        _ => throw new InvalidDataException($"Location class {locationClass} is not a settlement class.")
    };
    /// <summary>
    /// The lookup follows the dictionary's own comparer; both callers build it case-insensitive.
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
    /// Little-endian: the low byte comes first.
    /// </summary>
    private static int ReadU16(byte[] source, int offset) => source[offset] | (source[offset + 1] << 8);
    /// <summary>
    /// Reinterprets the value as signed 16-bit, so 0xFFFF reads as -1.
    /// </summary>
    private static int ReadI16(byte[] source, int offset) => unchecked((short)ReadU16(source, offset));
}
