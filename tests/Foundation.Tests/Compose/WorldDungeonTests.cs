/*
 * Builds synthetic GLOBAL.BSA source sets in a per-test temporary directory and checks the
 * world-map source catalog, the CITYDATA.65 decoder, procedural dungeon binding and composition,
 * the random-dungeon plan generator and the palace level markers against them. Where a production
 * compiler refuses the synthetic files on an identity check, the test asserts that refusal and
 * then repeats the compiler's later steps by hand on the same data. The catalog from
 * ArenaWorldMapSourceCatalogBuilderV01.Build is the shared input, and later steps look its records
 * up by MIF name. Dispose removes the directory after each test.
 */
using System.Security.Cryptography;
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace Foundation.Tests.Compose;

public sealed class WorldDungeonTests : IDisposable
{
    /// <summary>
    /// Passed to the hand-built procedural binding registry as its city-data identity. The compiler
    /// refuses the synthetic CITYDATA.65 that the test writes, with an identity mismatch, so the
    /// test supplies this value itself.
    /// </summary>
    private const string PinnedCityData = "db2dd184d96e7fb8df052d8e157b2bf2f15ccf6e37e53d8a943f0dd9a7ed5ab2";
    /// <summary>
    /// GUID format N gives 32 hex digits with no dashes, so each test instance gets its own
    /// directory; xUnit creates a new instance for every test.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "compose-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The existence check matters because the plan-generator test never writes any files, so
        // its directory is never created.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// Writes the standard source set: the random-dungeon files from ComposeFiles, the sample
    /// TOWER1.MIF, and the sample INF stored through ScrambleInf as TEST.INF, with any extra pairs
    /// appended last. The catalog built from this set holds three MIF records, TOWER1.MIF,
    /// RANDOM1.MIF and BLANK.MIF, as the first two tests show. The returned path is the directory
    /// that the builders and compilers read.
    /// </summary>
    private string WriteSources(params (string, byte[])[] extra) => ComposeFiles.WriteGlobal(root,
        [.. ComposeFiles.RandomDungeonSources(),
         ("TOWER1.MIF", SyntheticArenaFiles.SampleMif()),
         ("TEST.INF", SyntheticArenaFiles.ScrambleInf(SyntheticArenaFiles.SampleInf)), .. extra]);

    [Fact]
    public void BuildsTheWorldMapSourceCatalogFromMifsAndInfsInGlobalBsa()
    {
        // The catalog is built from the MIF and INF files alone; this test writes nothing else
        // into the directory.
        var catalog = ArenaWorldMapSourceCatalogBuilderV01.Build(WriteSources());

        // Three records: TOWER1.MIF here, and RANDOM1.MIF and BLANK.MIF from the random-dungeon
        // sources.
        Assert.Equal(3, catalog.SourceRecordCount);
        var tower = catalog.Records.Single(record => record.MifName == "TOWER1.MIF");
        Assert.Equal(("ARENA-SOURCE-MIF-BSA-TOWER1", "TOWER_TEMPLATE", "SOURCE_TEMPLATE", "GLOBAL.BSA"),
            (tower.SourceRecordId, tower.MapFamily, tower.SourceKind, tower.SourceContainer));
        // The recorded hash is the lowercase hex SHA-256 of the MIF bytes exactly as written, so
        // any change to SampleMif changes this value.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(SyntheticArenaFiles.SampleMif())), tower.MifSha256);
        // TEST.INF is linked by its filename even though its bytes were stored through
        // ScrambleInf. The sample MIF's single 6 by 5 level names that INF.
        Assert.Equal(["TEST.INF"], tower.InfSources.Select(source => source.Filename));
        Assert.Equal((6, 5, "TEST.INF"), (tower.Levels.Single().Width, tower.Levels.Single().Height, tower.Levels.Single().InfoReferences.Single()));
        var rooms = catalog.Records.Single(record => record.MifName == "RANDOM1.MIF");
        Assert.Equal((32, "RANDOM_DUNGEON_ROOM_SET"), (rooms.Levels.Count, rooms.MapFamily));

        // Round trip: the catalog is written under an out subfolder and loaded back, and both
        // sides are compared as Serialize output, so the check covers everything Serialize emits.
        var path = Path.Combine(root, "out", "catalog.json");
        ArenaWorldMapSourceCatalogBuilderV01.Write(catalog, path);
        Assert.Equal(ArenaWorldMapSourceCatalogBuilderV01.Serialize(catalog), ArenaWorldMapSourceCatalogBuilderV01.Serialize(ArenaWorldMapSourceCatalogBuilderV01.Load(path)));
    }

    [Fact]
    public void DecodesTheLocationFileAndBindsProceduralDungeonsBehindThePinnedHash()
    {
        // Slot 5 of province 2 is an empty record: an unused settlement slot. Slots 32/33 are
        // the named story dungeons, 34..47 the unnamed procedural ones.
        var cityData = ComposeFiles.CityData((province, slot) => (province, slot) switch
        {
            (2, 5) => null,
            (_, 32 or 33) => ("Story " + slot, (byte)0),
            (_, >= 34) => ("", (byte)0),
            _ => ("Town " + slot, (byte)1)
        });
        // CITYDATA.65 goes into the same directory before the catalog is built, so both compilers
        // below find it next to the BSA sources.
        var dir = WriteSources();
        File.WriteAllBytes(Path.Combine(dir, "CITYDATA.65"), cityData);
        var catalog = ArenaWorldMapSourceCatalogBuilderV01.Build(dir);

        // A one-line DISKS.BAK gives the story binding builder something to read. Its content
        // fails that builder's identity check, which is the refusal asserted next.
        File.WriteAllText(Path.Combine(dir, "DISKS.BAK"), "copy a:\\CRYPT.MIF 00000001.mif\n");
        Assert.StartsWith("DISKS.BAK identity mismatch", Assert.Throws<InvalidDataException>(() => ArenaWorldDungeonLocationCompilerV01.BuildFixedStoryBindingRegistry(dir, catalog)).Message);
        // The procedural builder refuses the synthetic city data on its identity check, so nothing
        // past that point runs inside the compiler.
        var refusal = Assert.Throws<InvalidDataException>(() => ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonBindingRegistry(dir, catalog));
        Assert.StartsWith("CITYDATA.65 identity mismatch", refusal.Message);

        // Behind the check: decode, then bind every procedural slot as the compiler does.
        var registry = ArenaCityData65DecoderV01.Decode(cityData, Convert.ToHexStringLower(SHA256.HashData(cityData)));
        // 9 provinces of 48 slots each give 432 locations; the empty slot still counts as a
        // location.
        Assert.Equal((9, 432), (registry.Provinces.Count, registry.Locations.Count));
        // Only the null record for province 2, slot 5 is inactive. It still gets an ID built from
        // the two zero-padded numbers and the CityState class.
        var unused = registry.Locations.Single(location => !location.Active);
        Assert.Equal(("ARENA-LOCATION-P02-S05", ArenaWorldLocationClassV02.CityState), (unused.LocationId, unused.LocationClass));
        // Slots 32 and 33 become SpecialNamed and keep the name the fixture gave them.
        var story = registry.Locations.Single(location => location.ProvinceIndex == 1 && location.SourceSlot == 33);
        Assert.Equal((true, "Story 33"), (story.SpecialNamed, story.SourceName));
        var town = registry.Locations.Single(location => location.ProvinceIndex == 4 && location.SourceSlot == 9);
        // The source seed packs the world coordinates as (X << 16) | Y: for X 19 and Y 24 that is
        // 1,245,184 + 24 = 1,245,208. The flag byte 1 that the fixture gives towns comes back as
        // AuthoredFlags.
        Assert.Equal((ArenaWorldLocationClassV02.Town, 19, 24, 1, (uint)((19 << 16) | 24)), (town.LocationClass, town.WorldX, town.WorldY, town.AuthoredFlags, town.SourceSeed));
        var province = registry.RequireProvince("ARENA-PROVINCE-P04");
        // The continental bounds come from the ComposeFiles fixture; RequireProvince looks the
        // province up by its P-numbered ID.
        Assert.Equal((40, 80, 100, 50), (province.ContinentalX, province.ContinentalY, province.ContinentalWidth, province.ContinentalHeight));

        var blank = catalog.Records.Single(record => record.MifName == "BLANK.MIF");
        var rooms = catalog.Records.Single(record => record.MifName == "RANDOM1.MIF");
        var info = rooms.InfSources.Single();
        // Keeps active hidden-coordinate candidates in slots 34 and up. IDs are zero-padded, so
        // province 3, slot 40 gives ARENA-PROCEDURAL-DUNGEON-BINDING-P03-S40. Each seed comes from
        // ComputeProceduralDungeonSeed over the province index and world position, and every
        // binding points at the BLANK.MIF and RANDOM1.MIF records.
        var bindings = registry.Locations
            .Where(location => location.Active && location.HiddenCoordinateCandidate && location.SourceSlot >= 34)
            .Select(location => new ArenaProceduralDungeonLocationBindingV01(
                $"ARENA-PROCEDURAL-DUNGEON-BINDING-P{location.ProvinceIndex:D2}-S{location.SourceSlot:D2}",
                blank.SourceRecordId, rooms.SourceRecordId, location.ProvinceIndex, location.ProvinceId, location.SourceSlot,
                location.LocationId, location.SourceName, location.WorldX, location.WorldY, location.AuthoredFlags,
                ArenaWorldDungeonLocationCompilerV01.ComputeProceduralDungeonSeed(location.ProvinceIndex, location.WorldX, location.WorldY),
                location.DestinationMapId, location.ArrivalAnchorId, false,
                ArenaWorldDungeonLocationCompilerV01.ProceduralSeedAuthority,
                ArenaWorldDungeonLocationCompilerV01.DirectWorldFootprintAuthority,
                ArenaWorldDungeonLocationCompilerV01.SessionFourLevelOverrideAuthority))
            .ToArray();
        // The registry is filled in by hand with a PASS status, the PinnedCityData constant, the
        // catalog's BSA hash, both MIF hashes and the RANDOM1.MIF INF hash. Its count is
        // bindings.Length, so it matches the array passed with it.
        var bindingRegistry = new ArenaProceduralDungeonLocationBindingRegistryV01(
            ArenaWorldDungeonLocationCompilerV01.ProceduralBindingSchema, "PASS", ArenaWorldDungeonLocationCompilerV01.CompilerId,
            PinnedCityData, catalog.GlobalBsaSha256, blank.MifSha256, rooms.MifSha256, info.Sha256, bindings.Length, bindings);
        // Validate must accept this hand-built registry before it feeds the production catalog; an
        // exception here fails the test.
        bindingRegistry.Validate();

        var production = ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonProductionCatalog(bindingRegistry, catalog);
        // 126 is 9 provinces times the 14 slots from 34 to 47, so there is one production record
        // per binding.
        Assert.Equal(126, production.Records.Count);
        var binding = bindings.Single(value => value.LocationId == "ARENA-LOCATION-P03-S40");
        // An override keyed by province 3 and slot 40 matches exactly this binding, which is why
        // the request below has ForceFourLevels set.
        var overrides = new ArenaProceduralDungeonFourLevelOverrideStateV01(
            ArenaWorldDungeonLocationCompilerV01.FourLevelOverrideStateSchema, [new ArenaProceduralDungeonFourLevelOverrideKeyV01(3, 40)]);
        var request = ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonCompositionRequest(binding, bindingRegistry, catalog, overrides);
        // The map ID is the location ID with MAP- inserted after ARENA-, so ARENA-LOCATION-P03-S40
        // becomes ARENA-MAP-LOCATION-P03-S40.
        Assert.Equal(("ARENA-MAP-LOCATION-P03-S40", true, "RD1.INF"), (request.MapId, request.ForceFourLevels, request.InfoName));

        // Compose is given the source directory as well as the request, and the forced override
        // shows up as four levels.
        var composed = ArenaRandomDungeonMapCompositorV01.Compose(dir, request);
        Assert.Equal(4, composed.Manifest.LevelCount);
        Assert.Equal(6, composed.Manifest.Transitions.Count);
    }

    /// <summary>
    /// The generator call runs on a pool thread under a 30-second WaitAsync. A plan loop that never
    /// ends therefore ends in a TimeoutException, which ThrowsAsync reports as the wrong exception
    /// type, instead of hanging the run.
    /// </summary>
    [Fact]
    public async Task RandomDungeonPlanRefusesAGeneratorStateThatCanNeverTurnUpAnotherConnector()
    {
        // From state 0 every draw is 0, so each outgoing connector would repeat the incoming one.
        var refusal = await Assert.ThrowsAsync<InvalidDataException>(() => Task.Run(() =>
            ArenaRandomDungeonMapCompositorV01.GeneratePlan(0, false, false, "NOT_APPLICABLE")).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("cannot yield a different connector selector", refusal.Message);
    }

    [Fact]
    public void BuildsThePalaceLevelMarkersBehindThePinnedImperialPalaceMif()
    {
        // Four 6x5 levels, each with its own INF: a *LEVELDOWN (0x0404) above a *LEVELUP (0x0303) at
        // (3,1) or (3,3), each in a niche whose only approach is (3,2).
        SyntheticArenaFiles.SyntheticMifLevel Level(int index, params (int Y, ushort Word)[] stairs)
        {
            // Builds one 6 by 5 level. In the second array, indexed row-major as y * 6 + x, the
            // border and cells (2,1), (4,1), (2,3) and (4,3) get 0x0202, and each stair word goes
            // in column 3 of its row. The pattern test parses as (y is 1 or 3) && (x is 2 or 4). A
            // stair at (3,1) thus has 0x0202 to its left, right and above, leaving (3,2) as its
            // only open neighbour.
            var map1 = new ushort[30];
            for (var y = 0; y < 5; y++)
                for (var x = 0; x < 6; x++)
                    if (x == 0 || y == 0 || x == 5 || y == 4 || (y is 1 or 3 && x is 2 or 4)) map1[y * 6 + x] = 0x0202;
            foreach (var (y, word) in stairs) map1[y * 6 + 3] = word;
            return new($"PAL{index}.INF", new ushort[30], map1, new ushort[30]);
        }
        // Each level-down sits on the same cell as the next level's level-up: level 0 (3,1) to
        // level 1 (3,1), level 1 (3,3) to level 2 (3,3), and level 2 (3,1) to level 3 (3,1).
        var palace = SyntheticArenaFiles.Mif(6, 5, (192, 192), Level(0, (1, 0x0404)), Level(1, (1, 0x0303), (3, 0x0404)),
            Level(2, (3, 0x0303), (1, 0x0404)), Level(3, (1, 0x0303)));
        // The palace MIF and its four INFs are the only files written, so the catalog holds a
        // single record.
        var dir = ComposeFiles.WriteGlobal(root, [("IMPPAL.MIF", palace),
            .. Enumerable.Range(0, 4).Select(index => ($"PAL{index}.INF", SyntheticArenaFiles.ScrambleInf(SyntheticArenaFiles.SampleInf)))]);
        var catalog = ArenaWorldMapSourceCatalogBuilderV01.Build(dir);
        // The production path refuses this synthetic palace on its identity or level-count check,
        // so the markers are built directly below.
        Assert.Equal("Imperial Palace source identity or level denominator changed.",
            Assert.Throws<InvalidDataException>(() => ArenaQuestPalaceMapCompilerV01.BuildProductionCatalog(dir, catalog)).Message);

        // Behind the pin: the palace record's own markers, as the compiler reads them.
        var record = catalog.Records.Single();
        Assert.Equal((4, 4), (record.Levels.Count, record.InfSources.Count));
        // Called with the palace compiler's own map, location and MIF names, so the marker IDs
        // below are built from those constants.
        var markers = ArenaFixedMapLevelTransitionCompilerV01.BuildSingleMapRuntimeMarkers(dir, catalog, record,
            ArenaQuestPalaceMapCompilerV01.MapId, ArenaQuestPalaceMapCompilerV01.LocationId, ArenaQuestPalaceMapCompilerV01.SourceMifName);
        // Six markers: three level-downs on levels 0 to 2 and three level-ups on levels 1 to 3.
        Assert.Equal(6, markers.Count);
        Assert.All(markers, marker => Assert.Equal(("VALID_LEVEL_CHANGE", "RECIPROCAL_MARKER_REQUIRED"), (marker.Disposition, marker.ReciprocityPolicy)));
        // The level-down of level index 2 at (3,1) is named L002 and leads to the final level's
        // cell (3,1), where level 3's level-up stands.
        Assert.Contains(markers, marker => marker.TransitionId == ArenaQuestPalaceMapCompilerV01.MapId + ":L002:transition:level-down:03:01"
            && marker.DestinationId == ArenaQuestPalaceMapCompilerV01.FinalLevelId + ":cell:03:01");
    }
}
