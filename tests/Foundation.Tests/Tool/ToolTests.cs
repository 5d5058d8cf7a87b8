/*
 * Runs the tool's commands through Program.Main against a temporary folder created for each test.
 * The constructor writes a GLOBAL.BSA holding two eight-digit MIFs, IMPPAL.MIF and the scrambled
 * TEST.INF, plus a zero-filled CITYDATA.65 and a one-line DISKS.BAK. It then builds the world
 * catalog that every test starts from. Map commands write into build/runs/<run id>/results.
 * Helpers import one map into a one-record catalog and build a base store from 00000001.MIF, which
 * the store tests then upgrade, extend or replace. Console output is captured under a lock, and
 * Dispose deletes the whole folder.
 */
using System.Text.Json;
using Foundation.Tests.Stores;
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace Foundation.Tests.Tool;

/// <summary>
/// The foundation tool's commands run through Program.Main on a synthetic Arena folder: two fixed-story
/// MIFs compile and go into stores for real; the world, dungeon and palace commands stop at the
/// pinned hashes of the original files.
/// </summary>
public sealed class ToolTests : IDisposable
{
    /// <summary>
    /// Console.Out and Console.Error are process-wide. The static lock stops overlapping Run calls
    /// from swapping each other's writers or mixing their captured text.
    /// </summary>
    private static readonly object ConsoleLock = new();
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own GUID-named root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "tool-" + Guid.NewGuid().ToString("N"));
    private readonly string arena;
    private readonly string catalog;

    public ToolTests()
    {
        arena = Path.Combine(root, "arena");
        Directory.CreateDirectory(arena);
        var inf = SyntheticArenaFiles.ScrambleInf(SyntheticArenaFiles.SampleInf);
        File.WriteAllBytes(Path.Combine(arena, "GLOBAL.BSA"), SyntheticArenaFiles.Bsa(
            ("00000001.MIF", SyntheticArenaFiles.SampleMif()), ("00000002.MIF", SyntheticArenaFiles.SampleMif()),
            ("IMPPAL.MIF", SyntheticArenaFiles.SampleMif()), ("TEST.INF", inf)));
        // Right length, all zeros. The settlement and procedural-dungeon commands get past reading
        // it but stop at its identity check, as the theory below expects.
        File.WriteAllBytes(Path.Combine(arena, "CITYDATA.65"), new byte[ArenaCityData65DecoderV01.FileLength]);
        File.WriteAllText(Path.Combine(arena, "DISKS.BAK"), "copy a:\\start.mif 00000001.mif\r\n");
        catalog = Path.Combine(root, "catalogs", "world.json");
        // Asserting here means a broken catalog build fails every test at once, instead of each
        // test failing later on a missing world.json.
        Assert.Equal(0, Run("catalog", "build", "--source-root", arena, "--output", catalog).Exit);
    }

    public void Dispose()
    {
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    /// <summary>
    /// The finally block restores the original writers even when Main throws, so later tests and
    /// the test runner keep their console.
    /// </summary>
    private static (int Exit, string Out, string Error) Run(params string[] args)
    {
        lock (ConsoleLock)
        {
            var (output, error, oldOut, oldError) = (new StringWriter(), new StringWriter(), Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try { return (Program.Main(args), output.ToString(), error.ToString()); }
            finally { Console.SetOut(oldOut); Console.SetError(oldError); }
        }
    }

    /// <summary>
    /// The command is split on spaces ("import map" becomes two arguments), then comes the fixed
    /// option set every map command receives, then the caller's extra arguments.
    /// </summary>
    private string[] MapCommand(string command, string catalogPath, string runId, params string[] extra) =>
        [.. command.Split(' '), "--source-root", arena, "--catalog", catalogPath, "--normalized-root", Path.Combine(root, "normalized"),
            "--output", Path.Combine(root, "build"), "--profile", "CLASSIC_ORIGINAL", "--run-id", runId, "--validate",
            "--production-compact", "--compile-population", "--compile-loot", "--compile-automap", "--compile-transitions", .. extra];

    private string Results(string runId) => Path.Combine(root, "build", "runs", runId, "results");

    /// <summary>
    /// For example, "00000001.MIF" becomes "ARENA-MAP-FIXED-STORY-00000001".
    /// </summary>
    private static string MapId(string mifName) => "ARENA-MAP-FIXED-STORY-" + Path.GetFileNameWithoutExtension(mifName);

    /// <summary>Compiles one map under its own run id and writes a catalog holding just that map.</summary>
    private string ImportOne(string mifName, string runId)
    {
        // Each run id gets its own results folder, so maps imported under different runs never
        // mix.
        var result = Run(MapCommand("import map", catalog, runId, "--map-id", MapId(mifName)));
        Assert.True(result.Exit == 0, result.Error);
        // The full catalog is reloaded and filtered by MIF name. SourceRecordCount is set to 1 to
        // match the single record kept, and the file is saved as catalogs/<run id>.json.
        var full = ArenaWorldMapSourceCatalogBuilderV01.Load(catalog);
        string path = Path.Combine(root, "catalogs", runId + ".json");
        ArenaWorldMapSourceCatalogBuilderV01.Write(
            full with { Records = full.Records.Where(value => value.MifName == mifName).ToArray(), SourceRecordCount = 1 }, path);
        return path;
    }

    private string BuildStore()
    {
        // Always RUN-A, so any test calling BuildStore can also use Results("RUN-A") and
        // catalogs/RUN-A.json, as the replace test does.
        string expected = ImportOne("00000001.MIF", "RUN-A");
        string store = Path.Combine(root, "store", "base");
        var build = Run("package-store", "build", "--results-root", Results("RUN-A"), "--expected-catalog", expected,
            "--output", store, "--result-output", Path.Combine(root, "BASE_RESULTS.json"));
        Assert.True(build.Exit == 0, build.Error);
        return store;
    }

    private static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void CatalogBuildWritesOneRecordPerMif()
    {
        // The comparison is order-sensitive; TEST.INF gets no record because only MIF entries
        // become maps.
        Assert.Equal(["00000001.MIF", "00000002.MIF", "IMPPAL.MIF"],
            ArenaWorldMapSourceCatalogBuilderV01.Load(catalog).Records.Select(record => record.MifName));
    }

    [Fact]
    public void ImportMapCompilesTheMapIntoItsRunResults()
    {
        var run = Run(MapCommand("import map", catalog, "RUN-1", "--map-id", MapId("00000001.MIF")));

        Assert.Equal(0, run.Exit);
        // The first attempt's file is named <map id>--attempt-0001.json.
        var result = Json(Path.Combine(Results("RUN-1"), MapId("00000001.MIF") + "--attempt-0001.json"));
        Assert.Equal("PASS", result.GetProperty("result").GetString());
        // Order-sensitive: exactly the normalized map and the package manifest, with nothing else
        // hashed.
        Assert.Equal(["ARENA_MAP_FIXED_STORY_00000001_NORMALIZED_MAP_V02.json.gz", "ARENA_MAP_PACKAGE_MANIFEST_V01.json"],
            result.GetProperty("artifact_hashes").EnumerateObject().Select(property => property.Name));
    }

    [Fact]
    public void AMapThatFailsToCompileFailsTheCommandWithItsMessage()
    {
        // The archive changes after the catalog was built, so the map no longer matches its record.
        File.WriteAllBytes(Path.Combine(arena, "GLOBAL.BSA"), SyntheticArenaFiles.Bsa(("00000001.MIF", SyntheticArenaFiles.SampleMif())));

        var run = Run(MapCommand("import map", catalog, "RUN-1", "--map-id", MapId("00000001.MIF")));

        Assert.Equal(1, run.Exit);
        Assert.Contains("GLOBAL.BSA", run.Error);
        // Passes when the results folder is absent or empty, so a failed compile must leave no
        // attempt file.
        Assert.False(Directory.Exists(Results("RUN-1")) && Directory.EnumerateFiles(Results("RUN-1")).Any());
    }

    [Theory]
    [InlineData("settlement build", "Settlement compiler CITYDATA.65 identity mismatch.")]
    [InlineData("procedural-dungeons build", "CITYDATA.65 identity mismatch: ")]
    [InlineData("fixed-dungeons build", "DISKS.BAK identity mismatch: ")]
    [InlineData("quest-palace build", "Imperial Palace source identity or level denominator changed.")]
    public void WorldDungeonAndPalaceCommandsStopAtTheOriginalFilePins(string command, string message)
    {
        string outputs = Path.Combine(root, "outputs");
        // Every output option these commands might require is passed along with --all, so each
        // command can only fail at its source identity check, never on a missing argument.
        var run = Run(MapCommand(command, catalog, "RUN-1", "--all",
            "--settlement-catalog-output", Path.Combine(outputs, "settlements.json"), "--compile-interiors",
            "--binding-output", Path.Combine(outputs, "bindings.json"),
            "--transition-registry-output", Path.Combine(outputs, "transitions.json"),
            "--production-catalog-output", Path.Combine(outputs, "production.json")));

        Assert.Equal(1, run.Exit);
        Assert.Contains("InvalidDataException: " + message, run.Error);
        // The outputs folder must not exist, so each command fails before writing anything.
        Assert.False(Directory.Exists(outputs));
    }

    [Fact]
    public void PackageStoreBuildWritesTheStoreAndItsResult()
    {
        string store = BuildStore();

        Assert.Equal("PASS", Json(Path.Combine(root, "BASE_RESULTS.json")).GetProperty("result").GetString());
        Assert.Equal(MapId("00000001.MIF"), Json(Path.Combine(store, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json"))
            .GetProperty("entries").EnumerateArray().Single().GetProperty("map_id").GetString());
        Assert.True(File.Exists(Path.Combine(store, "maps", MapId("00000001.MIF") + ".json.gz")));
    }

    [Fact]
    public void PackageStoreUpgradeEncounterProfilesWritesTheUpgradedStore()
    {
        string store = BuildStore();

        var run = Run("package-store", "upgrade-encounter-profiles", "--base-store", store,
            "--output", Path.Combine(root, "store", "profiled"), "--result-output", Path.Combine(root, "PROFILE_RESULTS.json"));

        Assert.True(run.Exit == 0, run.Error);
        Assert.Equal("PASS", Json(Path.Combine(root, "PROFILE_RESULTS.json")).GetProperty("result").GetString());
        Assert.True(File.Exists(Path.Combine(root, "store", "profiled", "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json")));
    }

    [Fact]
    public void PackageStoreExtendDirectAddsTheNewMaps()
    {
        string store = BuildStore();
        // The second map gets its own run, so RUN-B's results hold only the map being added.
        string added = ImportOne("00000002.MIF", "RUN-B");

        var run = Run("package-store", "extend-direct", "--base-store", store, "--direct-results-root", Results("RUN-B"),
            "--direct-expected-catalog", added, "--output", Path.Combine(root, "store", "extended"),
            "--result-output", Path.Combine(root, "EXTEND_RESULTS.json"));

        Assert.True(run.Exit == 0, run.Error);
        var result = Json(Path.Combine(root, "EXTEND_RESULTS.json"));
        // One base map plus one added map gives a final count of 2.
        Assert.Equal((1, 1, 2), (result.GetProperty("base_map_count").GetInt32(), result.GetProperty("added_map_count").GetInt32(),
            result.GetProperty("final_map_count").GetInt32()));
    }

    [Fact]
    public void PackageStoreReplaceDirectReplacesTheExistingMaps()
    {
        string store = BuildStore();

        // Replaces with RUN-A's own results and catalog: one map is replaced, and the final count
        // stays at 1.
        var run = Run("package-store", "replace-direct", "--base-store", store, "--direct-results-root", Results("RUN-A"),
            "--direct-expected-catalog", Path.Combine(root, "catalogs", "RUN-A.json"), "--output", Path.Combine(root, "store", "replaced"),
            "--result-output", Path.Combine(root, "REPLACE_RESULTS.json"));

        Assert.True(run.Exit == 0, run.Error);
        var result = Json(Path.Combine(root, "REPLACE_RESULTS.json"));
        Assert.Equal((1, 1), (result.GetProperty("replaced_map_count").GetInt32(), result.GetProperty("final_map_count").GetInt32()));
    }

    [Fact]
    public void PackageStoreBuildSharedSettlementInteriorsWritesTheSharedStore()
    {
        // A parent map and two tavern interiors sharing one compiled template (the stores' fixture).
        var maps = CompiledMaps.Compile(Path.Combine(root, "shared"), "10000001.MIF", "TAVERN1.MIF");
        string parent = MapId("10000001.MIF"), direct = Path.Combine(root, "direct.json"), combined = Path.Combine(root, "combined.json");
        var (interiors, records) = maps.CompileTavernInteriors(parent);
        // The direct catalog holds only the parent; the combined one holds the parent plus both
        // interior records.
        ArenaWorldMapSourceCatalogBuilderV01.Write(maps.Only(parent), direct);
        ArenaWorldMapSourceCatalogBuilderV01.Write(maps.With(maps.Only(parent).Records.Concat(records)), combined);

        // The direct and interior results roots are the same folder, because the fixture compiles
        // everything under one run.
        var run = Run("package-store", "build-shared-settlement-interiors", "--direct-results-root", maps.ResultsRoot,
            "--direct-expected-catalog", direct, "--interior-results-root", maps.ResultsRoot, "--interior-instance-catalog", interiors,
            "--combined-expected-catalog", combined, "--output", Path.Combine(root, "store", "shared"),
            "--result-output", Path.Combine(root, "SHARED_RESULTS.json"));

        Assert.True(run.Exit == 0, run.Error);
        var result = Json(Path.Combine(root, "SHARED_RESULTS.json"));
        // Three packaged maps: one direct parent plus two materialized interiors.
        Assert.Equal(("PASS", 3, 1, 2, 2), (result.GetProperty("result").GetString(), result.GetProperty("packaged_map_count").GetInt32(),
            result.GetProperty("direct_map_count").GetInt32(), result.GetProperty("materialized_map_count").GetInt32(),
            result.GetProperty("stored_package_identity_count").GetInt32()));
        ProductionStoreTests.AssertMapCompilerAccepts(Path.Combine(root, "store", "shared"));
    }

    [Fact]
    public void SelfTestRunsTheCompactPackageSelfTest()
    {
        string output = Path.Combine(root, "self-test");

        // Only --output is needed; the self-test does not read the synthetic Arena folder.
        var run = Run("self-test", "--output", output);

        Assert.True(run.Exit == 0, run.Error);
        Assert.True(File.Exists(Path.Combine(output, "PRODUCTION_COMPACT_SELF_TEST_RESULTS.json")));
    }

    [Fact]
    public void RefusesAnUnknownCommandAndAMissingRequiredOption()
    {
        var unknown = Run("catalog", "destroy", "--source-root", arena);
        var missing = Run("catalog", "build", "--source-root", arena);

        // Trim drops the trailing newline. Argument errors exit with 1, the same code a failed
        // compile returns.
        Assert.Equal((1, "ArgumentException: Unknown command: catalog destroy"), (unknown.Exit, unknown.Error.Trim()));
        Assert.Equal((1, "ArgumentException: Missing required option --output"), (missing.Exit, missing.Error.Trim()));
    }
}
