using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArenaRebuilt.MapCompiler;

/// <summary>
/// Where compile published the starting dungeon and the hashes that bind it. Paths are relative to
/// the stage; hashes are lower-case hex SHA-256 of the files (the consumer contract's is of its
/// JSON bytes, which the replay proof holds).
/// </summary>
internal sealed record StartingDungeonSupportBinding(
    string ResultRelativePath,
    string ResultSha256,
    string ProofRelativePath,
    string ProofSha256,
    string PackageRelativePath,
    string PackageSha256,
    string ConsumerContractSha256);

/// <summary>
/// The starting dungeon is in no package store: its direct result is kept out of band. Instead its
/// package is published on its own under the stage, from the fixed run's result, after every
/// artifact the result lists has been replayed by hash and the normalized package by its content
/// hash, with a replay proof and a result record beside it.
/// </summary>
internal static class StartingDungeonSupport
{
    private const string MapId = "ARENA-MAP-STARTING-DUNGEON-0001";
    private const string AttemptId = "attempt-0001";
    private const string PublishRelativePath = "PrivateWork/starting-dungeon";
    private const string ManifestName = "ARENA_MAP_PACKAGE_MANIFEST_V01.json";

    public static StartingDungeonSupportBinding PublishProduction(string stage, string source, string fixedWorldCatalog,
        string fixedNormalizedRoot, string fixedResultsRoot, string fixedRunId, string transactionId)
    {
        string resultsRoot = Safety.ExistingDirectory(fixedResultsRoot, "STARTING_DUNGEON_RESULTS_ROOT");
        string resultFile = Safety.ExistingFile(Path.Combine(resultsRoot, MapId + "--" + AttemptId + ".json"), "STARTING_DUNGEON_RESULT");
        using JsonDocument resultDocument = JsonDocument.Parse(File.ReadAllBytes(resultFile));
        JsonElement result = resultDocument.RootElement;
        Safety.Require(Text(result, "schema") == "ARENA_MAP_BUILD_RESULT_V01" && Text(result, "result") == "PASS" &&
            Text(result, "map_id") == MapId && Text(result, "run_id") == fixedRunId && Text(result, "attempt_id") == AttemptId,
            "STARTING_DUNGEON_RESULT_REJECTED");
        // The artifacts must be this run's attempt folder under the fixed normalized root.
        string artifacts = Safety.SafeChild(Safety.ExistingDirectory(fixedNormalizedRoot, "STARTING_DUNGEON_NORMALIZED_ROOT"),
            "runs/" + fixedRunId + "/maps/" + MapId + "/" + AttemptId, "STARTING_DUNGEON_ARTIFACTS");
        Safety.Require(Path.GetFullPath(Text(result, "artifact_directory")) == artifacts, "STARTING_DUNGEON_ARTIFACT_DIRECTORY_MISMATCH");
        var artifactHashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty artifact in result.GetProperty("artifact_hashes").EnumerateObject())
        {
            string path = Safety.ExistingFile(Safety.SafeChild(artifacts, artifact.Name, "STARTING_DUNGEON_ARTIFACT"), "STARTING_DUNGEON_ARTIFACT");
            Safety.Require(Safety.Sha256File(path) == artifact.Value.GetString(), "STARTING_DUNGEON_ARTIFACT_HASH_REPLAY_FAILED:" + artifact.Name);
            artifactHashes[artifact.Name] = artifact.Value.GetString()!;
        }
        string[] packageNames = [.. artifactHashes.Keys.Where(name => name.Contains("_NORMALIZED_MAP_", StringComparison.Ordinal) && !name.Contains("_SCHEMA_", StringComparison.Ordinal))];
        Safety.Require(packageNames.Length == 1 && artifactHashes.ContainsKey(ManifestName), "STARTING_DUNGEON_PACKAGE_ARTIFACTS_INCOMPLETE");
        // A compact package is stored gzip-compressed; the content hash is of the decompressed bytes.
        byte[] stored = File.ReadAllBytes(Path.Combine(artifacts, packageNames[0]));
        byte[] canonical = packageNames[0].EndsWith(".gz", StringComparison.Ordinal) ? Decompress(stored) : stored;
        string normalizedSha256 = Convert.ToHexStringLower(SHA256.HashData(canonical));
        Safety.Require(normalizedSha256 == Text(result, "package_sha256") && canonical.LongLength == result.GetProperty("package_bytes").GetInt64(),
            "STARTING_DUNGEON_PACKAGE_REPLAY_FAILED");

        // The catalog must list the dungeon at the result's location and have been built from this
        // source's GLOBAL.BSA.
        using JsonDocument catalogDocument = JsonDocument.Parse(File.ReadAllBytes(Safety.ExistingFile(fixedWorldCatalog, "STARTING_DUNGEON_CATALOG")));
        JsonElement catalog = catalogDocument.RootElement;
        Safety.Require(catalog.GetProperty("records").EnumerateArray().Any(record => Text(record, "map_id") == MapId &&
            Text(record, "location_id") == Text(result, "location_id")), "STARTING_DUNGEON_CATALOG_RECORD_MISMATCH");
        string globalBsa = Safety.Sha256File(Safety.ExistingFile(Path.Combine(source, "GLOBAL.BSA"), "STARTING_DUNGEON_SOURCE_ARCHIVE"));
        Safety.Require(string.Equals(globalBsa, Text(catalog, "global_bsa_sha256"), StringComparison.OrdinalIgnoreCase), "STARTING_DUNGEON_SOURCE_MISMATCH");

        string publish = Safety.SafeChild(stage, PublishRelativePath, "STARTING_DUNGEON_PUBLISH");
        Safety.Require(!Directory.Exists(publish) && !File.Exists(publish), "STARTING_DUNGEON_PUBLISH_PREIMAGE_PRESENT");
        string packagePath = Path.Combine(publish, packageNames[0]);
        Safety.AtomicWriteNew(packagePath, stored);
        string packageRelative = Relative(stage, packagePath);
        string packageSha256 = Safety.Sha256File(packagePath);
        var contract = new
        {
            schema = "ARENA_REBUILT_0_9_0_STARTING_DUNGEON_CONSUMER_CONTRACT_V01",
            map_id = MapId,
            location_id = Text(result, "location_id"),
            package_relative_path = packageRelative,
            package_sha256 = artifactHashes[packageNames[0]],
            normalized_package_sha256 = normalizedSha256,
            normalized_package_bytes = canonical.LongLength,
            package_manifest_sha256 = artifactHashes[ManifestName],
            global_bsa_sha256 = globalBsa,
        };
        string contractSha256 = Convert.ToHexStringLower(SHA256.HashData(Safety.JsonBytes(contract)));
        string proofPath = Path.Combine(publish, "STARTING_DUNGEON_REPLAY_PROOF_V01.json");
        Safety.AtomicWriteNew(proofPath, Safety.JsonBytes(new
        {
            schema = "ARENA_REBUILT_0_9_0_STARTING_DUNGEON_REPLAY_PROOF_V01",
            result = "PASS",
            transaction_id = transactionId,
            run_id = fixedRunId,
            direct_result_sha256 = Safety.Sha256File(resultFile),
            artifact_hash_replays = artifactHashes,
            consumer_contract = contract,
            consumer_contract_sha256 = contractSha256,
        }));
        string proofSha256 = Safety.Sha256File(proofPath);
        string resultPath = Path.Combine(publish, "STARTING_DUNGEON_PRODUCTION_RESULTS_V01.json");
        Safety.AtomicWriteNew(resultPath, Safety.JsonBytes(new
        {
            schema = "ARENA_REBUILT_0_9_0_STARTING_DUNGEON_PRODUCTION_RESULTS_V01",
            result = "PASS",
            transaction_id = transactionId,
            map_id = MapId,
            package_relative_path = packageRelative,
            package_sha256 = packageSha256,
            replay_relative_path = Relative(stage, proofPath),
            replay_sha256 = proofSha256,
            consumer_contract_sha256 = contractSha256,
        }));
        return new StartingDungeonSupportBinding(Relative(stage, resultPath), Safety.Sha256File(resultPath), Relative(stage, proofPath),
            proofSha256, packageRelative, packageSha256, contractSha256);
    }

    private static byte[] Decompress(byte[] stored)
    {
        using var input = new GZipStream(new MemoryStream(stored), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    private static string Relative(string stage, string path) => Path.GetRelativePath(stage, path).Replace('\\', '/');

    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString() ?? "";
}
