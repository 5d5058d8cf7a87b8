/*
 * Builds a synthetic wilderness on top of the settlement fixture and checks the wilderness
 * compositor and runtime against it. WildernessFixture writes WILD.MIF, seventy RMD templates and
 * TWN.INF into a temp root and imports the settlement once. Request and CompileWindow then reuse
 * that shared package for every call. The tests run the template-grid generator on its own,
 * compose windows with and without the settlement package, and follow a settlement exit into a
 * compiled window, a window shift and the streaming source. The last test resolves which boundary
 * side a gate cell lies on. Each test instance owns its own temp root, which Dispose removes.
 */
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace Foundation.Tests.Compose;

/// <summary>
/// The settlement of SettlementFixture plus WILD.MIF (blank 128x128), WILD001-070.RMD (every template a
/// 64x64 block with a tavern entrance at (20,20) and a smithy entrance at (40,20)) and TWN.INF.
/// </summary>
internal sealed class WildernessFixture
{
    /// <summary>
    /// INF text with a floor, a wall and two *MENU sections, TAVERN.IMG and BS.IMG. It is scrambled
    /// before being written as TWN.INF, and CompileWindow reads it back through InfParser to bind
    /// the entrance words.
    /// </summary>
    public const string WildernessInf = """
        @FLOORS
        GRASS.IMG
        @WALLS
        ROCK.IMG
        *MENU 3
        TAVERN.IMG
        *MENU 2
        BS.IMG
        """;

    public SettlementFixture Settlement { get; }
    public ArenaNormalizedMapPackage SettlementPackage { get; }
    /// <summary>
    /// Lowercase hex SHA-256 of the WILD.MIF bytes, carried in every request that Request builds.
    /// </summary>
    public string WildSha256 { get; }

    public WildernessFixture(string root)
    {
        // Three 64x64 planes stored one after another. The offset 64*64 + y*64 + x addresses the
        // second plane, so both entrance words land in that plane at (20,20) and (40,20).
        var planes = new ushort[3 * 64 * 64];
        planes[64 * 64 + 20 * 64 + 20] = 0x9003;
        planes[64 * 64 + 20 * 64 + 40] = 0x9004;
        // A 128x128 MIF with one level bound to TWN.INF and three all-zero layers: FLOR, MAP1 and
        // MAP2.
        var wild = ComposeFiles.Mif(128, 128, ("TWN.INF", [("FLOR", new ushort[128 * 128]), ("MAP1", new ushort[128 * 128]), ("MAP2", new ushort[128 * 128])]));
        WildSha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(wild));
        // Templates 1-4 are written raw and 5-70 RLE-encoded from identical planes, so the same
        // content reaches the compositor through both encodings.
        Settlement = new SettlementFixture(root,
        [
            ("WILD.MIF", wild), ("TWN.INF", SyntheticArenaFiles.ScrambleInf(WildernessInf)), .. ComposeFiles.RandomDungeonSources(),
            .. Enumerable.Range(1, 70).Select(id => ($"WILD{id:D3}.RMD", id <= 4 ? SyntheticArenaFiles.RawRmd(planes) : SyntheticArenaFiles.RleRmd(planes)))
        ]);
        // Imported once here and passed as the settlement package to every compose and compile
        // call.
        SettlementPackage = Settlement.ImportSettlement();
    }

    /// <summary>
    /// The map id is derived from the location and block coordinates. The request also carries the
    /// WILD.MIF name and hash, the generator seed and the city MIF.
    /// </summary>
    public ArenaWildernessCompositionRequestV01 Request(int blockX, int blockY) => new(
        ArenaWildernessMapCompositorV01.RequestSchema,
        ArenaWildernessProductRuntimeV01.BuildMapId(Settlement.Plan.LocationId, blockX, blockY),
        Settlement.Plan.LocationId, "WILD.MIF", WildSha256, Settlement.Plan.GeneratorSeed, "CITY1.MIF", blockX, blockY);

    /// <summary>What CompileWindow does once GLOBAL.BSA and WILD.MIF have passed their pinned hashes.</summary>
    public (ArenaNormalizedMapPackage Package, ArenaWildernessEntranceBindingResultV01 Entrances, ArenaWorldMapSourceRecordV01 Record) CompileWindow(int blockX, int blockY)
    {
        var request = Request(blockX, blockY);
        var composed = ArenaWildernessMapCompositorV01.ComposeStreaming(Settlement.Root, request, SettlementPackage);
        var info = InfParser.Parse("TWN.INF", ArenaFileProvider.Open(Settlement.Root).ReadAllBytes("TWN.INF"));
        // Four identical start points at the window centre. 64.5 cells × 128 units per cell = 8256
        // units on each axis.
        var start = Enumerable.Range(0, 4).Select(index => new MifStartPointMetadata(index, 8256, 8256, 64.5, 64.5)).ToArray();
        // Replaces the logical map so the prepared import reports a single level on TWN.INF,
        // sourced from GLOBAL.BSA#TWN.INF, before entrances are bound.
        var staged = composed.PreparedImport with
        {
            LogicalMap = new ArenaPreparedLogicalMapV01(128, 128, 0, start, [new ArenaPreparedLogicalLevelV01(0, "TWN.INF", "GLOBAL.BSA#TWN.INF")], "TEST")
        };
        // The PreparedImport of this result, not the staged one, is what the importer below
        // consumes.
        var entrances = ArenaWildernessInteriorProductRuntimeV01.BindEntrances(staged, info, request.MapId, request.LocationId, blockX, blockY);
        // Copies the catalog's WILD.MIF record and retargets it to this runtime map id. It becomes
        // a procedural instance whose required player start is the window-arrival anchor.
        var record = Settlement.Catalog.Records.Single(value => value.MifName == "WILD.MIF") with
        {
            SourceRecordId = "ARENA-SOURCE-MIF-BSA-WILD:RUNTIME:" + request.MapId,
            MapId = request.MapId,
            LocationId = request.LocationId,
            SourceKind = "PROCEDURAL_MAP_INSTANCE",
            RequirePlayerStart = true,
            PlayerStartAnchorId = request.MapId + ":arrival:WILDERNESS_WINDOW",
            LootTableReference = "ARENA-LOOT-ZONE-0-GENERIC-V01",
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.WildernessMode1(0),
            AllowImplicitSingleLevelAsConcreteLocation = true
        };
        // The catalog is cut to this single record, so ToImportRequest sees a one-record catalog.
        var catalog = Settlement.Catalog with { Records = [record], SourceRecordCount = 1 };
        var package = ArenaNormalizedMapImporterV02.ImportPreparedLayers(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, record, Settlement.Root), entrances.PreparedImport);
        return (package, entrances, record);
    }
}

public sealed class WildernessTests : IDisposable
{
    /// <summary>
    /// A fresh GUID directory per test instance. xUnit constructs the class for each test, so tests
    /// never share files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "compose-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void GeneratesTheTemplateGridWithForcedCentreAndWallMask()
    {
        var grid = ArenaWildernessMapCompositorV01.GenerateTemplateGrid(0x12345678, "cityw3");

        // The lowercase name without extension is normalised to CITYW3.MIF. 1024 is 32 × 32, the
        // size of the quadrant checked below.
        Assert.Equal(("CITYW3.MIF", 0x02, 1024, 8192), (grid.SettlementBaseMifContext, grid.WallMask, grid.WallFilledCellCount, grid.RngDrawCount));
        // The four central cells, indexed y*64 + x, hold template ids 1-4 in the order (31,31),
        // (32,31), (31,32), (32,32).
        Assert.Equal([1, 2, 3, 4], new[] { (31, 31), (32, 31), (31, 32), (32, 32) }.Select(cell => grid.TemplateIds[cell.Item2 * 64 + cell.Item1]));
        // The top-right 32x32 quadrant is wall fill, apart from the forced cell (32,31) inside it.
        Assert.All(Enumerable.Range(0, 32).SelectMany(y => Enumerable.Range(32, 32).Select(x => (x, y))).Where(cell => cell != (32, 31)),
            cell => Assert.Equal(56, grid.TemplateIds[cell.y * 64 + cell.x]));
        // The same seed with the full uppercase name yields an identical grid, so neither letter
        // case nor the .MIF suffix changes the result.
        Assert.Equal(grid.TemplateIds, ArenaWildernessMapCompositorV01.GenerateTemplateGrid(0x12345678, "CITYW3.MIF").TemplateIds);
    }

    [Fact]
    public void ComposesAWildernessWindowWithTheSettlementInTheCentreBlocks()
    {
        var fixture = new WildernessFixture(root);

        // Block (31,31) with the settlement package: the four overlays are city quarters in place
        // of templates 1-4.
        var composed = ArenaWildernessMapCompositorV01.Compose(fixture.Settlement.Root, fixture.Request(31, 31), fixture.SettlementPackage);

        var manifest = composed.Manifest;
        Assert.Equal([1, 2, 3, 4], manifest.Overlays.Select(overlay => overlay.TemplateId));
        Assert.All(manifest.Overlays, overlay => Assert.Contains("#CITY-QUARTER-", overlay.SourceFilename));
        var settlement = manifest.GeneratedSettlement!;
        // A 24 × 24 settlement gives 576 source cells.
        Assert.Equal((24, 24, 576), (settlement.SettlementWidth, settlement.SettlementHeight, settlement.SourceCellCount));
        // One more source than the 70 RMD templates.
        Assert.Equal(71, composed.PreparedImport.SupplementalSources.Count);
        var map1 = composed.PreparedImport.LayerGrids.Single(grid => grid.LayerTag == "MAP1").Words;
        var map2 = composed.PreparedImport.LayerGrids.Single(grid => grid.LayerTag == "MAP2").Words;
        // Of the city's MAP1 the paired 45/46/47 walls and the palace pair and gate words (the A-type walls) stay,
        // rewritten to the fixed wall words; the rest is cleared.
        Assert.Equal((0x3030, 0, 0x3030, 0xB0B0), (map1[5 * 128 + 22], map1[6 * 128 + 6], map1[23 * 128 + 10], map2[23 * 128 + 10]));
        // 4 + 1 + 571 = 576, the SourceCellCount, so every settlement cell is either retained or
        // cleared.
        Assert.Equal((4, 1, 571), (settlement.RetainedATypeWallCount, settlement.RetainedOrdinaryWallCount, settlement.ClearedMapCellCount));

        // Without a settlement package, block (10,10) has no generated settlement. The template
        // word 0x9003 appears unchanged at (20,20) of the window's MAP1.
        var plain = ArenaWildernessMapCompositorV01.Compose(fixture.Settlement.Root, fixture.Request(10, 10));
        Assert.Null(plain.Manifest.GeneratedSettlement);
        Assert.Equal(0x9003, plain.PreparedImport.LayerGrids.Single(grid => grid.LayerTag == "MAP1").Words[20 * 128 + 20]);
    }

    [Fact]
    public void CompilesARuntimeWindowBehindThePinnedArchiveThenPlansTheExitAndTheShift()
    {
        var fixture = new WildernessFixture(root);
        var request = new ArenaWildernessRuntimeWindowRequestV01(fixture.Settlement.Plan.LocationId, fixture.Settlement.Plan.GeneratorSeed, "CITY1.MIF", 0, 30, 30);
        // The fixture's GLOBAL.BSA does not match the pinned hash, so the runtime entry refuses.
        // The rest of the test goes through fixture.CompileWindow instead.
        var refusal = Assert.Throws<InvalidDataException>(() => ArenaWildernessProductRuntimeV01.CompileWindow(fixture.Settlement.Root, request, fixture.SettlementPackage));
        Assert.StartsWith("GLOBAL.BSA hash mismatch", refusal.Message);

        // Leaving the city through its west gate from cell (1,12).
        var level = fixture.SettlementPackage.Levels.Single();
        // At 128 units per cell, position (192,1600) lies at (1.5, 12.5) in cells.
        var exit = ArenaWildernessProductRuntimeV01.PlanSettlementExit(fixture.SettlementPackage, level.LevelId, 0, 12, new ArenaMapPositionV01(192, 1600));
        Assert.Equal(("W", 2, 30, 30, new ArenaMapPositionV01(8084, 9792)), (exit.BoundarySide, exit.PointerDelta, exit.WindowBlockX, exit.WindowBlockY, exit.ArrivalPoint));

        var (window, entrances, record) = fixture.CompileWindow(exit.WindowBlockX, exit.WindowBlockY);
        // Each bound entrance becomes one INTERIOR_ENTER transition in the imported window.
        Assert.Equal(6, entrances.Entrances.Count);
        Assert.Equal(6, window.LevelTransitions.Count(transition => transition.Kind == "INTERIOR_ENTER"));
        var manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(record, window);
        Assert.Equal(window.Identity.MapId, manifest.MapId);
        var arrival = ArenaWildernessProductRuntimeV01.ResolveSettlementExitArrival(window, exit);
        // 8084 / 128 ≈ 63.2 and 9792 / 128 = 76.5, which gives arrival cell (63,76).
        Assert.Equal((63, 76), (arrival.ArrivalCellX, arrival.ArrivalCellY));

        // Near the west edge, the shift targets block 29. X moves by one 64-cell block: 3000 + 64
        // × 128 = 11192, while Y stays at 8000.
        Assert.True(ArenaWildernessProductRuntimeV01.TryPlanWindowShift(window.Identity.MapId, new ArenaMapPositionV01(3000, 8000), out var shift));
        Assert.Equal((29, 30, new ArenaMapPositionV01(11192, 8000)), (shift.DestinationBlockX, shift.DestinationBlockY, shift.DestinationPosition));
        Assert.Equal(ArenaWildernessProductRuntimeV01.BuildMapId(request.LocationId, 29, 30), shift.DestinationMapId);
        // At (8000,8000), inside the window, no shift is planned.
        Assert.False(ArenaWildernessProductRuntimeV01.TryPlanWindowShift(window.Identity.MapId, new ArenaMapPositionV01(8000, 8000), out _));

        var streaming = ArenaWildernessMapCompositorV01.PrepareStreamingSource(fixture.Settlement.Root, request.GeneratorSeed, "CITY1.MIF", fixture.SettlementPackage);
        // 4096 is the 64 × 64 template grid, 70 is the number of RMD templates and 576 is the
        // settlement cells.
        Assert.Equal(("PASS", 4096, 70, 576), (streaming.Result, streaming.TemplateGrid.TemplateIds.Count, streaming.Templates.Count, streaming.GeneratedSettlement.SourceCellCount));
    }

    [Fact]
    public void ResolvesTheBoundarySideOfAGateCell()
    {
        var package = new WildernessFixture(root).SettlementPackage;
        var level = package.Levels.Single().LevelId;

        // Cells on each edge map to that side. The corner (0,0) resolves to N, not W.
        Assert.Equal(["N", "E", "S", "W", "N"], new[] { (5, 0), (23, 5), (5, 23), (0, 5), (0, 0) }
            .Select(cell => ArenaWildernessProductRuntimeV01.ResolveBoundarySide(package, level, cell.Item1, cell.Item2)));
        // An interior cell on no boundary is refused.
        Assert.Throws<InvalidDataException>(() => ArenaWildernessProductRuntimeV01.ResolveBoundarySide(package, level, 5, 5));
    }
}
