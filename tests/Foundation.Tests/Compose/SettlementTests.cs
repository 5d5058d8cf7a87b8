/*
 * Tests settlement composition from synthetic archive files. SettlementFixture writes a city MIF,
 * one building detail and a scrambled INF into GLOBAL.BSA and builds the source catalog from them.
 * It also builds a plan by hand that binds macro cell (0,0) to the detail, and ImportSettlement
 * composes that plan and imports the prepared layers under the settlement's own ids. The tests
 * check the composed layers and manifest, the split of CITYDATA.65 records into settlements and
 * unused slots, and that palace preparation happens once and is refused when ambiguous.
 */
using System.Security.Cryptography;
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace Foundation.Tests.Compose;

/// <summary>
/// A 24x24 city (CITY1.MIF) with a raw palace pair on the south edge, its PGATE two cells inward, a
/// settlement gate wall (T_DRGT.IMG) on the west edge, and one 20x20 building detail (EQBD1A.MIF).
/// </summary>
internal sealed class SettlementFixture
{
    /// <summary>
    /// Every layer of the city is stored row by row, so the cell index is y*Size+x.
    /// </summary>
    public const int Size = 24;
    /// <summary>
    /// Scrambled into TCN.INF, where T_DRGT.IMG is the second wall entry and TAVERN.IMG follows a
    /// *MENU 3 line.
    /// </summary>
    public const string NeutralInf = """
        @FLOORS
        GROUND.IMG
        @WALLS
        WALL.IMG
        T_DRGT.IMG
        *MENU 3
        TAVERN.IMG
        """;

    public string Root { get; }
    public ArenaWorldMapSourceCatalogV01 Catalog { get; }
    public ArenaSettlementLocationPlanV01 Plan { get; }

    public SettlementFixture(string root, params (string Name, byte[] Bytes)[] extra)
    {
        var map1 = new ushort[Size * Size];
        // Row 23 is the south edge, y = Size-1, and x = 10 and 11 hold the raw palace pair.
        map1[23 * Size + 10] = 0x9034;
        map1[23 * Size + 11] = 0x9035;
        // The gate words sit two rows inward from the pair, at y = 21.
        map1[21 * Size + 10] = 0xA033;
        map1[21 * Size + 11] = 0xA033;
        // Cell (0,12) on the west edge holds the settlement gate wall word.
        map1[12 * Size + 0] = 0x0303;
        map1[5 * Size + 22] = 0x2F2F;
        // The 20x20 detail floor is 0x0100 everywhere except its (0,0) cell, which composition
        // substitutes.
        var detailFloor = Enumerable.Repeat((ushort)0x0100, 20 * 20).ToArray();
        detailFloor[0] = 0x0c00;
        var detailMap1 = new ushort[20 * 20];
        // A single wall word at detail (5,5), which lands at (6,6) once the detail is placed at
        // (1,1).
        detailMap1[5 * 20 + 5] = 0x0202;
        // The city level's INFO names TCN.INF, while the detail has no INFO, as detail sources
        // lack it.
        var city = ComposeFiles.Mif(Size, Size, ("TCN.INF", [("FLOR", new ushort[Size * Size]), ("MAP1", map1), ("MAP2", new ushort[Size * Size])]));
        var detail = ComposeFiles.Mif(20, 20, (null, [("FLOR", detailFloor), ("MAP1", detailMap1), ("MAP2", new ushort[20 * 20])]));
        // Extra entries follow the fixture's own, so a test can add its own MIFs and INFs to the
        // same archive.
        Root = ComposeFiles.WriteGlobal(root, [("CITY1.MIF", city), ("EQBD1A.MIF", detail), ("TCN.INF", SyntheticArenaFiles.ScrambleInf(NeutralInf)), .. extra]);
        Catalog = ArenaWorldMapSourceCatalogBuilderV01.Build(Root);
        var baseRecord = Catalog.Records.Single(record => record.MifName == "CITY1.MIF");
        var detailRecord = Catalog.Records.Single(record => record.MifName == "EQBD1A.MIF");
        const string mapId = "ARENA-MAP-LOCATION-P01-S02";
        // The INF hash comes from the catalog, so the plan's environment pins the same bytes the
        // archive holds.
        var inf = Catalog.Records.Single(record => record.MifName == "CITY1.MIF").InfSources.Single();
        // The plan reuses the source records' ids and hashes, and its macro cell binds (0,0) to
        // EQBD1A.MIF. The value (40<<16)|30 packs 40 into the high half and 30 into the low half,
        // which gives 2621470.
        Plan = new ArenaSettlementLocationPlanV01(
            ArenaSettlementLocationCompilerV01.PlanSchema, "PASS", ArenaSettlementLocationCompilerV01.CompilerId,
            "ARENA-LOCATION-P01-S02", mapId, "ARENA-PROVINCE-P01", 1, 2, "Test City", "CITYSTATE", 40, 30, 1, 34, false,
            baseRecord.MifName, baseRecord.MapId, baseRecord.SourceRecordId, baseRecord.MifSha256, 1, 1,
            new ArenaSettlementSourcePairV01(1, 1, "EXACT_SETTLEMENT_COMPOSITOR_ORIGIN_X_Y_BYTES"), 1, 1, 258, 0, [], [2],
            [new ArenaSettlementMacroCellBindingV01(mapId + ":interior:macro:00:00", 0, 0, 0, 2, "SOURCE_CATEGORY_GRID_EXACT",
                detailRecord.MifName, detailRecord.MapId, detailRecord.SourceRecordId, detailRecord.MifSha256, "EQBD", 1, "A",
                "SOURCE_BUILDING_DETAIL_GEOMETRY_AND_POPULATION_BINDING", ArenaSettlementLocationCompilerV01.DetailGeometryDisposition)],
            (40u << 16) | 30u, 0, 0, "LOCAL_LOCATION_RNG_CALLER_STATE_RESTORED_BY_ORIGINAL_COMPOSER",
            ArenaSettlementLocationCompilerV01.CompositeExteriorGeometryPolicy,
            new ArenaSettlementEnvironmentProfileV01("ARENA-SETTLEMENT-ENV-TC", 4, 0, 0, 254, 0, "T", "TCN.INF",
                [new ArenaSettlementInfSourceV01("TCN.INF", inf.Sha256, "N", true, "SOURCE_ARCHIVE_MEMBER_PRESENT")], false, "", ""),
            new ArenaSettlementDistantLandProfileV01("ARENA-SETTLEMENT-DISTANT-LAND-P01-S02", 0, 0, 0, "TEMPERATE", 0, [], null, 0, 1,
                ArenaSettlementLocationCompilerV01.DistantLandGeneratorIsolationPolicy, ArenaSettlementLocationCompilerV01.DistantLandPlacementPolicy,
                ArenaSettlementLocationCompilerV01.DistantLandTransparencyMode, ""),
            []);
    }

    /// <summary>Imports the composed city as the production settlement catalog would describe it.</summary>
    public ArenaNormalizedMapPackage ImportSettlement()
    {
        // Composition runs first, and its prepared layers are what gets imported under the record
        // below.
        var composed = ArenaSettlementMapCompositorV01.Compose(Root, Plan);
        // The base record is copied with the settlement's ids, family and start anchor, so the
        // package is keyed to the settlement and not to CITY1.MIF.
        var record = Catalog.Records.Single(value => value.MifName == Plan.BaseMifName) with
        {
            SourceRecordId = "ARENA-SOURCE-SETTLEMENT-P01-S02",
            MapId = Plan.MapId,
            LocationId = Plan.LocationId,
            MapFamily = "SETTLEMENT_CITY",
            SourceKind = "FIXED_MAP",
            RequirePlayerStart = true,
            LootTableReference = "ARENA-LOOT-ZONE-0-GENERIC-V01",
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.SettlementMode0(),
            PlayerStartAnchorId = Plan.MapId + ":arrival:WORLD_TRAVEL",
            AllowImplicitSingleLevelAsConcreteLocation = true
        };
        // The catalog is narrowed to this one record for the import request.
        var catalog = Catalog with { Records = [record], SourceRecordCount = 1 };
        return ArenaNormalizedMapImporterV02.ImportPreparedLayers(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, record, Root), composed.PreparedImport);
    }
}

public sealed class SettlementTests : IDisposable
{
    /// <summary>
    /// Each instance uses its own temporary root, which Dispose deletes with its contents.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "compose-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void ComposesASettlementFromItsBaseAndBuildingDetailTemplates()
    {
        var fixture = new SettlementFixture(root);

        var composed = ArenaSettlementMapCompositorV01.Compose(fixture.Root, fixture.Plan);

        var manifest = composed.Manifest;
        // One detail overlay from one distinct source, no reserved cells, and one substituted
        // floor cue from the detail's (0,0).
        Assert.Equal((1, 0, 1, 1), (manifest.DetailOverlayCount, manifest.ReservedCellCount, manifest.UniqueDetailSourceCount, manifest.SubstitutedFloorCueCount));
        var overlay = manifest.Overlays.Single();
        // The 20x20 detail goes at (1,1) and ends at row 20, inside the 24-row city, so no rows
        // are dropped.
        Assert.Equal((1, 1, 0), (overlay.DestinationX, overlay.DestinationY, overlay.IgnoredTrailingSourceRows));
        var layers = composed.PreparedImport.LayerGrids.ToDictionary(grid => grid.LayerTag);
        // The detail's (0,0) word, 0x0c00, comes out as 0x0d00 at city (1,1).
        Assert.Equal(0x0d00, layers["FLOR"].Words[1 * SettlementFixture.Size + 1]);
        // Detail (19,19) lands at (20,20) with its plain floor, while (21,21) lies past the
        // overlay and keeps the base's zero.
        Assert.Equal(0x0100, layers["FLOR"].Words[20 * SettlementFixture.Size + 20]);
        Assert.Equal(0, layers["FLOR"].Words[21 * SettlementFixture.Size + 21]);
        Assert.Equal(0x0202, layers["MAP1"].Words[6 * SettlementFixture.Size + 6]);
        // The south palace pair is rewritten facing out; the gate words stay.
        Assert.Equal((0xA534, 0xA535, 0xA033), (layers["MAP1"].Words[23 * SettlementFixture.Size + 10], layers["MAP1"].Words[23 * SettlementFixture.Size + 11], layers["MAP1"].Words[21 * SettlementFixture.Size + 10]));
        // Only the building detail is listed as a supplemental source.
        Assert.Equal(["EQBD1A.MIF"], composed.PreparedImport.SupplementalSources.Select(source => source.Filename));
    }

    [Fact]
    public void KeepsTheEmptySettlementRecordsAsUnusedSlotsWithoutMaps()
    {
        // Provinces 0-7 fill their 32 settlement slots, province 8 only slot 0: 257 settlements and
        // 31 empty records, as the catalog's denominator expects.
        var cityData = ComposeFiles.CityData((province, slot) => province == 8 && slot is > 0 and < 32 ? null : ("Place " + slot, (byte)1));
        var fixture = new SettlementFixture(root);
        File.WriteAllBytes(Path.Combine(fixture.Root, "CITYDATA.65"), cityData);
        var cityDataSha = Convert.ToHexStringLower(SHA256.HashData(cityData));
        // The lambda also names every record from slot 32 upward in all provinces, so the filter
        // on SourceSlot < 32 below is what leaves 9*32 = 288 settlement slots.
        var registry = ArenaCityData65DecoderV01.Decode(cityData, cityDataSha);
        // BuildCatalog refuses this CITYDATA.65 because its identity differs from the one the
        // compiler expects.
        Assert.Equal("Settlement compiler CITYDATA.65 identity mismatch.", Assert.Throws<InvalidDataException>(
            () => ArenaSettlementLocationCompilerV01.BuildCatalog(fixture.Root, registry, fixture.Catalog)).Message);

        // Behind the pin: the registry's settlement slots, split as the compiler splits them, with a
        // 4x4 plan of reserved cells standing for each active settlement.
        var settlements = registry.Locations.Where(location => !location.IsBootstrapLocation && location.SourceSlot < 32).ToArray();
        // Inactive slots, the 31 zero records here, become unused entries with the zero-record
        // disposition.
        var unused = settlements.Where(location => !location.Active).Select(location => new ArenaSettlementUnusedSlotV01(location.LocationId,
            location.DestinationMapId, location.ProvinceId, location.ProvinceIndex, location.SourceSlot, "SOURCE_UNUSED_WITH_AUTHORITY_CITYDATA_65_ZERO_RECORD")).ToArray();
        var inf = fixture.Plan.Environment.InfSources.Single();
        var card = new ArenaSettlementDistantLandCardV01(0, "TEMPERATE1.IMG", 0, 20000, ArenaSettlementLocationCompilerV01.DistantLandTransparencyMode, "TEST");
        // The shared plan has a 4x4 macro grid of 16 reserved cells, one INF for each weather
        // suffix N, R, S and W, and two copies of one distant-land card.
        var plan = fixture.Plan with
        {
            MacroDimension = 4,
            CategoryGrid = Enumerable.Repeat(1, 16).ToArray(),
            MacroCells = Enumerable.Range(0, 16).Select(cell => new ArenaSettlementMacroCellBindingV01($"cell:{cell}", cell, cell % 4, cell / 4, 1,
                "SOURCE_BASE_RESERVED", "", "", "", "", "", null, "", "SOURCE_BASE_RESERVED", ArenaSettlementLocationCompilerV01.BaseGeometryDisposition)).ToArray(),
            Environment = fixture.Plan.Environment with { InfSources = new[] { "N", "R", "S", "W" }.Select(suffix => inf with { InfName = $"TC{suffix}.INF", WeatherSuffix = suffix }).ToArray() },
            DistantLand = fixture.Plan.DistantLand with { StaticCardCount = 2, StaticCards = [card, card with { CardIndex = 1 }], GeneratorDrawCount = 5 }
        };
        // Each active settlement gets its own copy of the plan with its own ids, and province
        // index 3 adds a volcano to its distant land.
        var plans = settlements.Where(location => location.Active).Select(location => plan with
        {
            LocationId = location.LocationId, MapId = location.DestinationMapId, ProvinceIndex = location.ProvinceIndex, SourceSlot = location.SourceSlot,
            DistantLand = location.ProvinceIndex != 3 ? plan.DistantLand
                : plan.DistantLand with { MorrowindVolcano = new ArenaSettlementDistantLandVolcanoV01("VOLCANO", ["VOLCANO.IMG"], 0, 20000, 0, 0, "TEST") }
        }).ToArray();
        // There are 288 records in all, 257 plans plus 31 unused slots, matching the registry's
        // settlement slots.
        var catalog = new ArenaSettlementLocationCatalogV01(ArenaSettlementLocationCompilerV01.CatalogSchema, "PASS", ArenaSettlementLocationCompilerV01.CompilerId,
            cityDataSha, ArenaSettlementLocationCompilerV01.TerrainSha256, fixture.Catalog.GlobalBsaSha256, 288, plans.Length, unused.Length, plans, unused);

        // Serialization keeps the unused slots together with their disposition.
        Assert.Contains("\"disposition\": \"SOURCE_UNUSED_WITH_AUTHORITY_CITYDATA_65_ZERO_RECORD\"", ArenaSettlementLocationCompilerV01.SerializeCanonical(catalog));
        var production = ArenaSettlementLocationCompilerV01.BuildProductionMapCatalog(catalog, fixture.Catalog);
        // Only plans become production map records, 257 of them, and no unused slot does.
        Assert.Equal(257, production.Records.Count);
        // Province 8 keeps only slot 0.
        Assert.DoesNotContain(production.Records, record => record.LocationId.StartsWith("ARENA-LOCATION-P08-S") && record.LocationId != "ARENA-LOCATION-P08-S00");
        var repeated = catalog with { UnusedSlots = [unused[0] with { LocationId = plans[0].LocationId }, .. unused[1..]] };
        // An unused slot that reuses a plan's location id makes Validate refuse the whole catalog.
        Assert.Equal("Settlement catalog contains duplicate location IDs.", Assert.Throws<InvalidDataException>(repeated.Validate).Message);
    }

    [Fact]
    public void PreparesThePalacePairOnceAndRefusesAnAmbiguousPalace()
    {
        // West edge (x = width-1): the pair swaps textures and faces 0xC0; the gate sits 3 cells inward.
        var map1 = new int[8 * 8];
        map1[3 * 8 + 7] = 0x9034;
        map1[4 * 8 + 7] = 0x9035;
        map1[3 * 8 + 4] = 0xA033;
        map1[4 * 8 + 4] = 0xA033;

        // The map is prepared in place, so the asserts read the rewritten words from map1 itself.
        var first = ArenaSettlementMapCompositorV01.PreparePalaceAndGateMap1(map1, 8, 8);
        Assert.Equal(("PASS_PREPARED", "WEST_XMAX", 2, 3), (first.Disposition, first.PalaceSide, first.RewrittenCellCount, first.GateDistance));
        // Row 3's 0x9034 becomes 0xA5F5 and row 4's 0x9035 becomes 0xA5F4, so the low bytes cross
        // over.
        Assert.Equal((0xA5F5, 0xA5F4), (map1[3 * 8 + 7], map1[4 * 8 + 7]));
        var again = ArenaSettlementMapCompositorV01.PreparePalaceAndGateMap1(map1, 8, 8);
        // A second pass over the rewritten words finds them already prepared and changes nothing.
        Assert.Equal(("PASS_ALREADY_PREPARED", 0), (again.Disposition, again.RewrittenCellCount));

        // A raw 0x9034 at (3,0) on the top edge puts raw palace words on two edges, and
        // preparation refuses the map.
        map1[0 * 8 + 3] = 0x9034;
        Assert.Throws<InvalidDataException>(() => ArenaSettlementMapCompositorV01.PreparePalaceAndGateMap1(map1, 8, 8));
    }
}
