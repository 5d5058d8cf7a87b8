/*
 * Builds a tiny normalized map package in memory and writes it twice in full form and twice in
 * compact gzip form under a fresh output root. It then checks that both forms carry the same
 * canonical bytes and that repeated writes match. Next it probes the gzip decoder with wrong
 * sizes, appended bytes, doubled streams, a flipped bit and invalid UTF-8. It passes the compact
 * artifact through package store compilers V01 to V04 and checks that wrong hashes and a tampered
 * file are refused on load and resume. Some non-public routines of other types are reached through
 * reflection. Each passed check adds an evidence tag, and on success a JSON summary is written and
 * returned.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public static class ArenaProductionCompactSelfTestV01
{
    /// <summary>
    /// Used only for the build result file and the summary file; the package and the manifest go
    /// through their own canonical serializers instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Throws InvalidDataException from Require or ExpectFailure when a check fails. Later steps
    /// rely on earlier ones: the manifest is written into compact-a, that folder becomes the
    /// result's artifact root, and each store stage reads the previous stage's output folder.
    /// </summary>
    public static object Run(string outputRoot)
    {
        var root = Path.GetFullPath(outputRoot);
        // A pre-existing path is refused so files from an earlier run cannot mix in; the
        // exact-file-set check and the directory hashing below assume that compact-a holds only
        // files written here.
        if (Directory.Exists(root) || File.Exists(root)) throw new IOException("Production-compact self-test output already exists: " + root);
        Directory.CreateDirectory(root);
        var evidence = new List<string>();
        var package = CreatePackage();
        // These canonical bytes and their hash are the reference for every identity comparison
        // that follows.
        var canonical = Encoding.UTF8.GetBytes(
            ArenaNormalizedMapImporterV02.SerializeCanonical(package));
        var canonicalSha = Sha256(canonical);
        // Each form is written into two separate folders so that the outputs of two independent
        // writes can be compared.
        var fullA = Path.Combine(root, "full-a");
        var fullB = Path.Combine(root, "full-b");
        var compactA = Path.Combine(root, "compact-a");
        var compactB = Path.Combine(root, "compact-b");
        var full = ArenaNormalizedMapImporterV02.WriteArtifacts(package, fullA);
        var fullSecond = ArenaNormalizedMapImporterV02.WriteArtifacts(package, fullB);
        var compact = InvokeCompactArtifactWriter(package, compactA);
        var compactSecond = InvokeCompactArtifactWriter(package, compactB);
        // Single throws unless exactly one full-form filename contains _NORMALIZED_MAP_ without
        // _SCHEMA_, which picks out the package file from the full artifact set.
        var fullPackageName = full.Sha256ByFilename.Keys.Single(value =>
            value.Contains("_NORMALIZED_MAP_", StringComparison.Ordinal)
            && !value.Contains("_SCHEMA_", StringComparison.Ordinal));
        // The compact artifact must be named exactly like the full package file with .gz appended,
        // for example X_NORMALIZED_MAP_V02.json becomes X_NORMALIZED_MAP_V02.json.gz.
        var expectedCompactName = fullPackageName + ".gz";
        Require(compact.Sha256ByFilename.Keys.Single() == expectedCompactName, "COMPACT_PACKAGE_FILENAME_MISMATCH");
        var fullBytes = File.ReadAllBytes(Path.Combine(fullA, fullPackageName));
        var storedGzip = File.ReadAllBytes(Path.Combine(compactA, expectedCompactName));
        var decoded = ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            expectedCompactName, storedGzip, canonical.Length);
        // Three-way identity: the full file on disk, the decoded gzip and the in-memory
        // serialization must be byte-equal, and the decoded hash must equal the canonical hash.
        Require(fullBytes.AsSpan().SequenceEqual(canonical)
            && decoded.AsSpan().SequenceEqual(canonical)
            && Sha256(decoded) == canonicalSha, "FULL_COMPACT_CANONICAL_IDENTITY_MISMATCH");
        evidence.Add("FULL_COMPACT_CANONICAL_SHA_EQUAL");
        // The full form must produce 10 files and the compact form 1. The filename-to-hash pairs
        // from both runs are sorted by key before comparing, so enumeration order cannot cause a
        // false mismatch. The gzip bytes themselves are also compared across the two compact
        // folders.
        Require(full.Sha256ByFilename.Count == 10
            && full.Sha256ByFilename.OrderBy(value => value.Key).SequenceEqual(
                fullSecond.Sha256ByFilename.OrderBy(value => value.Key))
            && compact.Sha256ByFilename.Count == 1
            && compact.Sha256ByFilename.OrderBy(value => value.Key).SequenceEqual(
                compactSecond.Sha256ByFilename.OrderBy(value => value.Key))
            && storedGzip.AsSpan().SequenceEqual(
                File.ReadAllBytes(Path.Combine(compactB, expectedCompactName))),
            "ARTIFACT_OUTPUT_NOT_DETERMINISTIC");
        evidence.Add("DEFAULT_FULL_AND_COMPACT_DETERMINISTIC");
        // The manifest is added beside the gzip so that compact-a looks like a finished compact
        // build attempt, which later serves as the result's artifact root.
        var manifest = CreateManifest(package);
        var manifestBytes = Encoding.UTF8.GetBytes(
            ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(manifest));
        File.WriteAllBytes(Path.Combine(compactA,
            "ARENA_MAP_PACKAGE_MANIFEST_V01.json"), manifestBytes);
        // Both name lists are sorted ordinally before comparing, so any extra file written by the
        // compact writer, such as a schema or sidecar, fails this check.
        Require(Directory.EnumerateFiles(compactA, "*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName).Order(StringComparer.Ordinal).SequenceEqual(
                new[] { "ARENA_MAP_PACKAGE_MANIFEST_V01.json", expectedCompactName }
                    .Order(StringComparer.Ordinal), StringComparer.Ordinal),
            "COMPACT_ATTEMPT_ARTIFACT_SET_NOT_EXACT");
        evidence.Add("COMPACT_EXACT_PACKAGE_AND_MANIFEST_ONLY");

        // The uncompressed filename takes the legacy JSON path. That path returns the input bytes
        // unchanged both with the real expected length and with 0, so a zero length is tolerated
        // there even though it is refused for gzip below.
        var legacyFileArtifact = fullPackageName;
        Require(ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
                legacyFileArtifact, canonical, canonical.Length).AsSpan().SequenceEqual(canonical)
            && ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
                legacyFileArtifact, canonical, 0).AsSpan().SequenceEqual(canonical),
            "LEGACY_JSON_COMPATIBILITY_FAILED");
        evidence.Add("LEGACY_JSON_ACCEPTED");
        // For a gzip name, a declared size of 0 must be rejected rather than treated as unknown.
        ExpectFailure(() => ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            expectedCompactName, storedGzip, 0));
        // An off-by-one declared size is rejected in both directions, one byte short and one byte
        // over.
        ExpectFailure(() => ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            expectedCompactName, storedGzip, canonical.Length - 1));
        ExpectFailure(() => ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            expectedCompactName, storedGzip, canonical.Length + 1));
        // A single appended zero byte after a complete gzip stream must be rejected as trailing
        // data.
        var trailing = storedGzip.Concat(new byte[] { 0 }).ToArray();
        ExpectFailure(() => ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            expectedCompactName, trailing, canonical.Length));
        // Two complete gzip members back to back must be rejected rather than decoded as one
        // stream or as the first member only.
        var concatenated = storedGzip.Concat(storedGzip).ToArray();
        ExpectFailure(() => ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            expectedCompactName, concatenated, canonical.Length));
        // ToArray makes a copy, so storedGzip stays intact; the resume test below restores the
        // file from it.
        var corrupt = storedGzip.ToArray();
        // XOR with 0x40 flips one bit of the middle byte, which must make decoding fail.
        corrupt[corrupt.Length / 2] ^= 0x40;
        ExpectFailure(() => ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            expectedCompactName, corrupt, canonical.Length));
        evidence.Add("GZIP_ZERO_SIZE_OVERFLOW_TRUNCATION_TRAILING_CONCAT_CORRUPT_REJECTED");

        // A syntactically valid gzip of invalid UTF-8 is a strict-decoder failure,
        // not a transport failure. Replacement decoding would otherwise accept it.
        var invalidUtf8 = Encoding.UTF8.GetBytes("{}");
        // 0xC3 opens a two-byte UTF-8 sequence, and 0x28 is not a continuation byte, so these two
        // bytes are invalid UTF-8.
        invalidUtf8[0] = 0xC3;
        invalidUtf8[1] = 0x28;
        var invalidGzip = ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(invalidUtf8);
        // This decode is expected to succeed because the gzip layer is valid and the size matches.
        // The failure is only expected from the strict decoder on the next line, built with
        // throwOnInvalidBytes set to true.
        var invalidDecoded = ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            "INVALID_NORMALIZED_MAP_V02.json.gz", invalidGzip, invalidUtf8.Length);
        ExpectFailure(() => new UTF8Encoding(false, true).GetString(invalidDecoded));
        // A second attempt folder is built around the invalid gzip. Its hashes are taken from the
        // actual files and the result declares the SHA and length of the invalid bytes, so the V02
        // loader below can only reject it on UTF-8 grounds.
        var invalidRoot = Path.Combine(root, "invalid-utf8-attempt");
        Directory.CreateDirectory(invalidRoot);
        File.WriteAllBytes(Path.Combine(invalidRoot, "ARENA_MAP_SELF_TEST_NORMALIZED_MAP_V02.json.gz"), invalidGzip);
        var invalidAttemptManifestBytes = Encoding.UTF8.GetBytes(
            ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(CreateManifest(package)));
        File.WriteAllBytes(Path.Combine(invalidRoot, "ARENA_MAP_PACKAGE_MANIFEST_V01.json"), invalidAttemptManifestBytes);
        var invalidHashes = Directory.EnumerateFiles(invalidRoot)
            .ToDictionary(Path.GetFileName, path => Sha256(File.ReadAllBytes(path)), StringComparer.Ordinal);
        var invalidResult = CreateResult(invalidRoot, invalidHashes, Sha256(invalidUtf8), invalidUtf8.Length);
        // The path argument here is just a label; the loader receives the result object directly.
        ExpectFailure(() => InvokeV02Loader("invalid-result", invalidResult, CreateDescriptor()));
        evidence.Add("INVALID_UTF8_REJECTED_BY_STRICT_DECODER");

        var descriptor = CreateDescriptor();
        // A catalog holding the single descriptor. Validate throws if its fields are inconsistent,
        // which stops the run before any store is built.
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01", "PASS",
            "ARENA_WORLD_MAP_SOURCE_CATALOG_BUILDER_V01", new string('1', 64), 1, 1, 0, 1,
            new[] { descriptor });
        catalog.Validate();
        // Every file in compact-a is hashed, including the manifest written above, so the result
        // declares the exact file set on disk.
        var compactHashes = Directory.EnumerateFiles(compactA)
            .ToDictionary(Path.GetFileName, path => Sha256(File.ReadAllBytes(path)), StringComparer.Ordinal);
        var result = CreateResult(compactA, compactHashes, canonicalSha, canonical.Length);
        var resultsRoot = Path.Combine(root, "results");
        Directory.CreateDirectory(resultsRoot);
        // With the constants in CreateResult, the file becomes
        // ARENA-MAP-SELF-TEST--attempt-0001.json.
        var resultFile = Path.Combine(resultsRoot, $"{result.MapId}--{result.AttemptId}.json");
        // Written as UTF-8 without a BOM and with a trailing newline.
        File.WriteAllText(resultFile, JsonSerializer.Serialize(result, JsonOptions) + "\n",
            new UTF8Encoding(false));

        var storeRoot = Path.Combine(root, "store-v01");
        // The V01 store is compiled from the results folder and must package exactly one map.
        var compiled = ArenaProductionMapPackageStoreCompilerV01.Build(
            resultsRoot, catalog, storeRoot);
        Require(compiled.Result == "PASS" && compiled.PackagedMapCount == 1,
            "PACKAGE_STORE_V01_REJECTED_COMPACT");
        // LoadVerified returns nothing, so passing means it did not throw for the intact compact
        // result.
        InvokeV02Loader(resultFile, result, descriptor);
        var v03Root = Path.Combine(root, "store-v03");
        // The V03 result type is read through reflection via its Result property, because the
        // route itself is only reached through reflection.
        var v03 = InvokeV03Replace(storeRoot, resultsRoot, catalog, v03Root);
        Require(v03.GetType().GetProperty("Result")?.GetValue(v03)?.ToString() == "PASS",
            "PACKAGE_STORE_V03_REJECTED_COMPACT");
        var v04Root = Path.Combine(root, "store-v04");
        // V04 reads the V03 output folder, so this stage depends on the previous call having
        // produced it.
        var v04 = ArenaProductionMapPackageStoreCompilerV04.UpgradeEncounterProfiles(v03Root, v04Root);
        Require(v04.Result == "PASS", "PACKAGE_STORE_V04_REJECTED_COMPACT");
        evidence.Add("PACKAGE_STORE_V01_V02_V03_V04_ACCEPT_COMPACT");

        // A copy of the real hashes with only the compact package entry replaced by 64 zeros, so
        // only the stored-file hash is wrong.
        var badStoredHashes = new Dictionary<string, string>(compactHashes, StringComparer.Ordinal)
        {
            [expectedCompactName] = new string('0', 64)
        };
        // The with expressions create modified copies, leaving result unchanged for the resume
        // checks below.
        ExpectFailure(() => InvokeV02Loader(resultFile,
            result with { ArtifactHashes = badStoredHashes }, descriptor));
        // Here the stored hashes are correct but the declared canonical hash is wrong, so the
        // loader must compare the decoded bytes as well as the file.
        ExpectFailure(() => InvokeV02Loader(resultFile,
            result with { PackageSha256 = new string('0', 64) }, descriptor));
        evidence.Add("WRONG_STORED_AND_CANONICAL_HASH_REJECTED");

        // Resume is keyed by map id and input fingerprint and must accept the intact compact
        // attempt.
        Require(InvokeResume(resultsRoot, result.MapId, result.InputFingerprint),
            "COMPACT_RESUME_NOT_ACCEPTED");
        // Overwriting the gzip with the bit-flipped copy must make resume decline; the next step
        // writes storedGzip back, so compact-a again matches its recorded hashes.
        File.WriteAllBytes(Path.Combine(compactA, expectedCompactName), corrupt);
        Require(!InvokeResume(resultsRoot, result.MapId, result.InputFingerprint),
            "COMPACT_RESUME_ACCEPTED_TAMPERED_GZIP");
        File.WriteAllBytes(Path.Combine(compactA, expectedCompactName), storedGzip);
        evidence.Add("RESUME_HASH_CLOSES_STORED_GZIP");

        // IOException and UnauthorizedAccessException are deliberately observable
        // here; the batch classifier must not convert them into source content data.
        Require(InvokeInfrastructureFailure(new IOException("disk"))
            && InvokeInfrastructureFailure(new UnauthorizedAccessException("acl"))
            && !InvokeInfrastructureFailure(new InvalidDataException("content")),
            "INFRASTRUCTURE_FAIL_FAST_CLASSIFICATION_MISMATCH");
        evidence.Add("IO_AND_ACCESS_FAIL_FAST_CONTENT_CONTINUES");

        // On success the evidence list holds 10 tags, one per passed check group, so check_count
        // is 10.
        var selftest = new
        {
            schema = "ARENA_PRODUCTION_COMPACT_SELF_TEST_V01",
            result = "PASS",
            check_count = evidence.Count,
            canonical_package_bytes = canonical.LongLength,
            canonical_package_sha256 = canonicalSha,
            compact_package_bytes = storedGzip.LongLength,
            compact_package_sha256 = Sha256(storedGzip),
            evidence
        };
        // Serialize<object> serializes the anonymous object by its runtime type, so all of its
        // properties are written; their names are already snake_case.
        File.WriteAllText(Path.Combine(root, "PRODUCTION_COMPACT_SELF_TEST_RESULTS.json"),
            JsonSerializer.Serialize<object>(selftest, JsonOptions) + "\n", new UTF8Encoding(false));
        return selftest;
    }

    /// <summary>
    /// A minimal fixed-map package: one 1x1 level, one player-start anchor at cell 0,0, all other
    /// collections empty and every certification field PASS. Its map id, source hash, anchor id,
    /// loot table and encounter profile match the descriptor from CreateDescriptor.
    /// </summary>
    private static ArenaNormalizedMapPackage CreatePackage()
    {
        var source = new ArenaNormalizedSourceRecord(
            @"ARENA_ORIGINAL/SELF.MIF", "PRIMARY_MIF", new string('2', 64), 128);
        var identity = new ArenaNormalizedMapIdentity(
            "ARENA-MAP-SELF-TEST", "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01",
            "Self Test", "1")
        {
            SourceKind = "FIXED_MAP", MapFamily = "FIXED_STORY_DUNGEON",
            LootTableReference = "ARENA-LOOT-ZONE-3-DUNGEON-V01",
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3()
        };
        var player = new ArenaNormalizedAnchor(
            "ARENA-MAP-SELF-TEST:player-start", "ARENA-MAP-SELF-TEST:L000",
            0, 0, "PLAYER_START", "PLAYER", "SELF", "SELF_TEST", false, "NONE");
        return new ArenaNormalizedMapPackage(
            identity,
            new ArenaNormalizedMapProvenance(
                "TES_ARENA_FOUNDATION_NORMALIZED_MAP_IMPORTER_V02", source.SourceId,
                source.Sha256, new[] { source }, "SELF_TEST"),
            new[] { source },
            new[] { new ArenaNormalizedLevel("ARENA-MAP-SELF-TEST:L000", 0, 1, 1, true) },
            new[] { new ArenaNormalizedDimensions("ARENA-MAP-SELF-TEST:L000", 1, 1) },
            new ArenaNormalizedCoordinateSystem("cell", "northwest", "+X", "+Y", 128),
            Array.Empty<ArenaNormalizedCell>(), Array.Empty<ArenaNormalizedCell>(),
            new ArenaNormalizedTopologyGraph(Array.Empty<ArenaNormalizedRegion>(),
                Array.Empty<ArenaNormalizedTopologyEdge>()),
            Array.Empty<ArenaNormalizedSurfaceBinding>(),
            Array.Empty<ArenaNormalizedSurfaceDescriptor>(),
            Array.Empty<ArenaNormalizedSurfaceDescriptor>(),
            Array.Empty<ArenaNormalizedCeilingDescriptor>(),
            Array.Empty<ArenaNormalizedDoor>(),
            Array.Empty<ArenaNormalizedTransition>(),
            Array.Empty<ArenaNormalizedTransition>(), new[] { player },
            Array.Empty<ArenaNormalizedAnchor>(), Array.Empty<ArenaNormalizedAnchor>(),
            Array.Empty<ArenaNormalizedAnchor>(), Array.Empty<ArenaNormalizedAnchor>(),
            Array.Empty<ArenaNormalizedAnchor>(), Array.Empty<ArenaNormalizedAnchor>(),
            Array.Empty<ArenaNormalizedCollision>(), Array.Empty<ArenaNormalizedInteraction>(),
            Array.Empty<ArenaNormalizedAutomap>(), Array.Empty<ArenaNormalizedUnresolvedField>(),
            new ArenaNormalizedCertification("PASS", "PASS", "PASS", "PASS", "PASS",
                "PASS", "PASS", "PASS", "PASS", "false"));
    }

    /// <summary>
    /// Location and source ids match the descriptor, and the map id, family, source records and
    /// levels are taken from the package itself.
    /// </summary>
    private static ArenaMapPackageManifestV01 CreateManifest(ArenaNormalizedMapPackage package) =>
        new("ARENA_MAP_PACKAGE_MANIFEST_V01", "ARENA_MAP_PACKAGE_COMPILER_V02",
            package.Identity.MapId, "LOCATION-SELF-TEST", "SOURCE-SELF-TEST",
            "FIXED_MAP", package.Identity.MapFamily, "CLASSIC", "BOUND",
            package.SourceRecords, package.Levels,
            new Dictionary<string, int> { ["levels"] = 1 },
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
            new[] { "ARENA-LOOT-ZONE-3-DUNGEON-V01" }, Array.Empty<string>(),
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
            Array.Empty<string>(), Array.Empty<string>(), "SELF_TEST", false);

    /// <summary>
    /// Its level list describes a single level 0 of size 1 by 1, matching the package, and its
    /// player-start anchor id names the package's only anchor.
    /// </summary>
    private static ArenaWorldMapSourceRecordV01 CreateDescriptor() =>
        new("SOURCE-SELF-TEST", "ARENA-MAP-SELF-TEST", "LOCATION-SELF-TEST", "Self Test",
            "SELF.MIF", new string('2', 64), "GLOBAL.BSA", null, null,
            "FIXED_STORY_DUNGEON", "FIXED_MAP", "SELF_TEST", "CLASSIC", "1", "BOUND",
            Array.Empty<ArenaNormalizedSourceExpectation>(),
            new[] { new ArenaWorldMapSourceLevelV01(0, 1, 1, Array.Empty<string>()) },
            Array.Empty<ArenaNormalizedTransitionRule>(),
            new ArenaNormalizedEntityClassificationProfile(
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                Array.Empty<string>(), Array.Empty<string>()),
            Array.Empty<ArenaNormalizedUnresolvedField>(), true, Array.Empty<string>(), "PASS")
        {
            LootTableReference = "ARENA-LOOT-ZONE-3-DUNGEON-V01",
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(),
            PlayerStartAnchorId = "ARENA-MAP-SELF-TEST:player-start"
        };

    /// <summary>
    /// Only the artifact root, hashes, canonical SHA and byte count vary between callers; the map
    /// id, attempt id and fingerprint are fixed, and resume and the result filename depend on them.
    /// </summary>
    private static ArenaMapBuildResultV01 CreateResult(string artifactRoot,
        IReadOnlyDictionary<string, string> hashes, string packageSha256, long packageBytes) =>
        new("ARENA_MAP_BUILD_RESULT_V01", "PASS", "AUTO_ACCEPTED_BOUNDED",
            "ARENA_MAP_PACKAGE_COMPILER_V02", "SELF-TEST-RUN", "attempt-0001",
            "ARENA-MAP-SELF-TEST", "LOCATION-SELF-TEST", "SELF-TEST-FINGERPRINT",
            new string('3', 64), packageSha256, artifactRoot,
            hashes, 1, 0, 0, 0,
            true, true, false, false) { PackageBytes = packageBytes };

    /// <summary>
    /// Looks up the non-public static LoadVerified by its exact parameter types and throws
    /// InvalidOperationException if it is absent. The inner exception is rethrown so callers and
    /// ExpectFailure see the loader's own failure rather than the reflection wrapper.
    /// </summary>
    private static void InvokeV02Loader(string resultPath, ArenaMapBuildResultV01 result,
        ArenaWorldMapSourceRecordV01 descriptor)
    {
        var loader = typeof(ArenaProductionMapPackageStoreCompilerV02).GetMethod("LoadVerified",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
            null, new[] { typeof(KeyValuePair<string, ArenaMapBuildResultV01>),
                typeof(ArenaWorldMapSourceRecordV01) }, null)
            ?? throw new InvalidOperationException("V02 compact loader was not found.");
        try { loader.Invoke(null, new object[] { new KeyValuePair<string, ArenaMapBuildResultV01>(resultPath, result), descriptor }); }
        catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException != null)
        { throw exception.InnerException; }
    }

    private static ArenaNormalizedMapArtifactSet InvokeCompactArtifactWriter(
        ArenaNormalizedMapPackage package, string output)
    {
        // Picks the public WriteArtifacts overload with four parameters; Single throws if there is
        // not exactly one. The call passes null as the third argument and true as the fourth.
        var method = typeof(ArenaNormalizedMapImporterV02).GetMethods()
            .Single(value => value.Name == "WriteArtifacts" && value.GetParameters().Length == 4);
        try
        {
            return (ArenaNormalizedMapArtifactSet)(method.Invoke(null, new object?[] { package, output, null, true })
                ?? throw new InvalidOperationException("Compact writer returned null."));
        }
        catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException != null)
        { throw exception.InnerException; }
    }

    private static object InvokeV03Replace(string baseStore, string results,
        ArenaWorldMapSourceCatalogV01 catalog, string output)
    {
        // The public static ReplaceDirectMaps route takes the V01 store, the results folder, the
        // catalog and an output folder, and its inner exception is unwrapped the same way.
        var method = typeof(ArenaProductionMapPackageStoreCompilerV03).GetMethod(
            "ReplaceDirectMaps",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            ?? throw new InvalidOperationException("V03 replace-direct route was not found.");
        try
        {
            return method.Invoke(null, new object[] { baseStore, results, catalog, output })
                ?? throw new InvalidOperationException("V03 replace-direct returned null.");
        }
        catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException != null)
        { throw exception.InnerException; }
    }

    private static bool InvokeResume(string resultsRoot, string mapId, string fingerprint)
    {
        // TryResume is invoked with a fourth argument slot set to null. Here, unlike the helpers
        // above, a thrown exception stays wrapped in TargetInvocationException, and a null return
        // counts as false.
        var method = typeof(ArenaMapPackageCompilerV02).GetMethod("TryResume",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            ?? throw new InvalidOperationException("Resume gate was not found.");
        var arguments = new object?[] { resultsRoot, mapId, fingerprint, null };
        return (bool)(method.Invoke(null, arguments) ?? false);
    }


    private static bool InvokeInfrastructureFailure(Exception exception)
    {
        // Asks the compiler's own classifier whether an exception counts as an infrastructure
        // failure; a null return counts as false.
        var method = typeof(ArenaMapPackageCompilerV02).GetMethod("IsInfrastructureFailure",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            ?? throw new InvalidOperationException("Infrastructure failure gate was not found.");
        return (bool)(method.Invoke(null, new object[] { exception }) ?? false);
    }
    /// <summary>
    /// Produces a 64-character lowercase hex SHA-256, the same form as the 64-character placeholder
    /// hashes used above.
    /// </summary>
    private static string Sha256(byte[] value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    private static void Require(bool condition, string message)
    {
        // InvalidDataException carries the check's code as its message, which identifies the
        // failed step.
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Any exception type counts as the expected failure; only a call that returns normally makes
    /// the check fail.
    /// </summary>
    private static void ExpectFailure(Action action)
    {
        try { action(); }
        catch { return; }
        throw new InvalidDataException("Expected compact self-test failure was not observed.");
    }
}
