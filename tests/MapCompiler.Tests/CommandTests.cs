/*
 * Runs the map compiler's command line through RunCompiler, which returns the exit code, standard
 * output and standard error, against stores that WriteStores writes into fresh folders. Successful
 * commands exit 0 and print JSON, while failures exit 2 with a JSON error object on standard
 * error. The audit tests check that a result is written to its file and echoed on standard output,
 * even on failure. The stage tests check that results or proofs outside the stage are refused
 * before the stage folder is created.
 */
using System.Text.Json;
using static ArenaRebuilt.MapCompiler.Tests.MapCompilerTestFiles;

namespace ArenaRebuilt.MapCompiler.Tests;

public sealed class CommandTests
{
    [Fact]
    public void VersionPrintsItsJson()
    {
        var (exitCode, output, _) = RunCompiler("version");

        Assert.Equal(0, exitCode);
        JsonElement version = JsonDocument.Parse(output).RootElement;
        Assert.Equal("PASS", version.GetProperty("status").GetString());
        Assert.Equal("0.9.0", version.GetProperty("compilerVersion").GetString());
        // The snapshot assembly list must hold exactly this one name.
        Assert.Equal("TesArenaRemake.Foundation.dll", Assert.Single(version.GetProperty("snapshotAssemblies").EnumerateArray()).GetString());
    }

    [Fact]
    public void SelfTestPrintsPassAndRefusesAnExistingFolder()
    {
        string output = Path.Combine(NewFolder(), "self-test");

        var first = RunCompiler("self-test", "--output", output);
        // The second run reuses the folder the first run just created.
        var second = RunCompiler("self-test", "--output", output);

        Assert.Equal(0, first.ExitCode);
        Assert.Contains("\"result\": \"PASS\"", first.Output);
        // The self-test refuses an output folder that already exists and reports this on standard
        // error.
        Assert.Equal(2, second.ExitCode);
        Assert.Contains("SELF_TEST_OUTPUT_ALREADY_EXISTS", second.Error);
    }

    [Fact]
    public void AuditExistingPassesOnAConsistentPairOfStores()
    {
        string root = NewFolder();
        var stores = WriteStores(root);
        string result = Path.Combine(root, "audit", "AUDIT.json");

        var (exitCode, output, _) = RunCompiler("audit-existing", "--world-store", stores.World, "--quest-store", stores.Quest,
            "--runtime-registry", stores.Registry, "--target-manifest", stores.Manifest, "--result", result);

        Assert.Equal(0, exitCode);
        JsonElement audit = ReadJson(result);
        Assert.Equal("PASS", audit.GetProperty("result").GetString());
        // These counts follow from the content that WriteStores writes.
        Assert.Equal(4, audit.GetProperty("runtime_content_id_count").GetInt32());
        Assert.Equal(3, audit.GetProperty("physical_target_count").GetInt32());
        // Standard output carries exactly the text written to the result file.
        Assert.Equal(File.ReadAllText(result), output);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AuditExistingOnAStoreWithChangedBytesExitsTwoAndStillWritesItsResult(bool compressedBytesCorrupted)
    {
        string root = NewFolder();
        var stores = WriteStores(root);
        // Either a package of other valid JSON, or one whose deflate data can no longer be decompressed.
        string package = Path.Combine(stores.World, "maps", "ARENA-MAP-A.json.gz");
        // The false case writes a valid gzip of other JSON, which only the hash replay can catch;
        // the true case corrupts the stored bytes in place.
        byte[] stored = compressedBytesCorrupted ? File.ReadAllBytes(package) : Gzip("{\"map\":\"changed\"}");
        // A gzip member begins with a 10-byte fixed header, so bytes 10 to 17 fall in the deflate
        // data when the header has no optional fields.
        if (compressedBytesCorrupted) Array.Fill(stored, (byte)0xFF, 10, 8);
        File.WriteAllBytes(package, stored);
        string result = Path.Combine(root, "AUDIT.json");

        var (exitCode, output, _) = RunCompiler("audit-existing", "--world-store", stores.World, "--quest-store", stores.Quest,
            "--runtime-registry", stores.Registry, "--target-manifest", stores.Manifest, "--result", result);

        Assert.Equal(2, exitCode);
        JsonElement audit = ReadJson(result);
        Assert.Equal("FAIL", audit.GetProperty("result").GetString());
        // Both kinds of change are reported alike: one mismatch id prefixed with its store, and a
        // hash replay failure naming the package.
        Assert.Equal("world:maps/ARENA-MAP-A.json.gz", Assert.Single(audit.GetProperty("normalized_replay_mismatch_ids").EnumerateArray()).GetString());
        Assert.Contains(audit.GetProperty("failures").EnumerateArray(), failure =>
            failure.GetString() == "WORLD_STORE_FILE_HASH_REPLAY_FAILED:maps/ARENA-MAP-A.json.gz");
        // A failing audit still writes its result and echoes it.
        Assert.Equal(File.ReadAllText(result), output);
    }

    [Fact]
    public void MaterializeExistingWritesProofAndResultUnderTheStage()
    {
        string root = NewFolder();
        var stores = WriteStores(root);
        string stage = Path.Combine(root, "stage");

        var (exitCode, _, error) = RunCompiler("materialize-existing", "--world-store", stores.World, "--quest-store", stores.Quest,
            "--runtime-registry", stores.Registry, "--target-manifest", stores.Manifest, "--stage", stage,
            "--proof", Path.Combine(stage, "proofs", "PROOF.json"), "--result", Path.Combine(stage, "RESULT.json"), "--transaction-id", "TX-0001");

        // The error text is shown as the assertion message if the exit code is not 0.
        Assert.True(exitCode == 0, error);
        JsonElement result = ReadJson(Path.Combine(stage, "RESULT.json"));
        // The proof path is recorded relative to the stage, with forward slashes.
        Assert.Equal("proofs/PROOF.json", result.GetProperty("proof_relative_path").GetString());
        Assert.Equal("PASS", ReadJson(Path.Combine(stage, "proofs", "PROOF.json")).GetProperty("result").GetString());
        string copied = Path.Combine(stage, result.GetProperty("world_store_relative_path").GetString()!);
        // The world store's file manifest is copied byte for byte to the folder the result names
        // under the stage.
        Assert.Equal(File.ReadAllBytes(Path.Combine(stores.World, FileManifestName)), File.ReadAllBytes(Path.Combine(copied, FileManifestName)));
        // The copy is then verified as a package store in its own right.
        MapPipeline.VerifyPackageStore(copied, "COPIED");
    }

    [Fact]
    public void MaterializeExistingRefusesAResultOutsideTheStage()
    {
        string root = NewFolder();
        var stores = WriteStores(root);
        string stage = Path.Combine(root, "stage");

        var (exitCode, _, error) = RunCompiler("materialize-existing", "--world-store", stores.World, "--quest-store", stores.Quest,
            "--runtime-registry", stores.Registry, "--target-manifest", stores.Manifest, "--stage", stage,
            "--proof", Path.Combine(stage, "PROOF.json"), "--result", Path.Combine(stage, "..", "RESULT.json"), "--transaction-id", "TX-0001");

        Assert.Equal(2, exitCode);
        // The result lies one level above the stage, and the error names it relative to the stage
        // as ../RESULT.json.
        Assert.Contains("MAP_RESULT_PATH_NOT_PORTABLE_RELATIVE:../RESULT.json", error);
        Assert.False(File.Exists(Path.Combine(root, "RESULT.json")));
        // Neither the result nor the stage exists afterwards, so the path check ran before
        // anything was written.
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public void UnknownCommandPrintsTheJsonErrorAndExitsTwo()
    {
        var (exitCode, output, error) = RunCompiler("Frobnicate");

        Assert.Equal(2, exitCode);
        // Nothing reaches standard output, and the unknown name is echoed in the message as given.
        Assert.Empty(output);
        JsonElement failure = JsonDocument.Parse(error).RootElement;
        Assert.Equal("FAIL", failure.GetProperty("status").GetString());
        Assert.Equal("MapCompilerFailure", failure.GetProperty("error").GetString());
        Assert.Equal("COMMAND_UNKNOWN:Frobnicate", failure.GetProperty("message").GetString());
    }

    [Fact]
    public void CompileRefusesAProofOutsideTheStageBeforeAnyToolRuns()
    {
        string root = NewFolder();
        var stores = WriteStores(root);
        string runtime = Directory.CreateDirectory(Path.Combine(root, "runtime")).FullName;
        // The runtime root gets a file with the Foundation assembly's name but no contents.
        File.WriteAllText(Path.Combine(runtime, "TesArenaRemake.Foundation.dll"), "");
        string stage = Path.Combine(root, "stage");

        var (exitCode, output, error) = RunCompiler("compile", "--source", Directory.CreateDirectory(Path.Combine(root, "source")).FullName,
            "--runtime-root", runtime, "--stage", stage, "--runtime-registry", stores.Registry, "--target-manifest", stores.Manifest,
            "--proof", Path.Combine(root, "PROOF.json"), "--result", Path.Combine(stage, "RESULT.json"), "--transaction-id", "TX-0001");

        Assert.Equal(2, exitCode);
        // The proof outside the stage is refused and named by its stage-relative form.
        Assert.Contains("MAP_PROOF_NOT_PORTABLE_RELATIVE:../PROOF.json", error);
        Assert.Empty(output);
        // Empty output and the missing stage folder show that the refusal came before any tool
        // ran.
        Assert.False(Directory.Exists(stage));
    }
}
