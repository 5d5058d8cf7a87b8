/*
 * Tests building, extending, replacing and upgrading production map package stores, and loading
 * maps from them into the runtime world state. Each test compiles synthetic maps into a results
 * root through CompiledMaps and builds a store in a new folder with the V01 compiler. Some tests
 * then derive further stores with V03 or V04, and stores are checked with
 * AssertMapCompilerAccepts, which replays the sizes and hashes in the file manifest. StoredMap
 * reads one map's catalog entry, package and manifest back and turns them into a load plan. Enter
 * and Leave move the world between Active and Unloaded, so an opened door can be seen surviving a
 * trip to another map and back.
 */
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace Foundation.Tests.Stores;

public sealed class ProductionStoreTests : IDisposable
{
    private const string MapA = "ARENA-MAP-FIXED-STORY-10000001";
    private const string MapB = "ARENA-MAP-FIXED-STORY-10000002";
    /// <summary>
    /// CreateTempSubdirectory makes a unique folder, and Dispose deletes it with everything the
    /// tests write beneath it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("stores-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void V01BuildsAStoreFromAResultsRootThatTheMapCompilerAccepts()
    {
        // Two MIFs compile into maps A and B, and the resulting store holds 6 files for the 2
        // maps.
        var maps = CompiledMaps.Compile(root, "10000001.MIF", "10000002.MIF");
        var store = Path.Combine(root, "store");

        var result = ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsRoot, maps.Catalog, store);

        Assert.Equal(("PASS", 2, 6), (result.Result, result.PackagedMapCount, result.StoreFileCount));
        AssertMapCompilerAccepts(store);
    }

    [Fact]
    public void V01RefusesAnExistingOutputFolder()
    {
        var maps = CompiledMaps.Compile(root, "10000001.MIF");
        // The output folder is created beforehand, and Build refuses it with IOException.
        var store = Directory.CreateDirectory(Path.Combine(root, "store")).FullName;

        Assert.Throws<IOException>(() => ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsRoot, maps.Catalog, store));
    }

    [Fact]
    public void V01RefusesAResultWhoseArtifactHashDoesNotReplay()
    {
        var maps = CompiledMaps.Compile(root, "10000001.MIF");
        // A second compile of map A provides an artifact folder. One appended space changes the
        // manifest's bytes, and Build reports the failed hash replay inside an
        // InvalidDataException.
        var manifest = Path.Combine(maps.CompileAgain(MapA).ArtifactDirectory, "ARENA_MAP_PACKAGE_MANIFEST_V01.json");
        File.AppendAllText(manifest, " ");

        var error = Assert.Throws<InvalidDataException>(() => ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsRoot, maps.Catalog, Path.Combine(root, "store")));
        Assert.Contains("hash replay failed", error.InnerException!.Message);
    }

    [Fact]
    public void V01RefusesAnUnexpectedPassResultAndAMissingExpectedMap()
    {
        var maps = CompiledMaps.Compile(root, "10000001.MIF", "10000002.MIF");

        // A catalog holding only A meets B's PASS result in the results root and is refused.
        // Deleting B's attempt file afterwards leaves B expected by the full catalog but absent
        // from the results.
        var unexpected = Assert.Throws<InvalidDataException>(() => ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsRoot, maps.Only(MapA), Path.Combine(root, "a")));
        File.Delete(Path.Combine(maps.ResultsRoot, MapB + "--attempt-0001.json"));
        var missing = Assert.Throws<InvalidDataException>(() => ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsRoot, maps.Catalog, Path.Combine(root, "b")));

        Assert.StartsWith("Unexpected PASS result", unexpected.Message);
        Assert.Contains("missing=" + MapB + ";", missing.Message);
    }

    [Fact]
    public void V03ExtendsAStoreAndReplacesMapsInIt()
    {
        var maps = CompiledMaps.Compile(root, "10000001.MIF", "10000002.MIF");
        var baseStore = Path.Combine(root, "base");
        // The base store holds only map A, built from A's results alone.
        ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsFor(MapA), maps.Only(MapA), baseStore);

        // Extending with B adds one map, for a total of two. B is then recompiled and replaced in
        // the extended store, replacing one map and keeping the total at two.
        var extended = ArenaProductionMapPackageStoreCompilerV03.ExtendWithDirectMaps(baseStore, maps.ResultsFor(MapB), maps.Only(MapB), Path.Combine(root, "extended"));
        maps.CompileAgain(MapB);
        var replaced = ArenaProductionMapPackageStoreCompilerV03.ReplaceDirectMaps(Path.Combine(root, "extended"), maps.ResultsFor(MapB), maps.Only(MapB), Path.Combine(root, "replaced"));

        Assert.Equal(("PASS", "EXTEND_DIRECT_MAPS", 1, 2), (extended.Result, extended.Mode, extended.AddedMapCount, extended.FinalMapCount));
        Assert.Equal(("PASS", "REPLACE_DIRECT_MAPS", 1, 2), (replaced.Result, replaced.Mode, replaced.ReplacedMapCount, replaced.FinalMapCount));
        AssertMapCompilerAccepts(Path.Combine(root, "replaced"));
        // Extending the store again with B, which it already holds, is refused.
        Assert.Throws<InvalidDataException>(() => ArenaProductionMapPackageStoreCompilerV03.ExtendWithDirectMaps(Path.Combine(root, "extended"), maps.ResultsFor(MapB), maps.Only(MapB), Path.Combine(root, "again")));
        // The map compiler moves the starting dungeon's result out of the results root because of this refusal.
        Assert.StartsWith("Unexpected PASS result", Assert.Throws<InvalidDataException>(() => ArenaProductionMapPackageStoreCompilerV03.ReplaceDirectMaps(Path.Combine(root, "extended"), maps.ResultsRoot, maps.Only(MapB), Path.Combine(root, "again"))).Message);
    }

    [Fact]
    public void V04UpgradesTheEncounterProfilesOfAStore()
    {
        var maps = CompiledMaps.Compile(root, "10000001.MIF", "10000002.MIF");
        // stale copies the maps with every record's encounter profile set to FailClosed.
        // Recompiling B through it gives B a fail-closed profile, while A's result stays as first
        // compiled.
        var stale = maps with { Catalog = maps.With(maps.Catalog.Records.Select(record => record with { EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.FailClosed(record.MapFamily) })) };
        stale.CompileAgain(MapB);
        ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsRoot, maps.Catalog, Path.Combine(root, "base"));

        // Both packages are rewritten, but only B's changes, and its profile comes back as
        // DungeonMode3.
        var result = ArenaProductionMapPackageStoreCompilerV04.UpgradeEncounterProfiles(Path.Combine(root, "base"), Path.Combine(root, "profiled"));

        Assert.Equal(("PASS", 2, 1, 2), (result.Result, result.RewrittenPackageCount, result.ChangedPackageCount, result.RoomPackageCount));
        Assert.Equal(ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(), StoredMap.Read(Path.Combine(root, "profiled"), MapB).Package.Identity.EncounterEnvironmentProfile);
        AssertMapCompilerAccepts(Path.Combine(root, "profiled"));
    }

    [Fact]
    public void LoaderPreparesStoredMapsAndTheMapStateCrossesATransition()
    {
        var maps = CompiledMaps.Compile(root, "10000001.MIF", "10000002.MIF");
        var store = Path.Combine(root, "store");
        ArenaProductionMapPackageStoreCompilerV01.Build(maps.ResultsRoot, maps.Catalog, store);
        // One world state carries both maps' persistent state and the lifecycle across the whole
        // trip.
        var world = new ArenaWorldRuntimeStateV01();
        var mapA = StoredMap.Read(store, MapA);

        // The first visit to A, without restore, creates new state. Opening its first door marks a
        // change to look for on the return.
        var stateA = Enter(world, mapA.Prepare(world, restore: false));
        var door = mapA.Package.DoorDescriptors.First().DoorId;
        stateA.DoorOpenById[door] = true;
        Leave(world);
        // The return context records that B is entered from A, through that door, at the player's
        // position.
        world.ReturnContextByDestinationMapId[MapB] = new ArenaMapReturnContextV01
        {
            DestinationMapId = MapB, SourceMapId = MapA, SourceLocationId = stateA.LocationId, SourceLevelId = stateA.LastLevelId,
            SourceTransitionId = door, SourcePosition = stateA.PlayerPosition, GameSessionGenerationId = 1, WorldGenerationId = 1
        };
        Enter(world, StoredMap.Read(store, MapB).Prepare(world, restore: false));
        Leave(world);
        // ResolveArrival turns cell 01:01 of A's first level into the arrival cell and point used
        // for the return.
        var returnCell = ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(mapA.Package,
            ArenaMapTransitionDestinationRuntimeV01.ParseCell(mapA.Entry.LevelIds[0] + ":cell:01:01"));

        // A already has stored state, so preparing it again without restore is refused.
        Assert.Throws<InvalidOperationException>(() => mapA.Prepare(world, restore: false));
        // Restoring finds the stored state, and the door opened earlier is still open.
        var back = mapA.Prepare(world, restore: true, returnCell.ArrivalCellId, returnCell.ArrivalPoint);
        Assert.True(back.StateExists);
        Assert.True(Enter(world, back).DoorOpenById[door]);
    }

    private static void Leave(ArenaWorldRuntimeStateV01 world)
    {
        // Leaving clears the loaded flag and sets the lifecycle to Unloaded, undoing what Enter
        // sets.
        world.RequireCurrent().IsLoaded = false;
        world.Lifecycle = ArenaProductionMapLifecycleV01.Unloaded;
    }

    /// <summary>Puts the player on the planned map: the stored state is reused, a new map gets fresh state.</summary>
    private static ArenaPersistentMapStateV01 Enter(ArenaWorldRuntimeStateV01 world, ArenaProductionMapLoadPlanV01 plan)
    {
        var state = plan.StateExists ? world.Maps[plan.MapId] : new ArenaPersistentMapStateV01
        {
            MapId = plan.MapId, LocationId = plan.LocationId, PackageSha256 = plan.PackageSha256, PackageCompilerId = plan.PackageCompilerId,
            PresentationCompilerId = plan.PresentationCompilerId, MapFamily = plan.MapFamily, GameSessionGenerationId = plan.GameSessionGenerationId,
            WorldGenerationId = plan.WorldGenerationId, MapGenerationId = plan.MapGenerationId
        };
        (state.LastLevelId, state.LastArrivalAnchorId, state.PlayerPosition, state.IsLoaded) = (plan.LevelId, plan.ArrivalAnchorId, plan.ArrivalPoint, true);
        // The state is stored back under the map id, which is where a later restore looks for it.
        world.Maps[plan.MapId] = state;
        (world.CurrentMapId, world.CurrentLocationId, world.CurrentLevelId, world.CurrentArrivalAnchorId) = (plan.MapId, plan.LocationId, plan.LevelId, plan.ArrivalAnchorId);
        world.Lifecycle = ArenaProductionMapLifecycleV01.Active;
        // Validate runs only after every world and map field is set, so the check sees the
        // finished entry.
        world.Validate();
        return state;
    }

    /// <summary>The checks the map compiler's MapPipeline makes on every store it hands on.</summary>
    internal static void AssertMapCompilerAccepts(string store)
    {
        // The catalog must carry its schema id, and the file manifest must read PASS and list
        // every payload file.
        using var catalog = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(store, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json")));
        Assert.Equal("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01", catalog.RootElement.GetProperty("schema_id").GetString());
        using var manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(store, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json")));
        var rootElement = manifest.RootElement;
        Assert.Equal(("ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01", "PASS"),
            (rootElement.GetProperty("schema").GetString(), rootElement.GetProperty("result").GetString()));
        var rows = rootElement.GetProperty("files").EnumerateArray().ToArray();
        foreach (var row in rows)
        {
            var relative = row.GetProperty("relative_path").GetString()!;
            // A path fails if it has an empty, "." or ".." segment, a leading or trailing slash, a
            // colon or a backslash.
            Assert.DoesNotMatch(@"(^|/)\.{0,2}(/|$)|[:\\]", relative); // Safety.SafeChild's portable relative path
            var bytes = File.ReadAllBytes(Path.Combine(store, relative));
            // Each file's byte count and lowercase SHA-256 must equal its manifest row.
            Assert.Equal(row.GetProperty("bytes").GetInt64(), bytes.LongLength);
            Assert.Equal(row.GetProperty("sha256").GetString(), Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)));
        }
        // The totals must equal the row count and the byte sum, and the catalog file must itself
        // be one of the rows.
        Assert.Equal(rows.Length, rootElement.GetProperty("payload_file_count").GetInt32());
        Assert.Equal(rows.Sum(row => row.GetProperty("bytes").GetInt64()), rootElement.GetProperty("payload_bytes").GetInt64());
        Assert.Contains(rows, row => row.GetProperty("relative_path").GetString() == "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json");
    }
}

/// <summary>One map read back from a store: its catalog entry, decoded package and manifest.</summary>
internal sealed record StoredMap(ArenaProductionMapPackageCatalogBuildEntryV01 Entry, ArenaNormalizedMapPackage Package, ArenaMapPackageManifestV01 Manifest)
{
    /// <summary>
    /// Snake_case naming matches the store's JSON files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static StoredMap Read(string store, string mapId)
    {
        // Single throws unless exactly one catalog entry has the map id.
        var catalog = JsonSerializer.Deserialize<ArenaProductionMapPackageCatalogBuildV01>(File.ReadAllBytes(Path.Combine(store, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json")), Json)!;
        var entry = catalog.Entries.Single(value => value.MapId == mapId);
        // The package is stored gzipped and is decoded before deserializing, while the manifest is
        // read as plain JSON.
        return new(entry,
            JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(ArenaProductionMapPackageStoreCompilerV01.DecodeGzip(File.ReadAllBytes(Path.Combine(store, entry.PackageRelativePath))), Json)!,
            JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(File.ReadAllBytes(Path.Combine(store, entry.ManifestRelativePath)), Json)!);
    }

    /// <summary>
    /// This always asks for the entry's first level, with fixed generation ids of 1 and true after
    /// the restore flag. arrivalId and point default to empty and null for a fresh entry.
    /// </summary>
    public ArenaProductionMapLoadPlanV01 Prepare(ArenaWorldRuntimeStateV01 world, bool restore, string arrivalId = "", ArenaMapPositionV01? point = null) =>
        ArenaProductionMapLoaderRuntimeV01.Prepare(Package, Manifest, new ArenaProductionMapLoadRequestV01(Entry.MapId, Entry.LocationId,
            Entry.LevelIds[0], arrivalId, Entry.PackageSha256, 1, 1, 1, restore, true, point), world);
}
