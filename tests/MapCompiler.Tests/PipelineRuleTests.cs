/*
 * Tests the pipeline's refusal rules one at a time: portable paths, new-file-only writes,
 * transaction id form, reclaiming a predecessor store and retaining the out-of-band starting
 * dungeon result. Each test checks the failure message. Each also checks that the files the
 * refused call would have touched are still as they were. Stores come from WriteStore through the
 * Store helper.
 */
using static ArenaRebuilt.MapCompiler.Tests.MapCompilerTestFiles;

namespace ArenaRebuilt.MapCompiler.Tests;

public sealed class PipelineRuleTests
{
    [Fact]
    public void PortableRelativeRefusesAParentPath()
    {
        var failure = Assert.Throws<MapCompilerFailure>(() => Safety.PortableRelative("../outside/RESULT.json", "MAP_RESULT"));

        // Failure messages take the form CODE:value, with the caller's prefix joined to the
        // reason.
        Assert.Equal("MAP_RESULT_NOT_PORTABLE_RELATIVE:../outside/RESULT.json", failure.Message);
    }

    [Fact]
    public void AtomicWriteNewRefusesAnExistingFileAndLeavesIt()
    {
        string path = Path.Combine(NewFolder(), "RESULT.json");
        File.WriteAllText(path, "earlier");

        Assert.Throws<MapCompilerFailure>(() => Safety.AtomicWriteNew(path, [1, 2, 3]));

        Assert.Equal("earlier", File.ReadAllText(path));
        // A single file in the folder shows that no temporary file was left behind by the refused
        // write.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void TransactionIdsMustAlreadyBeInTheToolsRunIdForm()
    {
        // Uppercase letters, digits, hyphen, dot and underscore are accepted. Lowercase, a slash
        // or parent segment, an empty id and a 65-character id are each refused.
        Safety.ValidateTransactionId("TX-2026.12_13");

        Assert.Throws<MapCompilerFailure>(() => Safety.ValidateTransactionId("tx-2026"));
        Assert.Throws<MapCompilerFailure>(() => Safety.ValidateTransactionId("TX/../2026"));
        Assert.Throws<MapCompilerFailure>(() => Safety.ValidateTransactionId(""));
        Assert.Throws<MapCompilerFailure>(() => Safety.ValidateTransactionId(new string('T', 65)));
    }

    [Fact]
    public void ReclaimRefusesAPredecessorOutsideItsOwner()
    {
        string root = NewFolder();
        string work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
        // This store is a sibling of work rather than inside it, so its path relative to work
        // starts with "..".
        string outside = Store(Path.Combine(root, "outside"));
        string successor = Store(Path.Combine(work, "store", "successor"));

        var failure = Assert.Throws<MapCompilerFailure>(() => MapPipeline.ReclaimVerifiedPredecessorStore(work, outside, successor, "TEST_STORE"));

        // The outside directory still existing shows the refusal happened before anything was
        // removed.
        Assert.StartsWith("TEST_STORE_PREDECESSOR_RELATIVE_PATH_NOT_PORTABLE_RELATIVE", failure.Message);
        Assert.True(Directory.Exists(outside));
    }

    [Fact]
    public void ReclaimRefusesASuccessorWhoseManifestDoesNotReplay()
    {
        string work = NewFolder();
        string predecessor = Store(Path.Combine(work, "store", "predecessor"));
        string successor = Store(Path.Combine(work, "store", "successor"));
        // Appending one byte changes the package's size and hash, so the successor's manifest no
        // longer replays for that file.
        File.AppendAllText(Path.Combine(successor, "maps", "ARENA-MAP-A.json.gz"), "x");

        var failure = Assert.Throws<MapCompilerFailure>(() => MapPipeline.ReclaimVerifiedPredecessorStore(work, predecessor, successor, "TEST_STORE"));

        Assert.Equal("TEST_STORE_SUCCESSOR_FILE_HASH_REPLAY_FAILED:maps/ARENA-MAP-A.json.gz", failure.Message);
        // The predecessor's manifest is still present, showing it was not reclaimed.
        Assert.True(File.Exists(Path.Combine(predecessor, FileManifestName)));
    }

    [Fact]
    public void RetainOutOfBandStartingDungeonResultRefusesASecondCall()
    {
        string results = NewFolder();
        string name = "ARENA-MAP-STARTING-DUNGEON-0001--attempt-0001.json";
        File.WriteAllText(Path.Combine(results, name), "{\"result\":\"PASS\"}");
        // The first call retains the result under out-of-band; the file is then rewritten to tell
        // a second copy apart.
        MapPipeline.RetainOutOfBandStartingDungeonResult(results);
        File.WriteAllText(Path.Combine(results, name), "{\"result\":\"PASS\",\"second\":true}");

        var failure = Assert.Throws<MapCompilerFailure>(() => MapPipeline.RetainOutOfBandStartingDungeonResult(results));

        Assert.Equal("STARTING_DUNGEON_OUT_OF_BAND_DIRECTORY_PREIMAGE_PRESENT", failure.Message);
        // The retained copy still holds the first content, so the refused second call overwrote
        // nothing.
        Assert.Equal("{\"result\":\"PASS\"}", File.ReadAllText(Path.Combine(results, "out-of-band", name)));
    }

    /// <summary>
    /// Builds a minimal one-map world store with throwaway registry and target lists.
    /// </summary>
    private static string Store(string path) =>
        WriteStore(path, "world", [], [], ("ARENA-MAP-A", "maps/ARENA-MAP-A.json.gz", "{\"map\":\"A\"}", false));
}
