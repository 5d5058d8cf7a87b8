/*
 * Drives ArenaMapPackageCompilerV02 end to end on the synthetic archive, inside a per-instance
 * temporary folder that Dispose removes. One test compiles a single map in FULL mode. It then
 * recompiles with Resume set to see the run reported as resumed, and recompiles again in
 * production-compact mode under another RunId, checking that the package hash stays the same while
 * the input fingerprint changes. The other test compiles an atlas of a broken record and a good
 * one, expecting a recorded failure for the bad hash. It then deletes the archive to show that an
 * I/O failure throws instead of being recorded.
 */
using TesArenaRemake.Foundation;

namespace Foundation.Tests.MapModel;

public sealed class MapPackageCompileTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps each test instance's files apart.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "mapmodel-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The delete is recursive because the compiles leave nested arena, normalized and out
        // folders.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void CompilesAMapPackageFullAndProductionCompact()
    {
        var arena = MapModelSamples.ArenaDirectory(Path.Combine(root, "arena"));
        var record = MapModelSamples.Record(arena);
        var catalog = MapModelSamples.Catalog(arena, record);
        var options = new ArenaMapBuildOptionsV01(arena, Path.Combine(root, "normalized"), Path.Combine(root, "out"),
            "FULL", "CLASSIC_ORIGINAL", Resume: true, Validate: true, CreateReview: true);

        var full = ArenaMapPackageCompilerV02.CompileOne(catalog, record, options);
        // The 30 cells are the 6x5 grid of the one sample level.
        Assert.Equal(("PASS", 1, 30, true, true), (full.Result, full.LevelCount, full.CellCount, full.DualExportByteMatch, full.HashReplay));
        Assert.Contains("ARENA_AUTOMAP_PACKAGE_V02.json", full.ArtifactHashes.Keys);
        Assert.Contains("ARENA_MAP_REVIEW_DESCRIPTOR_V01.json", full.ArtifactHashes.Keys);
        // The same catalog, record and options are compiled a second time. With Resume set, the
        // compile reports that it resumed.
        Assert.True(ArenaMapPackageCompilerV02.CompileOne(catalog, record, options).Resumed);

        // Only RunId and ProductionCompact change. The compact run writes just a manifest and the
        // gzipped normalized map, yet its package hash equals the full run's.
        var compact = ArenaMapPackageCompilerV02.CompileOne(catalog, record, options with { RunId = "COMPACT", ProductionCompact = true });
        Assert.Equal(["ARENA_MAP_PACKAGE_MANIFEST_V01.json", "ARENA_MAP_TEST_NORMALIZED_MAP_V02.json.gz"], compact.ArtifactHashes.Keys.Order(StringComparer.Ordinal));
        Assert.Equal(full.PackageSha256, compact.PackageSha256);
        // The fingerprint differs, so at least one of the changed options enters it, even though
        // the package bytes stay the same.
        Assert.NotEqual(full.InputFingerprint, compact.InputFingerprint);
    }

    [Fact]
    public void AnAtlasRunStopsOnAnInfrastructureFailureButRecordsOtherFailures()
    {
        var arena = MapModelSamples.ArenaDirectory(Path.Combine(root, "arena"));
        var record = MapModelSamples.Record(arena);
        // Replacing the MIF hash makes this record's expectation disagree with the archive, so it
        // fails on content rather than on I/O.
        var broken = record with { SourceRecordId = "ARENA-SOURCE-BROKEN", MapId = "ARENA-MAP-BROKEN", MifSha256 = new string('0', 64) };
        // The broken record comes first, so the good one is compiled after a failure.
        // SourceRecordCount is raised to match the two records.
        var catalog = MapModelSamples.Catalog(arena, record) with { SourceRecordCount = 2, Records = [broken, record] };
        var options = new ArenaMapBuildOptionsV01(arena, Path.Combine(root, "normalized"), Path.Combine(root, "out"),
            "ATLAS", "CLASSIC_ORIGINAL", false, false, false);

        var summary = ArenaMapPackageCompilerV02.CompileAtlas(catalog, options);
        // The result is PARTIAL with one success: the mismatch is recorded under the broken map's
        // id and the run carries on.
        Assert.Equal(("PARTIAL", 1), (summary.Result, summary.SucceededMapCount));
        Assert.Equal(["ARENA-MAP-BROKEN"], summary.FailedMapIds);

        // Once the archive is gone, the run throws FileNotFoundException rather than listing
        // another failed map.
        File.Delete(Path.Combine(arena, "GLOBAL.BSA"));
        Assert.Throws<FileNotFoundException>(() => ArenaMapPackageCompilerV02.CompileAtlas(catalog, options with { RunId = "IO" }));
    }
}
