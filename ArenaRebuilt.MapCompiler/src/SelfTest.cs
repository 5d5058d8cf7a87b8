/*
 * Run builds a scratch tree under a new root and drives Safety, MapPipeline and
 * SourceDirectoryIdentity through it in a fixed order, so each step relies on what the earlier
 * ones left behind. The same stage folder is checked as new, then created, then made non-empty,
 * and finally hashed as a source folder. WriteStore builds small stores that the
 * predecessor-reclamation checks accept, tamper with or delete.
 */
using System.Text;

namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// The compiler's own checks, run on small data written under a new output folder: the path and
/// identifier rules, compile's stage and output resolution, new-file writes, the source
/// fingerprint, predecessor-store reclamation and the out-of-band retention of the starting
/// dungeon's result. A check that sees a wrong outcome throws, so a returned PASS means all ran.
/// </summary>
internal static class SelfTest
{
    public static object Run(string outputDirectory)
    {
        // The output folder must not exist yet, so every file the checks write is new.
        string root = Safety.NewDirectory(outputDirectory, "SELF_TEST_OUTPUT");
        Directory.CreateDirectory(root);
        var checks = new List<string>();
        void Check(string name, bool passed)
        {
            // The first failing check throws, so later checks never run; the names list records
            // passed checks in order for the result.
            Safety.Require(passed, "SELF_TEST_CHECK_FAILED:" + name);
            checks.Add(name);
        }
        // True only for a MapCompilerFailure whose message starts with the code, since codes often
        // carry the refused value after a colon. Other exceptions propagate, and no exception at
        // all gives false.
        bool Refused(Action action, string code)
        {
            try { action(); }
            catch (MapCompilerFailure failure) when (failure.Message.StartsWith(code, StringComparison.Ordinal)) { return true; }
            return false;
        }

        // The refused paths are: a leading "..", an inner "..", a rooted path, a backslash, an
        // empty segment from "//", and "." alone.
        Check("portable-relative", Safety.PortableRelative("maps/a.json.gz", "P") == "maps/a.json.gz" &&
            new[] { "../a", "a/../b", "/a", "a\\b", "a//b", "." }.All(path => Refused(() => Safety.PortableRelative(path, "P"), "P_NOT_PORTABLE_RELATIVE")));
        // The refused ids are: empty, lower case, a space, a slash, and 65 characters (one over
        // the limit).
        Check("transaction-id", !Refused(() => Safety.ValidateTransactionId("TX-2026.01_A"), "TRANSACTION_ID_INVALID") &&
            new[] { "", "tx-1", "TX 1", "TX/1", new string('A', 65) }.All(id => Refused(() => Safety.ValidateTransactionId(id), "TRANSACTION_ID_INVALID")));

        string stage = Path.Combine(root, "stage");
        Check("new-stage-not-created", MapPipeline.ResolveStage(stage, existingEmptyStage: false) == stage && !Directory.Exists(stage));
        // Created only after the check above, which expects resolution alone to leave nothing on
        // disk.
        Directory.CreateDirectory(stage);
        Check("existing-stage", Refused(() => MapPipeline.ResolveStage(stage, existingEmptyStage: false), "MAP_STAGE_ALREADY_EXISTS") &&
            MapPipeline.ResolveStage(stage, existingEmptyStage: true) == stage);
        // With the fixed layout, the proof must sit at the fixed relative path under the stage;
        // any other proof name is refused below.
        var fixedOutputs = MapPipeline.ResolveOutputs(stage, Path.Combine(stage, MapPipeline.FixedProofRelativePath),
            Path.Combine(stage, MapPipeline.FixedResultRelativePath), fixedTransactionLayout: true);
        Check("fixed-outputs", fixedOutputs.Proof == Path.Combine(stage, "PrivateWork", "proofs", "MAP_NORMALIZED_PROOF_FRAGMENT_V01.json") &&
            Refused(() => MapPipeline.ResolveOutputs(stage, Path.Combine(stage, "proof.json"), fixedOutputs.Result, true), "MAP_PROOF_FIXED_PATH_REQUIRED"));
        // Without the fixed layout, a proof outside the stage has a relative path starting with
        // "..", so the portable-relative check refuses it.
        Check("outputs-inside-stage", Refused(() => MapPipeline.ResolveOutputs(stage, Path.Combine(root, "proof.json"),
            Path.Combine(stage, "result.json"), false), "MAP_PROOF_NOT_PORTABLE_RELATIVE"));
        // Makes the stage non-empty; the same file is later changed to test the fingerprint.
        File.WriteAllText(Path.Combine(stage, "x"), "x");
        Check("existing-stage-not-empty", Refused(() => MapPipeline.ResolveStage(stage, existingEmptyStage: true), "MAP_STAGE_DIRECTORY_NOT_EMPTY"));

        string written = Path.Combine(root, "written", "new.json");
        Safety.AtomicWriteNew(written, Safety.JsonBytes(new { value = 1 }));
        // The exact text shows two-space indent, LF line ends and the trailing newline. A single
        // file in the folder shows the temporary file was removed.
        Check("atomic-write-new", File.ReadAllText(written) == "{\n  \"value\": 1\n}\n" &&
            Refused(() => Safety.AtomicWriteNew(written, [1]), "OUTPUT_ALREADY_EXISTS") && Directory.GetFiles(Path.GetDirectoryName(written)!).Length == 1);

        SourceDirectoryIdentity before = SourceDirectoryIdentity.Capture(stage);
        Check("source-identity", before == SourceDirectoryIdentity.Capture(stage));
        // Same length, new bytes, so only the content hash can tell the captures apart.
        File.WriteAllText(Path.Combine(stage, "x"), "y");
        Check("source-identity-change", before != SourceDirectoryIdentity.Capture(stage));

        string work = Path.Combine(root, "work");
        string predecessor = WriteStore(Path.Combine(work, "store", "first"), "first");
        string successor = WriteStore(Path.Combine(work, "store", "second"), "second");
        // Lies outside the work folder, unlike the other two stores.
        string outside = WriteStore(Path.Combine(root, "outside"), "outside");
        Check("reclaim-outside-owner", Refused(() => MapPipeline.ReclaimVerifiedPredecessorStore(work, outside, successor, "SELF_TEST"),
            "SELF_TEST_PREDECESSOR_RELATIVE_PATH") && Directory.Exists(outside));
        // The appended byte makes the manifest's size and hash stale for that package.
        File.AppendAllText(Path.Combine(successor, "maps", "second.json.gz"), "!");
        Check("reclaim-unreplayed-successor", Refused(() => MapPipeline.ReclaimVerifiedPredecessorStore(work, predecessor, successor, "SELF_TEST"),
            "SELF_TEST_SUCCESSOR_FILE_HASH_REPLAY_FAILED") && Directory.Exists(predecessor));
        // Deleted first because WriteStore's new-file writes refuse existing files.
        Directory.Delete(successor, recursive: true);
        successor = WriteStore(successor, "second");
        MapPipeline.ReclaimVerifiedPredecessorStore(work, predecessor, successor, "SELF_TEST");
        Check("reclaim", !Directory.Exists(predecessor) && Directory.Exists(successor));

        string results = Path.Combine(root, "results");
        string resultName = "ARENA-MAP-STARTING-DUNGEON-0001--attempt-0001.json";
        Directory.CreateDirectory(results);
        File.WriteAllText(Path.Combine(results, resultName), "{}");
        // Retention moves the file into an out-of-band subfolder.
        MapPipeline.RetainOutOfBandStartingDungeonResult(results);
        Check("retain-out-of-band", !File.Exists(Path.Combine(results, resultName)) &&
            File.ReadAllText(Path.Combine(results, "out-of-band", resultName)) == "{}");
        // A second retention is refused because the out-of-band folder already exists.
        File.WriteAllText(Path.Combine(results, resultName), "{}");
        Check("retain-out-of-band-once", Refused(() => MapPipeline.RetainOutOfBandStartingDungeonResult(results),
            "STARTING_DUNGEON_OUT_OF_BAND_DIRECTORY_PREIMAGE_PRESENT"));

        return new { schema = "ARENA_REBUILT_0_9_0_MAP_COMPILER_SELF_TEST_V01", result = "PASS", output = root, checks };
    }

    /// <summary>
    /// A minimal store that the package-store replay accepts: one package file, the catalog, and a
    /// file manifest listing both with their sizes and hashes.
    /// </summary>
    private static string WriteStore(string store, string name)
    {
        // The package bytes are the name's plain UTF-8 text, and the catalog holds only its schema
        // id.
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["maps/" + name + ".json.gz"] = Encoding.UTF8.GetBytes(name),
            ["ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json"] = Safety.JsonBytes(new { schema_id = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01" }),
        };
        foreach (var (relative, bytes) in files) Safety.AtomicWriteNew(Safety.SafeChild(store, relative, "SELF_TEST_STORE"), bytes);
        var rows = files.Select(pair => new { relative_path = pair.Key, bytes = pair.Value.LongLength, sha256 = Safety.Sha256File(Path.Combine(store, pair.Key)) }).ToArray();
        // The manifest is not among its own rows, so the payload count here is 2.
        Safety.AtomicWriteNew(Path.Combine(store, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json"), Safety.JsonBytes(new
        {
            schema = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01",
            result = "PASS",
            payload_file_count = rows.Length,
            payload_bytes = rows.Sum(row => row.bytes),
            files = rows,
        }));
        return Path.GetFullPath(store);
    }
}
