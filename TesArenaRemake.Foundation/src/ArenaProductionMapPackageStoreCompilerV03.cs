/*
 * Merges verified direct-map build results into an existing production package store and writes
 * the merged store as a new directory, leaving the base store unchanged. The base catalog and file
 * manifest are checked first, and every payload they list is re-hashed. Then the newest passing
 * attempt for each expected map is selected from the results directory, its artifacts are
 * re-hashed, and its package is gzipped deterministically into a staging directory next to the
 * copied base files. A new catalog and file manifest are generated, every staged file is replayed
 * against its recorded hash, and the staging directory is moved to the output path only after all
 * checks pass. Extend mode needs map IDs that are new to the base, while replace mode needs IDs
 * that already exist and are not materialized.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Extends one fully replayed production package store without renaming or rewriting original files.  The base
/// manifest/catalog/store remains untouched; a fresh complete store is staged and moved into place as a whole, and
/// stored payload names are derived from map IDs so they stay stable.
/// </summary>
public static class ArenaProductionMapPackageStoreCompilerV03
{
    /// <summary>
    /// Written into the merged manifest and the result. Because this ID is also in the accepted set
    /// below, a store produced here can serve as the base for a later run.
    /// </summary>
    public const string CompilerId = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V03";
    public const string ResultSchema = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_EXTENSION_RESULT_V02";
    /// <summary>
    /// Emits no BOM and throws on invalid bytes, so the discarded GetString calls below act purely
    /// as UTF-8 validation.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// ValidateBaseStore matches the base manifest's CompilerId against this set using ordinal
    /// comparison, so an exact string match is required.
    /// </summary>
    private static readonly HashSet<string> AcceptedBaseStoreCompilers = new(StringComparer.Ordinal)
    { "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V01", "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V02", "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V04", "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V03" };

    /// <summary>
    /// Adds maps whose IDs are all absent from the base catalog. Base entries and payloads are
    /// carried over unchanged.
    /// </summary>
    public static ArenaProductionMapPackageStoreExtensionResultV01 ExtendWithDirectMaps(
        string baseStoreRoot, string directResultsRoot, ArenaWorldMapSourceCatalogV01 directExpectedCatalog, string outputRoot)
        => MergeDirectMaps(baseStoreRoot, directResultsRoot, directExpectedCatalog, outputRoot, replaceExisting: false);

    /// <summary>
    /// Rebuilds maps whose IDs all exist in the base catalog. The old package and manifest payloads
    /// for those IDs are dropped, and fresh ones are written in their place.
    /// </summary>
    public static ArenaProductionMapPackageStoreExtensionResultV01 ReplaceDirectMaps(
        string baseStoreRoot, string directResultsRoot, ArenaWorldMapSourceCatalogV01 directExpectedCatalog, string outputRoot)
        => MergeDirectMaps(baseStoreRoot, directResultsRoot, directExpectedCatalog, outputRoot, replaceExisting: true);

    private static ArenaProductionMapPackageStoreExtensionResultV01 MergeDirectMaps(
        string baseStoreRoot, string directResultsRoot, ArenaWorldMapSourceCatalogV01 directExpectedCatalog, string outputRoot, bool replaceExisting)
    {
        if (string.IsNullOrWhiteSpace(baseStoreRoot) || string.IsNullOrWhiteSpace(directResultsRoot) || string.IsNullOrWhiteSpace(outputRoot))
            throw new ArgumentException("Base store, direct results, and output roots are required.");
        directExpectedCatalog?.Validate();
        string baseStore = Path.GetFullPath(baseStoreRoot);
        string resultsRoot = Path.GetFullPath(directResultsRoot);
        string output = Path.GetFullPath(outputRoot);
        if (!Directory.Exists(baseStore)) throw new DirectoryNotFoundException(baseStore);
        if (!Directory.Exists(resultsRoot)) throw new DirectoryNotFoundException(resultsRoot);
        // The output must not exist yet, because the finished staging directory is moved onto this
        // exact path at the end.
        if (Directory.Exists(output) || File.Exists(output))
            throw new IOException("Production package-store output already exists and will not be overwritten: " + output);

        string catalogPath = OwnedPath(baseStore, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json");
        string manifestPath = OwnedPath(baseStore, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json");
        // Each file is read once. The same bytes are validated, parsed, hashed against the
        // manifest's catalog entry, and reported in the result, so all of these describe identical
        // content.
        byte[] baseCatalogBytes = File.ReadAllBytes(catalogPath);
        byte[] baseManifestBytes = File.ReadAllBytes(manifestPath);
        StrictUtf8.GetString(baseCatalogBytes);
        StrictUtf8.GetString(baseManifestBytes);
        var baseCatalog = JsonSerializer.Deserialize<ArenaProductionMapPackageCatalogBuildV01>(baseCatalogBytes, ReadOptions)
            ?? throw new InvalidDataException("Base production package catalog is null.");
        var baseManifest = JsonSerializer.Deserialize<ArenaProductionMapPackageStoreFileManifestV01>(baseManifestBytes, ReadOptions)
            ?? throw new InvalidDataException("Base production package-store manifest is null.");
        // Returns the number of base payload files whose size and hash were replayed. It throws
        // instead of returning if any check fails.
        int baseArtifactHashReplayCount = ValidateBaseStore(baseStore, baseCatalog, baseManifest, Sha256Bytes(baseCatalogBytes));

        // ToDictionary throws if the expected catalog repeats a map ID, so each expected ID is
        // unique from here on.
        var expected = directExpectedCatalog.Records.ToDictionary(value => value.MapId, StringComparer.Ordinal);
        // Example: with base IDs {a,b,c} and expected {c,d}, collisions is [c]. Extend then fails
        // on c, and replace fails with missing=d.
        string[] collisions = baseCatalog.Entries.Select(value => value.MapId).Intersect(expected.Keys, StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if (!replaceExisting && collisions.Length != 0)
            throw new InvalidDataException("Direct-map extension collides with existing map IDs: " + string.Join(',', collisions));
        if (replaceExisting && collisions.Length != expected.Count)
            throw new InvalidDataException("Direct-map replacement must select only existing map IDs; missing=" +
                string.Join(',', expected.Keys.Except(collisions, StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal)));
        // Only replace mode removes base entries; in extend mode this set stays empty, so every
        // base payload is copied.
        var replaced = replaceExisting
            ? baseCatalog.Entries.Where(value => expected.ContainsKey(value.MapId)).ToArray()
            : Array.Empty<ArenaProductionMapPackageCatalogBuildEntryV01>();
        // Materialized entries describe shared packages rather than direct ones, so a direct
        // rebuild may not swap them out.
        if (replaced.Any(value => value.Materialization is not null))
            throw new InvalidDataException("Direct-map replacement cannot replace a materialized shared package entry.");
        // Skipping both old payload paths during the copy frees the derived names, so a replaced
        // ID's new payloads do not collide with its old files in payloadPaths.
        var replacedPayloadPaths = replaced.SelectMany(static value => new[] { value.PackageRelativePath, value.ManifestRelativePath }).ToHashSet(StringComparer.Ordinal);
        var directResults = SelectLatestPassingResults(resultsRoot, expected.Keys);
        // Fails unless exactly one passing result was selected for every expected map, before any
        // file is written.
        RequireExactSelection(expected.Keys, directResults);

        // The staging directory sits beside the output under the same parent, with a random suffix
        // so concurrent or retried runs do not share it.
        Directory.CreateDirectory(Path.GetDirectoryName(output) ?? throw new InvalidDataException("Production package-store output must have a parent directory."));
        string staging = output + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            var files = new List<ArenaProductionMapPackageStoreFileV01>(baseManifest.Files.Count + expected.Count * 2);
            var payloadPaths = new HashSet<string>(StringComparer.Ordinal);
            // Base files are copied in ordinal path order. The old catalog is left out because a
            // merged catalog is generated and added further down.
            foreach (var file in baseManifest.Files.OrderBy(value => value.RelativePath, StringComparer.Ordinal))
            {
                if (file.RelativePath == "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json" || replacedPayloadPaths.Contains(file.RelativePath)) continue;
                CopyOwned(baseStore, staging, file.RelativePath);
                files.Add(file);
                // payloadPaths records every path placed in staging, so a new map's derived path
                // that matches a copied base file is caught below.
                if (!payloadPaths.Add(file.RelativePath)) throw new InvalidDataException("Duplicate base-store payload path: " + file.RelativePath);
            }

            // Starts from every base entry in extend mode, or from the base entries not being
            // replaced in replace mode.
            var entries = new List<ArenaProductionMapPackageCatalogBuildEntryV01>(
                baseCatalog.Entries.Where(value => !replaceExisting || !expected.ContainsKey(value.MapId)));
            int verifiedArtifactCount = 0;
            long expandedPackageBytes = 0;
            long storedPackageBytes = 0;
            long manifestBytes = 0;
            bool allCompressionsDeterministic = true;
            // Maps are processed in ordinal ID order, so file writes and accumulated totals follow
            // a repeatable sequence.
            foreach (string mapId in expected.Keys.OrderBy(value => value, StringComparer.Ordinal))
            {
                var direct = LoadVerifiedDirect(directResults[mapId], expected[mapId]);
                verifiedArtifactCount += direct.ArtifactHashReplayCount;
                byte[] gzip = ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(direct.PackageUtf8);
                // Encodes a second time and compares the bytes. A mismatch only clears the flag
                // here; the run fails at the check after the loop.
                allCompressionsDeterministic &= gzip.AsSpan().SequenceEqual(ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(direct.PackageUtf8));
                // Decoding must give back the exact canonical package bytes, otherwise the stored
                // gzip would not reproduce the hashed package.
                if (!ArenaProductionMapPackageStoreCompilerV01.DecodeGzip(gzip).AsSpan().SequenceEqual(direct.PackageUtf8))
                    throw new InvalidDataException("Deterministic gzip round trip failed: " + mapId);
                // Stored names depend only on the map ID, for example map m1 becomes
                // maps/m1.json.gz and manifests/m1.json.
                string packagePath = "maps/" + mapId + ".json.gz";
                string manifestRelativePath = "manifests/" + mapId + ".json";
                if (!payloadPaths.Add(packagePath) || !payloadPaths.Add(manifestRelativePath))
                    throw new InvalidDataException("Direct-map merge payload path collides: " + mapId);
                WriteOwned(staging, packagePath, gzip);
                WriteOwned(staging, manifestRelativePath, direct.ManifestUtf8);
                string storedPackageSha256 = Sha256Bytes(gzip);
                string manifestSha256 = Sha256Bytes(direct.ManifestUtf8);
                files.Add(new ArenaProductionMapPackageStoreFileV01(packagePath, gzip.LongLength, storedPackageSha256, "COMPRESSED_NORMALIZED_MAP"));
                files.Add(new ArenaProductionMapPackageStoreFileV01(manifestRelativePath, direct.ManifestUtf8.LongLength, manifestSha256, "MAP_PACKAGE_MANIFEST"));
                // Level IDs keep package order while anchor IDs are sorted ordinally. A null
                // materialization marks the entry as direct, which ValidateBaseStore checks with
                // the direct-entry rules.
                entries.Add(new ArenaProductionMapPackageCatalogBuildEntryV01(
                    mapId, direct.Descriptor.LocationId, packagePath, manifestRelativePath, "GZIP_UTF8", direct.PackageSha256, storedPackageSha256, manifestSha256,
                    direct.Package.Levels.Select(value => value.LevelId).ToArray(),
                    direct.Package.PlayerStartAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(), null));
                // These totals cover only the newly written direct maps; base payloads are not
                // counted.
                expandedPackageBytes += direct.PackageUtf8.Length;
                storedPackageBytes += gzip.Length;
                manifestBytes += direct.ManifestUtf8.Length;
            }

            var mergedEntries = entries.OrderBy(value => value.MapId, StringComparer.Ordinal).ToArray();
            // In replace mode the merged ID set equals the base ID set. In extend mode it is base
            // plus expected; for example, base [a,b] extended with [c] must give exactly [a,b,c].
            string[] expectedMergedIds = (replaceExisting
                ? baseCatalog.Entries.Select(value => value.MapId)
                : baseCatalog.Entries.Select(value => value.MapId).Concat(expected.Keys))
                .OrderBy(value => value, StringComparer.Ordinal).ToArray();
            // Checks the count, uniqueness and exact ordinal sequence, so no ID is dropped,
            // duplicated or added.
            if (mergedEntries.Length != expectedMergedIds.Length ||
                mergedEntries.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != expectedMergedIds.Length ||
                !mergedEntries.Select(value => value.MapId).SequenceEqual(expectedMergedIds, StringComparer.Ordinal))
                throw new InvalidDataException("Merged package-store catalog does not cover the exact denominator.");
            if (!allCompressionsDeterministic) throw new InvalidDataException("Deterministic direct-map compression replay did not match.");
            // These header values are the ones ValidateBaseStore requires, so the merged catalog
            // passes as a base catalog later.
            var mergedCatalog = new ArenaProductionMapPackageCatalogBuildV01("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01", "ARENA_MAP_PACKAGE_COMPILER_V02", "CLASSIC_ORIGINAL", mergedEntries);
            byte[] catalogOutputBytes = StrictUtf8.GetBytes(ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(mergedCatalog));
            WriteOwned(staging, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json", catalogOutputBytes);
            // The catalog is hashed from its final serialized bytes and listed with the
            // RUNTIME_CATALOG role, which ValidateBaseStore looks up by this exact path.
            files.Add(new ArenaProductionMapPackageStoreFileV01("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json", catalogOutputBytes.LongLength, Sha256Bytes(catalogOutputBytes), "RUNTIME_CATALOG"));
            var mergedFiles = files.OrderBy(value => value.RelativePath, StringComparer.Ordinal).ToArray();
            if (mergedFiles.Select(value => value.RelativePath).Distinct(StringComparer.Ordinal).Count() != mergedFiles.Length)
                throw new InvalidDataException("Merged package-store file manifest contains duplicate paths.");
            // The file count and byte total are computed from the same list they describe, which
            // satisfies the consistency checks in ValidateBaseStore. The manifest file is not
            // listed inside itself.
            var mergedManifest = new ArenaProductionMapPackageStoreFileManifestV01(
                "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01", "PASS", CompilerId,
                mergedFiles.Length, mergedFiles.Sum(value => value.Bytes), mergedFiles);
            byte[] manifestOutputBytes = StrictUtf8.GetBytes(ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(mergedManifest));
            WriteOwned(staging, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json", manifestOutputBytes);
            // Every listed file is read back from staging and checked for size and hash. The
            // written manifest is also re-hashed against the bytes serialized in memory.
            bool replayOk = mergedFiles.All(value => ReplayOwned(staging, value)) &&
                Sha256Bytes(File.ReadAllBytes(OwnedPath(staging, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json"))) == Sha256Bytes(manifestOutputBytes);
            if (!replayOk) throw new InvalidDataException("Merged package-store output hash replay failed.");
            // The move happens only after every check has passed, so the output path never holds a
            // partly built store.
            Directory.Move(staging, output);
            // Added and replaced counts are split by mode, with two payload files per map.
            // Example: 10 base files extended by 3 maps gives 16 manifest entries and 17 files on
            // disk, including the manifest itself.
            return new(ResultSchema, "PASS", replaceExisting ? "REPLACE_DIRECT_MAPS" : "EXTEND_DIRECT_MAPS", CompilerId,
                "ARENA_MAP_PACKAGE_COMPILER_V02", "CLASSIC_ORIGINAL", Sha256Bytes(baseCatalogBytes), Sha256Bytes(baseManifestBytes),
                baseCatalog.Entries.Count, replaceExisting ? 0 : expected.Count, replaceExisting ? expected.Count : 0, mergedEntries.Length,
                baseManifest.Files.Count, replaceExisting ? 0 : expected.Count * 2, replaceExisting ? expected.Count * 2 : 0, mergedFiles.Length, mergedFiles.Length + 1,
                baseArtifactHashReplayCount, verifiedArtifactCount, expandedPackageBytes, storedPackageBytes, manifestBytes,
                Sha256Bytes(catalogOutputBytes), Sha256Bytes(manifestOutputBytes), allCompressionsDeterministic, replayOk, output);
        }
        catch (Exception ex)
        {
            // Any failure inside the try, including the checks above, is wrapped with the staging
            // path. The staging directory is not deleted, so it can be inspected.
            throw new InvalidDataException("Production package-store direct-map merge failed; retained staging directory: " + staging, ex);
        }
    }

    private sealed record VerifiedDirectPackage(ArenaWorldMapSourceRecordV01 Descriptor, ArenaNormalizedMapPackage Package, byte[] PackageUtf8, byte[] ManifestUtf8, string PackageSha256, int ArtifactHashReplayCount);

    /// <summary>
    /// Accepts a selected result only if it matches the descriptor, was built by the expected
    /// compiler, and passed both the hash replay and the dual-export checks. It then re-hashes
    /// every artifact and loads the package and manifest.
    /// </summary>
    private static VerifiedDirectPackage LoadVerifiedDirect((string Path, ArenaMapBuildResultV01 Result) selected, ArenaWorldMapSourceRecordV01 descriptor)
    {
        ArenaMapBuildResultV01 result = selected.Result;
        if (result.MapId != descriptor.MapId || result.LocationId != descriptor.LocationId || result.CompilerId != "ARENA_MAP_PACKAGE_COMPILER_V02" ||
            result.Result != "PASS" || !result.HashReplay || !result.DualExportByteMatch)
            throw new InvalidDataException("Selected direct-map result is not an accepted immutable package: " + descriptor.MapId);
        if (!Directory.Exists(result.ArtifactDirectory)) throw new DirectoryNotFoundException(result.ArtifactDirectory);
        int count = 0;
        // Artifacts are visited in ordinal key order. Each file must exist under the artifact
        // directory with a SHA-256 equal to the recorded value, and the count is returned for the
        // result totals.
        foreach (var artifact in result.ArtifactHashes.OrderBy(value => value.Key, StringComparer.Ordinal))
        {
            string path = OwnedArtifactPath(result.ArtifactDirectory, artifact.Key);
            if (!File.Exists(path) || Sha256Bytes(File.ReadAllBytes(path)) != artifact.Value)
                throw new InvalidDataException("Direct-map artifact hash replay failed: " + descriptor.MapId + ":" + artifact.Key);
            count++;
        }
        // Single throws unless exactly one artifact name marks the normalized map and is not its
        // schema, so an ambiguous or missing package stops the run.
        string packageName = result.ArtifactHashes.Keys.Single(value => value.Contains("_NORMALIZED_MAP_", StringComparison.Ordinal) && !value.Contains("_SCHEMA_", StringComparison.Ordinal));
        if (!result.ArtifactHashes.ContainsKey("ARENA_MAP_PACKAGE_MANIFEST_V01.json"))
            throw new InvalidDataException("Direct-map package manifest is absent: " + descriptor.MapId);
        byte[] storedPackage = File.ReadAllBytes(OwnedArtifactPath(result.ArtifactDirectory, packageName));
        // Converts the stored artifact into canonical package bytes. Their hash is then required
        // to equal the PackageSha256 recorded in the result.
        byte[] canonicalPackage = ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(packageName, storedPackage, result.PackageBytes);
        byte[] manifestUtf8 = File.ReadAllBytes(OwnedArtifactPath(result.ArtifactDirectory, "ARENA_MAP_PACKAGE_MANIFEST_V01.json"));
        StrictUtf8.GetString(canonicalPackage);
        StrictUtf8.GetString(manifestUtf8);
        string packageSha256 = Sha256Bytes(canonicalPackage);
        if (packageSha256 != result.PackageSha256)
            throw new InvalidDataException("Direct-map package hash does not match result: " + descriptor.MapId);
        var package = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(canonicalPackage, ReadOptions)
            ?? throw new InvalidDataException("Direct-map package is null: " + descriptor.MapId);
        var manifest = JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(manifestUtf8, ReadOptions)
            ?? throw new InvalidDataException("Direct-map manifest is null: " + descriptor.MapId);
        // Every level and anchor ID must carry the map ID as a prefix followed by a colon, for
        // example m1:..., and both lists must be non-empty.
        if (package.Identity.MapId != descriptor.MapId || manifest.MapId != descriptor.MapId || manifest.LocationId != descriptor.LocationId ||
            package.Levels.Count == 0 || package.PlayerStartAnchors.Count == 0 ||
            package.Levels.Any(value => !value.LevelId.StartsWith(descriptor.MapId + ":", StringComparison.Ordinal)) ||
            package.PlayerStartAnchors.Any(value => !value.AnchorId.StartsWith(descriptor.MapId + ":", StringComparison.Ordinal)))
            throw new InvalidDataException("Direct-map package/manifest/catalog identity mismatch: " + descriptor.MapId);
        return new(descriptor, package, canonicalPackage, manifestUtf8, packageSha256, count);
    }

    /// <summary>
    /// Checks the base catalog header, the manifest's counts, totals and path uniqueness, and the
    /// manifest's ownership of the catalog. It then replays every payload and checks that each
    /// catalog entry resolves to listed files with matching hashes.
    /// </summary>
    private static int ValidateBaseStore(string baseStore, ArenaProductionMapPackageCatalogBuildV01 catalog, ArenaProductionMapPackageStoreFileManifestV01 manifest, string catalogSha256)
    {
        if (catalog.SchemaId != "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01" || catalog.CompilerId != "ARENA_MAP_PACKAGE_COMPILER_V02" ||
            catalog.PresentationProfile != "CLASSIC_ORIGINAL" || catalog.Entries.Count == 0 ||
            catalog.Entries.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != catalog.Entries.Count)
            throw new InvalidDataException("Base production package catalog identity or denominator is invalid.");
        if (manifest.Schema != "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01" || manifest.Result != "PASS" ||
            !AcceptedBaseStoreCompilers.Contains(manifest.CompilerId) ||
            manifest.PayloadFileCount != manifest.Files.Count || manifest.PayloadBytes != manifest.Files.Sum(value => value.Bytes) ||
            manifest.Files.Select(value => value.RelativePath).Distinct(StringComparer.Ordinal).Count() != manifest.Files.Count)
            throw new InvalidDataException("Base production package-store manifest is invalid.");
        // Safe to build as a dictionary because the check just above already rejected duplicate
        // paths.
        var filesByPath = manifest.Files.ToDictionary(value => value.RelativePath, StringComparer.Ordinal);
        if (!filesByPath.TryGetValue("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json", out var catalogFile) ||
            catalogFile.Role != "RUNTIME_CATALOG" || catalogFile.Sha256 != catalogSha256)
            throw new InvalidDataException("Base runtime catalog is not owned by its file manifest.");
        int count = 0;
        // A missing file, a size difference or a hash difference on any listed payload rejects the
        // whole base store.
        foreach (var payload in manifest.Files)
        {
            if (!ReplayOwned(baseStore, payload)) throw new InvalidDataException("Base package-store payload hash replay failed: " + payload.RelativePath);
            count++;
        }
        foreach (var entry in catalog.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.MapId) || string.IsNullOrWhiteSpace(entry.LocationId) || entry.Compression != "GZIP_UTF8" ||
                entry.LevelIds.Count == 0 || entry.ArrivalAnchorIds.Count == 0 ||
                entry.LevelIds.Any(value => !value.StartsWith(entry.MapId + ":", StringComparison.Ordinal)) ||
                entry.ArrivalAnchorIds.Any(value => !value.StartsWith(entry.MapId + ":", StringComparison.Ordinal)) ||
                !filesByPath.TryGetValue(entry.PackageRelativePath, out var packageEntry) ||
                !filesByPath.TryGetValue(entry.ManifestRelativePath, out var manifestEntry) ||
                entry.StoredPackageSha256 != packageEntry.Sha256)
                throw new InvalidDataException("Base catalog entry does not resolve to verified store payloads: " + entry.MapId);
            // Direct entries must have a 64-character package hash and the manifest hash listed
            // for their manifest path. Materialized entries apply the same checks to their
            // materialization's stored hashes.
            if (entry.Materialization is null)
            {
                if (entry.PackageSha256.Length != 64 || entry.ManifestSha256 != manifestEntry.Sha256)
                    throw new InvalidDataException("Base direct-map catalog hashes are invalid: " + entry.MapId);
            }
            else if (entry.Materialization.StoredPackageContentSha256.Length != 64 || entry.Materialization.StoredManifestSha256 != manifestEntry.Sha256)
                throw new InvalidDataException("Base materialized-map catalog hashes are invalid: " + entry.MapId);
        }
        return count;
    }

    /// <summary>
    /// Reads each top-level JSON result in ordinal path order and skips any result that is not
    /// PASS. A PASS result for an unexpected map, or one whose filename is not mapId--attemptId,
    /// throws.
    /// </summary>
    private static Dictionary<string, (string Path, ArenaMapBuildResultV01 Result)> SelectLatestPassingResults(
        string resultsRoot, IEnumerable<string> expectedMapIds)
    {
        var expected = expectedMapIds.ToHashSet(StringComparer.Ordinal);
        var results = new List<(string Path, ArenaMapBuildResultV01 Result)>();
        foreach (string path in Directory.EnumerateFiles(resultsRoot, "*.json", SearchOption.TopDirectoryOnly).OrderBy(value => value, StringComparer.Ordinal))
        {
            var result = JsonSerializer.Deserialize<ArenaMapBuildResultV01>(File.ReadAllBytes(path), ReadOptions)
                ?? throw new InvalidDataException("Direct-map result is null: " + path);
            if (result.Result != "PASS") continue;
            if (!expected.Contains(result.MapId)) throw new InvalidDataException("Unexpected PASS result in direct-map extension input: " + result.MapId);
            string expectedFileName = result.MapId + "--" + result.AttemptId;
            if (Path.GetFileNameWithoutExtension(path) != expectedFileName)
                throw new InvalidDataException("Direct-map result filename does not match immutable attempt: " + path);
            results.Add((path, result));
        }
        // Keeps one result per map: the highest attempt number, with ties broken by the larger
        // path. Example: attempt-10 beats attempt-2, even though an ordinal string comparison
        // would rank attempt-2 higher.
        return results.GroupBy(value => value.Result.MapId, StringComparer.Ordinal).ToDictionary(
            group => group.Key,
            group => group.OrderByDescending(value => AttemptNumber(value.Result.AttemptId)).ThenByDescending(value => value.Path, StringComparer.Ordinal).First(),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Lists expected IDs that have no selected result and selected IDs that were not expected, and
    /// reports both sets in a single exception.
    /// </summary>
    private static void RequireExactSelection(IEnumerable<string> expectedMapIds, IReadOnlyDictionary<string, (string Path, ArenaMapBuildResultV01 Result)> selected)
    {
        string[] expected = expectedMapIds.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        string[] missing = expected.Except(selected.Keys, StringComparer.Ordinal).ToArray();
        string[] unexpected = selected.Keys.Except(expected, StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if (missing.Length != 0 || unexpected.Length != 0)
            throw new InvalidDataException("Direct-map extension result denominator mismatch; missing=" + string.Join(',', missing) + "; unexpected=" + string.Join(',', unexpected));
    }

    /// <summary>
    /// Refuses to overwrite an existing staged file and creates parent directories as needed. Both
    /// paths pass through the OwnedPath checks.
    /// </summary>
    private static void CopyOwned(string sourceRoot, string destinationRoot, string relative)
    {
        string source = OwnedPath(sourceRoot, relative);
        string destination = OwnedPath(destinationRoot, relative);
        if (File.Exists(destination)) throw new IOException("Package-store extension destination already exists: " + relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, false);
    }
    /// <summary>
    /// Writes only to a new path, so two payloads with the same relative path cannot silently
    /// replace each other.
    /// </summary>
    private static void WriteOwned(string root, string relative, byte[] bytes)
    {
        string path = OwnedPath(root, relative);
        if (File.Exists(path)) throw new IOException("Package-store extension payload already exists: " + relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
    /// <summary>
    /// Checks existence and size before hashing, so a file of the wrong size fails without being
    /// read.
    /// </summary>
    private static bool ReplayOwned(string root, ArenaProductionMapPackageStoreFileV01 file)
    {
        string path = OwnedPath(root, file.RelativePath);
        return File.Exists(path) && new FileInfo(path).Length == file.Bytes && Sha256Bytes(File.ReadAllBytes(path)) == file.Sha256;
    }
    /// <summary>
    /// Artifact names must be a single top-level filename containing no separators, which keeps
    /// them directly under the artifact directory.
    /// </summary>
    private static string OwnedArtifactPath(string root, string filename)
    {
        if (string.IsNullOrWhiteSpace(filename) || Path.IsPathRooted(filename) || filename.Contains(Path.DirectorySeparatorChar) ||
            filename.Contains(Path.AltDirectorySeparatorChar) || filename is "." or "..")
            throw new InvalidDataException("Direct-map artifact filename is not an owned top-level path: " + filename);
        return OwnedPath(root, filename);
    }
    /// <summary>
    /// Rejects rooted paths and any empty, . or .. segment, so both maps//x and a/../b fail. The
    /// separator-terminated prefix check stops a root of /s from accepting a path under /s2.
    /// </summary>
    private static string OwnedPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Split('/', '\\').Any(value => value is "" or "." or ".."))
            throw new InvalidDataException("Package-store path is not safe: " + relative);
        string baseRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(baseRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Package-store path escapes its owned root: " + relative);
        return full;
    }
    /// <summary>
    /// Turns attempt-7 into 7. Names without the prefix, a non-numeric suffix, or a number of zero
    /// or less all throw.
    /// </summary>
    private static int AttemptNumber(string value) =>
        value.StartsWith("attempt-", StringComparison.Ordinal) && int.TryParse(value["attempt-".Length..], out int number) && number > 0
            ? number : throw new InvalidDataException("Direct-map result attempt identity is invalid: " + value);
    /// <summary>
    /// Lowercased so that hashes compare with ordinal string equality against the stored hex
    /// values.
    /// </summary>
    private static string Sha256Bytes(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();
}
