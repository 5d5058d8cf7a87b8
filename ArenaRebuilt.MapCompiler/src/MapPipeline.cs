/*
 * Compiles map sources into production map package stores by running snapshot runtime commands in
 * a fixed order. The order is: source catalogs, then settlement, procedural, fixed-story,
 * starting-dungeon and quest-palace builds, then a chain of package stores. Each store is built
 * from the one before it, and a predecessor is deleted only after its successor passes a file
 * manifest replay. The final world and quest stores are then validated, a proof is materialized,
 * and a hashed result JSON is written. The source tree's identity is captured before any writes
 * and compared again afterwards, so a run that alters the source fails.
 */
#nullable enable
using System.Text.Json;

namespace ArenaRebuilt.MapCompiler;

internal static class MapPipeline
{
    /// <summary>
    /// The work directory is resolved under the stage. FixedResultRelativePath below lies inside
    /// it, so in the fixed layout the result file lands in the work directory that Compile creates.
    /// </summary>
    internal const string WorkRelativePath = "PrivateWork/map-compiler";
    internal const string FixedProofRelativePath = "PrivateWork/proofs/MAP_NORMALIZED_PROOF_FRAGMENT_V01.json";
    internal const string FixedResultRelativePath = "PrivateWork/map-compiler/MAP_COMPILATION_RESULTS_V01.json";
    /// <summary>
    /// Runs the whole pipeline for one transaction and returns the result object that it also
    /// writes to the result output path. Inputs and outputs are all checked before anything is
    /// created. Every later step reads files written by an earlier step, so the steps must stay in
    /// this order.
    /// </summary>
    public static object Compile(MapCompileRequest request)
    {
        string source = Safety.ExistingDirectory(request.Source, "ARENA_SOURCE");
        string runtimeRoot = Safety.ExistingDirectory(request.RuntimeRoot, "RUNTIME_ROOT");
        SnapshotRuntime.ValidateRuntimeRoot(runtimeRoot);
        // The ExistingEmptyStage flag decides two things: whether the stage must be new or already
        // present and empty, and whether the proof and result paths are free or pinned to the
        // fixed relative paths.
        string stage = ResolveStage(request.Stage, request.ExistingEmptyStage);
        Safety.ExistingFile(request.RuntimeRegistry, "RUNTIME_REGISTRY");
        Safety.ExistingFile(request.TargetManifest, "TARGET_MANIFEST");
        Safety.ValidateTransactionId(request.TransactionId);
        // Outputs are resolved before the stage is created. The checks only compare path strings
        // against the stage, so they work even while a new stage does not exist yet.
        var outputs = ResolveOutputs(stage, request.ProofOutput, request.ResultOutput, request.ExistingEmptyStage);
        string proofOutput = outputs.Proof;
        string resultOutput = outputs.Result;
        // This identity is taken before any command runs. It is compared after materialization and
        // again in the finally block.
        SourceDirectoryIdentity before = SourceDirectoryIdentity.Capture(source);
        // An existing empty stage is used as it is. A new stage is created only here, after every
        // input check has passed.
        if (!request.ExistingEmptyStage) Directory.CreateDirectory(stage);
        string work = Safety.SafeChild(stage, WorkRelativePath, "MAP_WORK");
        Directory.CreateDirectory(work);
        // Every catalog below is written by one runtime command and read by later commands. The
        // file names are fixed, so a single stage holds one set of catalogs.
        string catalogRoot = Path.Combine(work, "catalogs");
        Directory.CreateDirectory(catalogRoot);
        string world = Path.Combine(catalogRoot, "ARENA_WORLD_MAP_SOURCE_CATALOG_V01.json");
        string quest = Path.Combine(catalogRoot, "ARENA_QUEST_WORLD_MAP_SOURCE_CATALOG_V01.json");
        string fixedWorld = Path.Combine(catalogRoot, "ARENA_FIXED_WORLD_MAP_SOURCE_CATALOG_V01.json");
        string settlement = Path.Combine(catalogRoot, "ARENA_SETTLEMENT_LOCATION_CATALOG_V02.json");
        string settlementMap = Path.Combine(catalogRoot, "ARENA_SETTLEMENT_PRODUCTION_MAP_CATALOG_V02.json");
        string interior = Path.Combine(catalogRoot, "ARENA_SETTLEMENT_INTERIOR_INSTANCE_CATALOG_V01.json");
        string interiorMap = Path.Combine(catalogRoot, "ARENA_SETTLEMENT_INTERIOR_PRODUCTION_MAP_CATALOG_V01.json");
        string combinedMap = Path.Combine(catalogRoot, "ARENA_SETTLEMENT_COMBINED_PRODUCTION_MAP_CATALOG_V01.json");
        string procedural = Path.Combine(catalogRoot, "ARENA_PROCEDURAL_DUNGEON_LOCATION_BINDING_REGISTRY_V01.json");
        string proceduralMap = Path.Combine(catalogRoot, "ARENA_PROCEDURAL_DUNGEON_PRODUCTION_CATALOG_V01.json");
        string fixedBinding = Path.Combine(catalogRoot, "ARENA_FIXED_STORY_LOCATION_BINDING_REGISTRY_V01.json");
        string fixedTransition = Path.Combine(catalogRoot, "ARENA_FIXED_MAP_LEVEL_TRANSITION_RUNTIME_REGISTRY_V01.json");
        string fixedMap = Path.Combine(catalogRoot, "ARENA_FIXED_STORY_PRODUCTION_MAP_CATALOG_V01.json");
        string questMap = Path.Combine(catalogRoot, "ARENA_QUEST_PALACE_PRODUCTION_MAP_CATALOG_V01.json");
        try
        {
            // All three source catalogs are built from the same source root under different roles.
            // The world catalog feeds the settlement and procedural builds, the quest catalog
            // feeds the quest palace build, and the fixed world catalog feeds the fixed-story
            // build and the starting dungeon.
            Run(runtimeRoot, "July29", "catalog", "build", "--source-root", source, "--output", world);
            Run(runtimeRoot, "QuestAug1", "catalog", "build", "--source-root", source, "--output", quest);
            Run(runtimeRoot, "PostR46", "catalog", "build", "--source-root", source, "--output", fixedWorld);

            // The run ID fixes where results land. For transaction T, the settlement results end
            // up under work/build/settlement/runs/PUBLIC-T-SETTLEMENT/results, which matches the
            // path built further down.
            string settlementRun = "PUBLIC-" + request.TransactionId + "-SETTLEMENT";
            string settlementOutput = Path.Combine(work, "build", "settlement");
            // This one command writes the settlement location, production map, interior instance,
            // interior production and combined catalogs. The settlement store build later reads
            // all of them.
            Run(runtimeRoot, "July29", "settlement", "build", "--all", "--source-root", source, "--catalog", world,
                "--normalized-root", Path.Combine(work, "normalized", "settlement"), "--output", settlementOutput, "--profile", "CLASSIC_ORIGINAL",
                "--run-id", settlementRun, "--settlement-catalog-output", settlement, "--production-catalog-output", settlementMap,
                "--compile-interiors", "--pilot-interior-sample-by-source-template", "--interior-catalog-output", interior,
                "--interior-production-catalog-output", interiorMap, "--combined-production-catalog-output", combinedMap, "--validate",
                "--production-compact", "--compile-population", "--compile-loot", "--compile-automap", "--compile-transitions");
            string proceduralRun = "PUBLIC-" + request.TransactionId + "-PROCEDURAL";
            string proceduralOutput = Path.Combine(work, "build", "procedural");
            Run(runtimeRoot, "July29", "procedural-dungeons", "build", "--all", "--source-root", source, "--catalog", world,
                "--normalized-root", Path.Combine(work, "normalized", "procedural"), "--output", proceduralOutput, "--profile", "CLASSIC_ORIGINAL",
                "--run-id", proceduralRun, "--binding-output", procedural, "--production-catalog-output", proceduralMap,
                "--validate", "--production-compact", "--compile-population", "--compile-loot", "--compile-automap", "--compile-transitions");
            // The fixed-story run ID, output and normalized roots are stored in variables because
            // the starting dungeon import below writes into the same run.
            string fixedRun = "PUBLIC-" + request.TransactionId + "-FIXED-POST-R46";
            string fixedOutput = Path.Combine(work, "build", "fixed-post-r46");
            string fixedNormalized = Path.Combine(work, "normalized", "fixed-post-r46");
            Run(runtimeRoot, "PostR46", "fixed-dungeons", "build", "--all", "--source-root", source, "--catalog", fixedWorld,
                "--normalized-root", fixedNormalized, "--output", fixedOutput, "--profile", "CLASSIC_ORIGINAL",
                "--run-id", fixedRun, "--binding-output", fixedBinding, "--transition-registry-output", fixedTransition,
                "--production-catalog-output", fixedMap, "--validate", "--production-compact", "--compile-population", "--compile-loot",
                "--compile-automap", "--compile-transitions");
            // The starting dungeon goes through the same normalized, catalog, and result roots used by fixed story maps.
            Run(runtimeRoot, "PostR46", "import", "map", "--source-root", source, "--catalog", fixedWorld,
                "--map-id", "ARENA-MAP-STARTING-DUNGEON-0001", "--normalized-root", fixedNormalized, "--output", fixedOutput,
                "--profile", "CLASSIC_ORIGINAL", "--run-id", fixedRun, "--validate", "--production-compact", "--compile-population",
                "--compile-loot", "--compile-automap", "--compile-transitions");
            string questRun = "PUBLIC-" + request.TransactionId + "-QUEST-PALACE";
            string questOutput = Path.Combine(work, "build", "quest");
            Run(runtimeRoot, "QuestAug1", "quest-palace", "build", "--source-root", source, "--catalog", quest,
                "--normalized-root", Path.Combine(work, "normalized", "quest"), "--output", questOutput, "--profile", "CLASSIC_ORIGINAL",
                "--run-id", questRun, "--production-catalog-output", questMap, "--validate", "--production-compact", "--compile-population",
                "--compile-loot", "--compile-automap", "--compile-transitions");

            // These result roots repeat the runs/<run id>/results layout that the build commands
            // produce for the run IDs given above.
            string settlementResults = Path.Combine(settlementOutput, "runs", settlementRun, "results");
            string proceduralResults = Path.Combine(proceduralOutput, "runs", proceduralRun, "results");
            string fixedResults = Path.Combine(fixedOutput, "runs", fixedRun, "results");
            string questResults = Path.Combine(questOutput, "runs", questRun, "results");
            // This publishes the starting dungeon from the fixed run's results before its direct
            // result is moved aside. Its returned paths and hashes fill the production_* fields of
            // the final result.
            StartingDungeonSupportBinding startingDungeon = StartingDungeonSupport.PublishProduction(
                stage, source, fixedWorld, fixedNormalized, fixedResults, fixedRun, request.TransactionId);
            // The starting dungeon's direct result is moved aside at its exact
            // result path so that it is not admitted into the package stores.
            RetainOutOfBandStartingDungeonResult(fixedResults);
            // Each store directory is the output of exactly one package-store command and the base
            // of the next. Only worldFinal and questFinal survive to validation.
            string store = Path.Combine(work, "store");
            string settlementStore = Path.Combine(store, "settlement-and-shared-interiors");
            string proceduralStore = Path.Combine(store, "with-procedural-dungeons");
            string worldStore = Path.Combine(store, "world-base-71000");
            string questBase = Path.Combine(store, "quest-base-1");
            string questFinal = Path.Combine(store, "quest-final-1");
            string worldProfiled = Path.Combine(store, "world-profiled-post-r38");
            string worldFinal = Path.Combine(store, "world-final-post-r46");
            // The settlement store takes its direct results and its interior results from the same
            // settlement results root, checked against separate expected catalogs.
            Run(runtimeRoot, "R37", "package-store", "build-shared-settlement-interiors",
                "--direct-results-root", settlementResults, "--direct-expected-catalog", settlementMap,
                "--interior-results-root", settlementResults, "--interior-instance-catalog", interior,
                "--combined-expected-catalog", combinedMap, "--output", settlementStore,
                "--result-output", Path.Combine(work, "SETTLEMENT_STORE_RESULTS.json"));
            Run(runtimeRoot, "R37", "package-store", "extend-direct", "--base-store", settlementStore,
                "--direct-results-root", proceduralResults, "--direct-expected-catalog", proceduralMap,
                "--output", proceduralStore, "--result-output", Path.Combine(work, "PROCEDURAL_STORE_RESULTS.json"));
            // Reclamation always follows the command that used the predecessor as its base store.
            // Moving it earlier would delete an input that is still needed.
            ReclaimVerifiedPredecessorStore(work, settlementStore, proceduralStore, "SETTLEMENT_STORE");
            // The fixed results enter the world store here through extend-direct, and again later
            // through replace-direct on the profiled store.
            Run(runtimeRoot, "R37", "package-store", "extend-direct", "--base-store", proceduralStore,
                "--direct-results-root", fixedResults, "--direct-expected-catalog", fixedMap,
                "--output", worldStore, "--result-output", Path.Combine(work, "WORLD_BASE_STORE_RESULTS.json"));
            ReclaimVerifiedPredecessorStore(work, proceduralStore, worldStore, "PROCEDURAL_STORE");
            // The quest chain is built separately from the world chain and never shares a store
            // with it.
            Run(runtimeRoot, "R37", "package-store", "build",
                "--results-root", questResults, "--expected-catalog", questMap,
                "--output", questBase, "--result-output", Path.Combine(work, "QUEST_BASE_STORE_RESULTS.json"));
            Run(runtimeRoot, "R37", "package-store", "upgrade-encounter-profiles", "--base-store", questBase,
                "--output", questFinal, "--result-output", Path.Combine(work, "QUEST_STORE_RESULTS.json"));
            ReclaimVerifiedPredecessorStore(work, questBase, questFinal, "QUEST_BASE_STORE");
            // The world base is upgraded under the PostR46 role, while the quest base above was
            // upgraded under R37.
            Run(runtimeRoot, "PostR46", "package-store", "upgrade-encounter-profiles", "--base-store", worldStore,
                "--output", worldProfiled, "--result-output", Path.Combine(work, "WORLD_POST_R38_PROFILE_RESULTS.json"));
            ReclaimVerifiedPredecessorStore(work, worldStore, worldProfiled, "WORLD_BASE_STORE");
            Run(runtimeRoot, "PostR46", "package-store", "replace-direct", "--base-store", worldProfiled,
                "--direct-results-root", fixedResults, "--direct-expected-catalog", fixedMap,
                "--output", worldFinal, "--result-output", Path.Combine(work, "WORLD_POST_R46_FIXED_RESULTS.json"));
            ReclaimVerifiedPredecessorStore(work, worldProfiled, worldFinal, "WORLD_PROFILED_STORE");

            // Only the two surviving final stores are validated, together with the runtime
            // registry and target manifest. The two numeric arguments are passed through as they
            // stand.
            MapValidation validation = MapStoreValidator.Validate(request.RuntimeRegistry, request.TargetManifest,
                worldFinal, questFinal, 71001, 416);
            // A failed validation is reported through Safety.Require before any proof is
            // materialized.
            Safety.Require(validation.Passed, "SELF_CONTAINED_MAP_OUTPUT_VALIDATION_FAILED");
            object materialized = MapStoreValidator.MaterializeValidated(validation, stage, proofOutput, request.TransactionId,
                request.RuntimeRegistry, request.TargetManifest, fixedTransactionLayout: false);
            // The source is checked again before the result file is written, so a changed source
            // never leaves a result file behind.
            SourceDirectoryIdentity after = SourceDirectoryIdentity.Capture(source);
            Safety.Require(before.Equals(after), "ARENA_SOURCE_CHANGED_DURING_MAP_COMPILATION");
            // Stage-relative paths are normalized to forward slashes. The hashes of the registry,
            // manifest, world catalog and proof are read at this point, after materialization has
            // written the proof.
            object result = new
            {
                schema = "ARENA_REBUILT_0_9_0_MAP_COMPILATION_RESULTS_V01",
                result = "PASS", version = "0.9.0", transaction_id = request.TransactionId,
                production_input_reference_only = true, arena_source_hash_neutral = before.AggregateSha256,
                runtime_registry_sha256 = Safety.Sha256File(request.RuntimeRegistry), target_manifest_sha256 = Safety.Sha256File(request.TargetManifest),
                settlement_content = validation.RuntimeContentIds, map_targets = validation.PhysicalTargets,
                normalized_replay_mismatch_count = validation.NormalizedHashMismatchIds.Count,
                expanded_source_catalog = Path.GetRelativePath(stage, world).Replace('\\', '/'),
                expanded_source_catalog_sha256 = Safety.Sha256File(world),
                self_contained_result = Path.GetRelativePath(stage, proofOutput).Replace('\\', '/'),
                self_contained_result_sha256 = Safety.Sha256File(proofOutput),
                production_result_relative_path = startingDungeon.ResultRelativePath,
                production_result_sha256 = startingDungeon.ResultSha256,
                production_replay_relative_path = startingDungeon.ProofRelativePath,
                production_replay_sha256 = startingDungeon.ProofSha256,
                production_package_relative_path = startingDungeon.PackageRelativePath,
                production_package_sha256 = startingDungeon.PackageSha256,
                production_consumer_contract_sha256 = startingDungeon.ConsumerContractSha256,
                production_store_relative_path = Path.GetRelativePath(stage, worldFinal).Replace('\\', '/'),
                quest_store_relative_path = Path.GetRelativePath(stage, questFinal).Replace('\\', '/'),
                material_proof_relative_path = Path.GetRelativePath(stage, proofOutput).Replace('\\', '/'), material_proof = materialized };
            // The same object is written and returned. Any failure before this line leaves no
            // result file.
            Safety.AtomicWriteNew(resultOutput, Safety.JsonBytes(result));
            return result;
        }
        finally
        {
            // This check runs on success and on failure alike. If it throws, C# lets that
            // exception replace any exception that was already propagating from the try block.
            SourceDirectoryIdentity finalIdentity = SourceDirectoryIdentity.Capture(source);
            Safety.Require(before.Equals(finalIdentity), "ARENA_SOURCE_CHANGED_DURING_MAP_COMPILATION");
        }
    }

    /// <summary>
    /// Wraps one snapshot runtime command with JSON start and pass log lines. The command label is
    /// the first two arguments; for example, "package-store", "extend-direct", ... is logged as
    /// "package-store extend-direct". If SnapshotRuntime.Run throws, no pass line is written.
    /// </summary>
    private static void Run(string runtimeRoot, string role, params string[] arguments)
    {
        Console.WriteLine(JsonSerializer.Serialize(new { status = "MAP_SNAPSHOT_COMMAND_STARTED", role,
            command = string.Join(' ', arguments.Take(2)) }));
        SnapshotRuntime.Run(runtimeRoot, role, arguments);
        Console.WriteLine(JsonSerializer.Serialize(new { status = "MAP_SNAPSHOT_COMMAND_PASSED", role,
            command = string.Join(' ', arguments.Take(2)) }));
    }

    /// <summary>
    /// Moves the starting dungeon's direct result file into an out-of-band folder inside the same
    /// results root, so that later store builds reading that root do not pick it up.
    /// </summary>
    internal static void RetainOutOfBandStartingDungeonResult(string resultsRoot)
    {
        string root = Safety.ExistingDirectory(resultsRoot, "STARTING_DUNGEON_RESULTS_ROOT");
        const string fileName = "ARENA-MAP-STARTING-DUNGEON-0001--attempt-0001.json";
        string result = Safety.ExistingFile(Path.Combine(root, fileName), "STARTING_DUNGEON_OUT_OF_BAND_RESULT");
        // A reparse point is refused so that the move and the hash checks act on a real file, not
        // on a link to some other target.
        Safety.Require(!Safety.IsReparsePoint(result), "STARTING_DUNGEON_OUT_OF_BAND_RESULT_REPARSE_POINT");
        string retained = Path.Combine(root, "out-of-band");
        // The out-of-band folder must not exist yet. As a result, a second call on the same
        // results root fails here instead of merging retained files.
        Safety.Require(!Directory.Exists(retained) && !File.Exists(retained),
            "STARTING_DUNGEON_OUT_OF_BAND_DIRECTORY_PREIMAGE_PRESENT");
        Directory.CreateDirectory(retained);
        string destination = Path.Combine(retained, fileName);
        Safety.Require(!Directory.Exists(destination) && !File.Exists(destination),
            "STARTING_DUNGEON_OUT_OF_BAND_RESULT_PREIMAGE_PRESENT");
        // Hash and length are taken before the move so the moved file can be compared with what
        // was there originally.
        string hash = Safety.Sha256File(result);
        long length = new FileInfo(result).Length;
        File.Move(result, destination);
        // The retention counts as done only when the old path is gone and the destination exists
        // with the same length and SHA-256 as before.
        Safety.Require(!File.Exists(result) &&
            Safety.ExistingFile(destination, "STARTING_DUNGEON_RETAINED_OUT_OF_BAND_RESULT") == destination &&
            new FileInfo(destination).Length == length &&
            Safety.Sha256File(destination) == hash,
            "STARTING_DUNGEON_OUT_OF_BAND_RESULT_RETENTION_FAILED");
        Console.WriteLine(JsonSerializer.Serialize(new { status =
            "MAP_OUT_OF_BAND_STARTING_DUNGEON_RESULT_RETAINED", file_name = fileName,
            bytes = length, sha256 = hash, run_admitted = 0 }));
    }

    // Deletes a predecessor store only after its successor store has been
    // verified, one pair at a time.
    internal static void ReclaimVerifiedPredecessorStore(string ownerRoot, string predecessor, string verifiedSuccessor, string label)
    {
        // Both directories must sit under the owner root, and they must be distinct. The
        // successor's manifest must replay fully before a single byte of the predecessor is
        // touched.
        string owner = Safety.ExistingDirectory(ownerRoot, "STORE_RECLAIM_OWNER");
        string predecessorRoot = RequireOwnedDirectory(owner, predecessor, label + "_PREDECESSOR");
        string successorRoot = RequireOwnedDirectory(owner, verifiedSuccessor, label + "_VERIFIED_SUCCESSOR");
        Safety.Require(!PathsEqual(predecessorRoot, successorRoot), label + "_STORE_PATH_COLLISION");
        VerifyPackageStore(successorRoot, label + "_SUCCESSOR");

        // The whole predecessor tree is walked with an explicit stack before deletion. Deletion
        // starts only if no directory or entry in it is a reparse point, which includes the root
        // itself when it is popped first.
        long bytes = 0;
        int files = 0;
        Stack<string> directories = new();
        directories.Push(predecessorRoot);
        while (directories.Count > 0)
        {
            string directory = directories.Pop();
            Safety.Require(!Safety.IsReparsePoint(directory), label + "_PREDECESSOR_REPARSE_POINT_REJECTED:" + directory);
            foreach (string child in Directory.EnumerateFileSystemEntries(directory))
            {
                FileAttributes attributes = File.GetAttributes(child);
                Safety.Require((attributes & FileAttributes.ReparsePoint) == 0,
                    label + "_PREDECESSOR_REPARSE_POINT_REJECTED:" + child);
                if ((attributes & FileAttributes.Directory) != 0) directories.Push(child);
                else
                {
                    // Checked addition makes an overflowing byte total throw instead of wrapping.
                    // The total and count are used only for the log line.
                    bytes = checked(bytes + new FileInfo(child).Length);
                    files++;
                }
            }
        }
        // The recursive delete is confirmed by checking that nothing, neither file nor directory,
        // remains at the predecessor path.
        Directory.Delete(predecessorRoot, recursive: true);
        Safety.Require(!Directory.Exists(predecessorRoot) && !File.Exists(predecessorRoot),
            label + "_PREDECESSOR_RECLAIM_FAILED");
        Console.WriteLine(JsonSerializer.Serialize(new { status = "MAP_PREDECESSOR_STORE_RECLAIMED",
            store_role = label, file_count = files, payload_bytes = bytes }));
    }

    /// <summary>
    /// Proves the candidate lies under the owner. It converts the candidate to an owner-relative
    /// path, checks that path with PortableRelative, rebuilds it through SafeChild, and requires
    /// the rebuilt path to match the original. For example, owner work and candidate
    /// work/store/quest-base-1 give "store/quest-base-1".
    /// </summary>
    private static string RequireOwnedDirectory(string owner, string candidate, string label)
    {
        string root = Safety.ExistingDirectory(candidate, label);
        string relative = Path.GetRelativePath(owner, root).Replace('\\', '/');
        Safety.PortableRelative(relative, label + "_RELATIVE_PATH");
        string owned = Safety.SafeChild(owner, relative, label);
        Safety.Require(PathsEqual(root, owned), label + "_OWNERSHIP_MISMATCH");
        return root;
    }

    /// <summary>
    /// Both paths are made absolute first. The comparison ignores case on Windows and is exact
    /// elsewhere, matching how the file systems usually treat names.
    /// </summary>
    private static bool PathsEqual(string first, string second) =>
        string.Equals(Path.GetFullPath(first), Path.GetFullPath(second),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // Verify the manifest itself and replay full file coverage. Catalog-body
    // validation remains in the exhaustive store reader; this immediate guard
    // protects the already fixed predecessor before byte reclamation.
    internal static void VerifyPackageStore(string store, string label)
    {
        // The package catalog must exist and carry the expected schema_id. A missing property
        // makes GetProperty throw rather than pass.
        string catalog = Safety.ExistingFile(Path.Combine(store, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json"), label + "_CATALOG");
        using (var catalogDocument = JsonDocument.Parse(File.ReadAllBytes(catalog)))
            Safety.Require(catalogDocument.RootElement.GetProperty("schema_id").GetString() ==
                "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01", label + "_CATALOG_SCHEMA_MISMATCH");
        string manifest = Safety.ExistingFile(Path.Combine(store,
            "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json"), label + "_FILE_MANIFEST");
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(manifest));
        JsonElement root = document.RootElement;
        Safety.Require(root.GetProperty("schema").GetString() == "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01" &&
            root.GetProperty("result").GetString() == "PASS", label + "_FILE_MANIFEST_REJECTED");
        JsonElement files = root.GetProperty("files");
        long bytes = 0;
        int count = 0;
        // Each row is checked in turn. The hash must be well formed and the byte count
        // non-negative, the path must resolve inside the store, and the file must exist with the
        // listed length and SHA-256; hex case is ignored.
        foreach (JsonElement row in files.EnumerateArray())
        {
            string relative = row.GetProperty("relative_path").GetString() ?? "";
            string expected = row.GetProperty("sha256").GetString() ?? "";
            long expectedBytes = row.GetProperty("bytes").GetInt64();
            Safety.Require(Safety.IsSha256(expected) && expectedBytes >= 0, label + "_FILE_MANIFEST_ROW_INVALID");
            string full = Safety.SafeChild(store, relative, label + "_FILE");
            Safety.ExistingFile(full, label + "_FILE");
            Safety.Require(new FileInfo(full).Length == expectedBytes &&
                string.Equals(Safety.Sha256File(full), expected, StringComparison.OrdinalIgnoreCase),
                label + "_FILE_HASH_REPLAY_FAILED:" + relative);
            bytes = checked(bytes + expectedBytes);
            count++;
        }
        // Row count and byte total must equal the manifest's own payload_file_count and
        // payload_bytes, and the package catalog must be one of the rows.
        Safety.Require(count == root.GetProperty("payload_file_count").GetInt32() &&
            bytes == root.GetProperty("payload_bytes").GetInt64() &&
            files.EnumerateArray().Any(row => row.GetProperty("relative_path").GetString() ==
                "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json"), label + "_FILE_MANIFEST_DENOMINATOR_MISMATCH");
    }

    /// <summary>
    /// Returns the absolute form of a requested output path after checking it relative to the stage
    /// with PortableRelative. Nothing may exist at that path yet, either as a file or as a
    /// directory.
    /// </summary>
    private static string RequireNewOutputInsideStage(string stage, string value, string label)
    {
        string full = Path.GetFullPath(value);
        string relative = Path.GetRelativePath(stage, full).Replace('\\', '/');
        Safety.PortableRelative(relative, label);
        Safety.Require(!File.Exists(full) && !Directory.Exists(full), label + "_ALREADY_EXISTS:" + full);
        return full;
    }

    /// <summary>
    /// When the flag is set, the stage must be an existing empty directory; otherwise the stage
    /// goes through NewDirectory.
    /// </summary>
    internal static string ResolveStage(string value, bool existingEmptyStage)
    {
        return existingEmptyStage ? Safety.ExistingEmptyDirectory(value, "MAP_STAGE") : Safety.NewDirectory(value, "MAP_STAGE");
    }

    /// <summary>
    /// Without the fixed layout, any new path inside the stage is accepted. With it, the caller's
    /// paths must resolve exactly to the fixed relative paths. For example, with stage /x/stage the
    /// proof path must be /x/stage/PrivateWork/proofs/MAP_NORMALIZED_PROOF_FRAGMENT_V01.json.
    /// </summary>
    internal static (string Proof, string Result) ResolveOutputs(
        string stage, string proofOutput, string resultOutput, bool fixedTransactionLayout)
    {
        if (!fixedTransactionLayout)
            return (RequireNewOutputInsideStage(stage, proofOutput, "MAP_PROOF"),
                RequireNewOutputInsideStage(stage, resultOutput, "MAP_RESULT"));
        string proof = Safety.SafeChild(stage, FixedProofRelativePath, "MAP_PROOF");
        string result = Safety.SafeChild(stage, FixedResultRelativePath, "MAP_RESULT");
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The caller's path is made absolute before the comparison, so a relative path that
        // resolves to the fixed location is still accepted.
        Safety.Require(string.Equals(Path.GetFullPath(proofOutput), proof, comparison),
            "MAP_PROOF_FIXED_PATH_REQUIRED:" + FixedProofRelativePath);
        Safety.Require(string.Equals(Path.GetFullPath(resultOutput), result, comparison),
            "MAP_RESULT_FIXED_PATH_REQUIRED:" + FixedResultRelativePath);
        // The fixed paths still go through the new-output check, so an existing file at the fixed
        // location is refused.
        return (
            RequireNewOutputInsideStage(stage, proof, "MAP_PROOF"),
            RequireNewOutputInsideStage(stage, result, "MAP_RESULT"));
    }
}
