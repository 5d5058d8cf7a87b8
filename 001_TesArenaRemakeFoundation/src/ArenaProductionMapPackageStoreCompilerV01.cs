/*
 * Builds a production map package store from a folder of per-map build results, checks it and
 * publishes it by renaming a staging directory. Build takes the highest-numbered passing attempt
 * for each map from SelectLatestPassingResults and requires the exact set of maps in the catalog.
 * For each map it rehashes the artifacts and decodes the normalized package, plain or compact,
 * through DecodeCanonicalPackageArtifact. It then writes the package again with
 * EncodeDeterministicGzip and records every written file in a runtime catalog and a file manifest.
 * The staging tree is hashed again before the move, and all hashes are lowercase SHA-256 hex.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Immutable production catalog/package store for the complete original world map.
/// The catalog is marked CLASSIC_ORIGINAL.
/// </summary>
public static class ArenaProductionMapPackageStoreCompilerV01
{
    public const string CompilerId = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V01";
    public const string CatalogSchema = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01";
    public const string CatalogFileName = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json";
    public const string FileManifestSchema = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01";
    public const string FileManifestName = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json";
    /// <summary>
    /// Format label stored on every catalog entry; it names what EncodeDeterministicGzip writes
    /// over the UTF-8 package JSON.
    /// </summary>
    public const string Compression = "GZIP_UTF8";

    /// <summary>
    /// All writing happens in a new staging directory beside the output, which is renamed to
    /// outputRoot only after every check passes. The output path therefore either does not exist or
    /// holds a complete, verified store. A failure after staging exists is rethrown naming the
    /// staging directory, which is left on disk.
    /// </summary>
    public static ArenaProductionMapPackageStoreBuildResultV01 Build(
        string resultsRoot,
        ArenaWorldMapSourceCatalogV01 expectedCatalog,
        string outputRoot)
    {
        if (string.IsNullOrWhiteSpace(resultsRoot)) throw new ArgumentException("Results root is required.");
        if (expectedCatalog is null) throw new ArgumentNullException(nameof(expectedCatalog));
        if (string.IsNullOrWhiteSpace(outputRoot)) throw new ArgumentException("Output root is required.");
        expectedCatalog.Validate();
        string fullResults = Path.GetFullPath(resultsRoot);
        string fullOutput = Path.GetFullPath(outputRoot);
        if (!Directory.Exists(fullResults)) throw new DirectoryNotFoundException(fullResults);
        // An existing file or directory at the output path is refused, so a published store is
        // never overwritten or merged into.
        if (Directory.Exists(fullOutput) || File.Exists(fullOutput))
            throw new IOException("Production package-store output already exists and will not be overwritten: " + fullOutput);

        // ToDictionary throws if the catalog lists the same MapId twice, so each map is processed
        // exactly once.
        var expected = expectedCatalog.Records.ToDictionary(static value => value.MapId, StringComparer.Ordinal);
        var selected = SelectLatestPassingResults(fullResults, expected.Keys);
        // The store must cover exactly the catalog's maps. For example, a catalog {A,B,C} with
        // passing results for A and C gives missing=B, and the build stops before any staging
        // directory is created.
        var missing = expected.Keys.Except(selected.Keys, StringComparer.Ordinal).OrderBy(static value => value, StringComparer.Ordinal).ToArray();
        var unexpected = selected.Keys.Except(expected.Keys, StringComparer.Ordinal).OrderBy(static value => value, StringComparer.Ordinal).ToArray();
        if (missing.Length > 0 || unexpected.Length > 0)
            throw new InvalidDataException("Package-store result denominator mismatch; missing=" + string.Join(',', missing) +
                "; unexpected=" + string.Join(',', unexpected));

        // The parent is created so the final move has somewhere to land; a path with no parent,
        // such as a filesystem root, is rejected.
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutput) ?? throw new InvalidDataException("Package-store output must have a parent directory."));
        // The GUID suffix stops retried or parallel builds from sharing a staging directory.
        // Placing staging beside the output keeps the final Directory.Move a rename within one
        // parent.
        string staging = fullOutput + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(staging, "maps"));
        Directory.CreateDirectory(Path.Combine(staging, "manifests"));
        try
        {
            var entries = new List<ArenaProductionMapPackageCatalogBuildEntryV01>(expected.Count);
            // Capacity is two files per map (compressed package and manifest) plus the runtime
            // catalog; the file manifest is not part of this list.
            var files = new List<ArenaProductionMapPackageStoreFileV01>(expected.Count * 2 + 1);
            long totalRawBytes = 0;
            long totalCompressedBytes = 0;
            long totalManifestBytes = 0;
            int materializedPackages = 0;
            // byteStable is ANDed over all maps and checked once after the loop, so a compression
            // mismatch on any map fails the build.
            bool byteStable = true;
            // Maps run in ordinal order, so entries, files and totals come out in the same order
            // on every run.
            foreach (string mapId in expected.Keys.OrderBy(static value => value, StringComparer.Ordinal))
            {
                var source = expected[mapId];
                var build = selected[mapId].Result;
                // Accepts only a passing result from the named package compiler that replayed its
                // hashes and matched on dual export. A MapId or LocationId that differs from the
                // catalog also rejects the result.
                if (!string.Equals(build.MapId, source.MapId, StringComparison.Ordinal) ||
                    !string.Equals(build.LocationId, source.LocationId, StringComparison.Ordinal) ||
                    !string.Equals(build.CompilerId, "ARENA_MAP_PACKAGE_COMPILER_V02", StringComparison.Ordinal) ||
                    build.Result != "PASS" || !build.HashReplay || !build.DualExportByteMatch)
                    throw new InvalidDataException("Selected map result is not an accepted immutable package: " + mapId);
                if (!Directory.Exists(build.ArtifactDirectory)) throw new DirectoryNotFoundException(build.ArtifactDirectory);

                // Each listed artifact is hashed again from disk before use. materializedPackages
                // counts every verified artifact file, so a map with three artifacts adds three.
                foreach (var artifact in build.ArtifactHashes.OrderBy(static value => value.Key, StringComparer.Ordinal))
                {
                    string artifactFile = OwnedArtifactPath(build.ArtifactDirectory, artifact.Key);
                    if (!File.Exists(artifactFile) || Sha256Bytes(File.ReadAllBytes(artifactFile)) != artifact.Value)
                        throw new InvalidDataException("Map artifact hash replay failed: " + mapId + ":" + artifact.Key);
                    materializedPackages++;
                }

                // Single throws when no artifact name, or more than one, contains the
                // normalized-map marker without the schema marker. Each result must therefore
                // carry exactly one normalized package.
                string normalizedName = build.ArtifactHashes.Keys.Single(static value =>
                    value.Contains("_NORMALIZED_MAP_", StringComparison.Ordinal) &&
                    !value.Contains("_SCHEMA_", StringComparison.Ordinal));
                if (!build.ArtifactHashes.ContainsKey("ARENA_MAP_PACKAGE_MANIFEST_V01.json"))
                    throw new InvalidDataException("Map package manifest is absent from artifact authority: " + mapId);
                byte[] storedPackage = File.ReadAllBytes(OwnedArtifactPath(build.ArtifactDirectory, normalizedName));
                // A .json artifact comes back unchanged. A .json.gz artifact is inflated, then
                // checked against PackageBytes and against the deterministic encoding.
                byte[] packageJsonBytes = DecodeCanonicalPackageArtifact(
                    normalizedName,
                    storedPackage,
                    build.PackageBytes);
                byte[] manifestBytes = File.ReadAllBytes(OwnedArtifactPath(build.ArtifactDirectory, "ARENA_MAP_PACKAGE_MANIFEST_V01.json"));
                // StrictUtf8 throws on invalid byte sequences, so malformed text fails here
                // instead of being silently replaced.
                string packageJson = StrictUtf8.GetString(packageJsonBytes);
                string manifestJson = StrictUtf8.GetString(manifestBytes);
                // The hash covers the decoded canonical JSON, not the stored artifact bytes, so a
                // compact and a plain artifact of one package must give the same hash.
                if (Sha256Bytes(packageJsonBytes) != build.PackageSha256)
                    throw new InvalidDataException("Normalized package content hash does not match its result: " + mapId);
                var package = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(packageJson, ReadOptions) ??
                    throw new InvalidDataException("Normalized package is null: " + mapId);
                var manifest = JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(manifestJson, ReadOptions) ??
                    throw new InvalidDataException("Map manifest is null: " + mapId);
                // Package, manifest and catalog must agree on identity. A package with no levels
                // or no player start anchors is rejected as well.
                if (!string.Equals(package.Identity.MapId, mapId, StringComparison.Ordinal) ||
                    !string.Equals(manifest.MapId, mapId, StringComparison.Ordinal) ||
                    !string.Equals(manifest.LocationId, source.LocationId, StringComparison.Ordinal) ||
                    package.Levels.Count == 0 || package.PlayerStartAnchors.Count == 0)
                    throw new InvalidDataException("Package/manifest/catalog identity mismatch: " + mapId);

                // Encoding twice and comparing shows that identical input gives identical bytes.
                // The first encoding is also decompressed to show that it round-trips.
                byte[] gzipAttempt = EncodeDeterministicGzip(packageJsonBytes);
                byte[] gzipReplay = EncodeDeterministicGzip(packageJsonBytes);
                byteStable &= gzipAttempt.AsSpan().SequenceEqual(gzipReplay);
                if (!DecodeGzip(gzipAttempt).AsSpan().SequenceEqual(packageJsonBytes))
                    throw new InvalidDataException("Deterministic gzip round trip failed: " + mapId);

                // Catalog and manifest references always use forward slashes; they are converted
                // to the platform separator only to build the path written to disk.
                string compressedRef = "maps/" + mapId + ".json.gz";
                string manifestRef = "manifests/" + mapId + ".json";
                string compressedAbsolute = Path.Combine(staging, compressedRef.Replace('/', Path.DirectorySeparatorChar));
                string manifestAbsolute = Path.Combine(staging, manifestRef.Replace('/', Path.DirectorySeparatorChar));
                File.WriteAllBytes(compressedAbsolute, gzipAttempt);
                File.WriteAllBytes(manifestAbsolute, manifestBytes);
                string compressedHash = Sha256Bytes(gzipAttempt);
                string manifestHash = Sha256Bytes(manifestBytes);
                files.Add(new ArenaProductionMapPackageStoreFileV01(
                    compressedRef,
                    gzipAttempt.Length,
                    compressedHash,
                    "COMPRESSED_NORMALIZED_MAP"));
                files.Add(new ArenaProductionMapPackageStoreFileV01(
                    manifestRef,
                    manifestBytes.Length,
                    manifestHash,
                    "MAP_PACKAGE_MANIFEST"));
                // Level ids keep the package's order, while anchor ids are sorted ordinally.
                entries.Add(new ArenaProductionMapPackageCatalogBuildEntryV01(
                    mapId,
                    source.LocationId,
                    compressedRef,
                    manifestRef,
                    Compression,
                    build.PackageSha256,
                    compressedHash,
                    manifestHash,
                    package.Levels.Select(static value => value.LevelId).ToArray(),
                    package.PlayerStartAnchors.Select(static value => value.AnchorId).OrderBy(static value => value, StringComparer.Ordinal).ToArray(),
                    null));
                // The totals are long, so sums over the whole world map cannot overflow an int.
                totalRawBytes += packageJsonBytes.Length;
                totalCompressedBytes += gzipAttempt.Length;
                totalManifestBytes += manifestBytes.Length;
            }
            // Compression stability is checked once for all maps.
            if (!byteStable) throw new InvalidDataException("Deterministic package compression replay did not match.");

            // The catalog goes through the canonical serializer and strict UTF-8, then joins the
            // file list so it is hash-checked like the map files.
            string catalogJson = SerializeCanonical(new ArenaProductionMapPackageCatalogBuildV01(
                CatalogSchema,
                "ARENA_MAP_PACKAGE_COMPILER_V02",
                "CLASSIC_ORIGINAL",
                entries));
            byte[] catalogBytes = StrictUtf8.GetBytes(catalogJson);
            File.WriteAllBytes(Path.Combine(staging, CatalogFileName), catalogBytes);
            files.Add(new ArenaProductionMapPackageStoreFileV01(CatalogFileName, catalogBytes.Length, Sha256Bytes(catalogBytes), "RUNTIME_CATALOG"));
            // Ordinal path order puts the uppercase catalog name before "manifests/…", which comes
            // before "maps/…" because 'n' sorts before 'p'.
            var orderedFiles = files.OrderBy(static value => value.RelativePath, StringComparer.Ordinal).ToArray();
            // The byte total covers only the listed files; the file manifest does not include
            // itself.
            string fileManifestJson = SerializeCanonical(new ArenaProductionMapPackageStoreFileManifestV01(
                FileManifestSchema,
                "PASS",
                CompilerId,
                orderedFiles.Length,
                orderedFiles.Sum(static value => value.Bytes),
                orderedFiles));
            byte[] fileManifestBytes = StrictUtf8.GetBytes(fileManifestJson);
            File.WriteAllBytes(Path.Combine(staging, FileManifestName), fileManifestBytes);
            // Every listed file is read back from staging and its length and lowercase hash
            // compared, so a write that did not land as recorded fails the build.
            bool inventoryReplay = orderedFiles.All(value =>
            {
                string path = Path.Combine(staging, value.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(path) &&
                    new FileInfo(path).Length == value.Bytes &&
                    string.Equals(Sha256Bytes(File.ReadAllBytes(path)), value.Sha256, StringComparison.Ordinal);
            });
            if (!inventoryReplay) throw new InvalidDataException("Package-store output hash replay failed.");

            // The move runs only after every check has passed; the start of Build already required
            // that the destination does not exist.
            Directory.Move(staging, fullOutput);
            // The file count adds one for the file manifest, which is written to disk but is not
            // in orderedFiles.
            return new ArenaProductionMapPackageStoreBuildResultV01(
                "ARENA_PRODUCTION_MAP_PACKAGE_STORE_BUILD_RESULT_V01",
                "PASS",
                CompilerId,
                "ARENA_MAP_PACKAGE_COMPILER_V02",
                "CLASSIC_ORIGINAL",
                expected.Count,
                entries.Count,
                materializedPackages,
                orderedFiles.Length + 1,
                totalRawBytes,
                totalCompressedBytes,
                totalManifestBytes,
                Sha256Bytes(catalogBytes),
                Sha256Bytes(fileManifestBytes),
                byteStable,
                inventoryReplay,
                fullOutput)
            {
                DirectMapCount = entries.Count,
                MaterializedMapCount = 0,
                StoredPackageIdentityCount = entries.Count,
            };
        }
        catch (Exception ex)
        {
            // Only failures after staging was created reach this wrapper; the earlier argument and
            // denominator checks throw unwrapped.
            throw new InvalidDataException("Production package-store build failed; retained staging directory: " + staging, ex);
        }
    }

    /// <summary>
    /// Replacing CRLF with LF and adding one trailing newline makes the bytes independent of the
    /// platform line ending, so hashes of serialized catalogs and manifests agree across operating
    /// systems.
    /// </summary>
    public static string SerializeCanonical<T>(T value)
    {
        string json = JsonSerializer.Serialize(value, WriteOptions)
            .Replace("\r\n", "\n", StringComparison.Ordinal);
        return json + "\n";
    }

    /// <summary>
    /// Writes a constant gzip header, then the raw Deflate data taken from ZLibStream, then the
    /// CRC-32 and length trailer. The output depends only on the input and the runtime's deflate
    /// implementation.
    /// </summary>
    public static byte[] EncodeDeterministicGzip(ReadOnlySpan<byte> input)
    {
        using var output = new MemoryStream();
        // RFC1952 header: no filename, no comment, no extra data, fixed OS byte.
        output.Write([0x1F, 0x8B, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0xFF]);
        // The ZLibStream is disposed before ToArray so the final block and the Adler-32 trailer
        // are flushed; leaveOpen keeps the buffer usable afterwards.
        using var deflated = new MemoryStream();
        using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(input);
        }
        byte[] raw = deflated.ToArray();
        // Remove .NET's zlib envelope, retaining the raw Deflate stream required by GZip.
        if (raw.Length < 6) throw new InvalidDataException("Zlib output is truncated.");
        // Skips the 2-byte zlib header and drops the 4-byte Adler-32 trailer; for example, 100
        // bytes of zlib output give 94 bytes of raw Deflate.
        output.Write(raw, 2, raw.Length - 6);
        // The gzip trailer holds the CRC-32 of the uncompressed input, then its length, both
        // little-endian.
        WriteUInt32LittleEndian(output, Crc32(input));
        WriteUInt32LittleEndian(output, (uint)input.Length);
        return output.ToArray();
    }

    /// <summary>
    /// Decompresses with the framework GZipStream, with no size limit; it is used only on freshly
    /// encoded data for the round-trip check.
    /// </summary>
    public static byte[] DecodeGzip(byte[] input)
    {
        using var source = new MemoryStream(input, writable: false);
        using var gzip = new GZipStream(source, CompressionMode.Decompress, leaveOpen: false);
        using var destination = new MemoryStream();
        gzip.CopyTo(destination);
        return destination.ToArray();
    }


    /// <summary>
    /// Returns the canonical JSON bytes of a stored normalized package, accepting only a plain
    /// .json file or a .json.gz whose bytes are exactly this class's deterministic encoding.
    /// </summary>
    public static byte[] DecodeCanonicalPackageArtifact(
        string filename,
        byte[] stored,
        long expectedCanonicalBytes)
    {
        if (filename.EndsWith(".json", StringComparison.Ordinal))
        {
            // A zero or negative expected count skips the length check for plain JSON; only
            // compact artifacts require a positive count.
            if (expectedCanonicalBytes > 0 && stored.Length != expectedCanonicalBytes)
                throw new InvalidDataException("Canonical package byte count does not match its result.");
            return stored;
        }
        if (!filename.EndsWith(".json.gz", StringComparison.Ordinal))
            throw new InvalidDataException("Normalized package artifact extension is unsupported: " + filename);
        // The 1 GiB cap also keeps the checked int cast below from overflowing; for example, a
        // count of 2 GiB is rejected here.
        if (expectedCanonicalBytes <= 0 || expectedCanonicalBytes > 1024L * 1024 * 1024)
            throw new InvalidDataException("Compact package canonical byte count is invalid: " + expectedCanonicalBytes);

        using var source = new MemoryStream(stored, writable: false);
        using var gzip = new GZipStream(source, CompressionMode.Decompress, leaveOpen: false);
        using var output = new MemoryStream(checked((int)expectedCanonicalBytes));
        var buffer = new byte[64 * 1024];
        long total = 0;
        // The count is checked at every chunk, so inflation stops as soon as the output would pass
        // the authenticated size instead of expanding without bound.
        while (true)
        {
            int count = gzip.Read(buffer, 0, buffer.Length);
            if (count == 0) break;
            total += count;
            if (total > expectedCanonicalBytes) throw new InvalidDataException("Compact package expands beyond its authenticated byte count.");
            output.Write(buffer, 0, count);
        }
        // Output shorter than the expected count is rejected as well.
        if (total != expectedCanonicalBytes) throw new InvalidDataException("Compact package canonical byte count is truncated.");
        byte[] inflated = output.ToArray();
        // Encoding again and comparing byte for byte rejects a gzip that decodes correctly but was
        // produced differently, for example with a file name in its header.
        byte[] replay = EncodeDeterministicGzip(inflated);
        if (!replay.AsSpan().SequenceEqual(stored))
            throw new InvalidDataException("Compact package gzip is not the exact deterministic canonical encoding.");
        return inflated;
    }

    /// <summary>
    /// Reads top-level *.json results in ordinal order and skips those not marked PASS. It rejects
    /// a PASS for an unknown map or a file name other than MapId--AttemptId. For each map it keeps
    /// the highest attempt number, breaking ties by the later path.
    /// </summary>
    private static IReadOnlyDictionary<string, (string ResultPath, ArenaMapBuildResultV01 Result)> SelectLatestPassingResults(
        string resultsRoot,
        IEnumerable<string> expectedMapIds)
    {
        var expected = expectedMapIds.ToHashSet(StringComparer.Ordinal);
        var results = new List<(string ResultPath, ArenaMapBuildResultV01 Result)>();
        foreach (string resultPath in Directory.EnumerateFiles(resultsRoot, "*.json", SearchOption.TopDirectoryOnly)
                     .OrderBy(static value => value, StringComparer.Ordinal))
        {
            var result = JsonSerializer.Deserialize<ArenaMapBuildResultV01>(File.ReadAllText(resultPath, StrictUtf8), ReadOptions) ??
                throw new InvalidDataException("Map build result is null: " + resultPath);
            if (result.Result != "PASS") continue;
            if (!expected.Contains(result.MapId))
                throw new InvalidDataException("Unexpected PASS result in selected store input: " + result.MapId);
            // For example, MapId "M1" with AttemptId "attempt-3" must be stored as
            // M1--attempt-3.json.
            string attemptName = result.MapId + "--" + result.AttemptId;
            if (!string.Equals(Path.GetFileNameWithoutExtension(resultPath), attemptName, StringComparison.Ordinal))
                throw new InvalidDataException("Map result filename does not match immutable attempt identity: " + resultPath);
            results.Add((resultPath, result));
        }
        // The order is numeric, so attempt-10 beats attempt-9, even though "attempt-10" sorts
        // first ordinally.
        return results
            .GroupBy(static value => value.Result.MapId, StringComparer.Ordinal)
            .ToDictionary(
                static group => group.Key,
                static group => group
                    .OrderByDescending(static value => AttemptNumber(value.Result.AttemptId))
                    .ThenByDescending(static value => value.ResultPath, StringComparer.Ordinal)
                    .First(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// "attempt-12" gives 12, and int.TryParse accepts leading zeros, so "attempt-007" gives 7.
    /// "attempt-0", "attempt-x" and "run-1" all throw.
    /// </summary>
    private static int AttemptNumber(string value)
    {
        if (!value.StartsWith("attempt-", StringComparison.Ordinal) ||
            !int.TryParse(value.AsSpan("attempt-".Length), out int number) ||
            number <= 0)
            throw new InvalidDataException("Map result attempt identity is invalid: " + value);
        return number;
    }

    /// <summary>
    /// Rejects empty, rooted or separator-bearing names and "." or "..", then checks that the
    /// resolved path lies under the root. For example, "pkg.json" under "/r/a/" resolves to
    /// "/r/a/pkg.json".
    /// </summary>
    private static string OwnedArtifactPath(string artifactRoot, string filename)
    {
        if (string.IsNullOrWhiteSpace(filename) ||
            Path.IsPathRooted(filename) ||
            filename.Contains(Path.DirectorySeparatorChar) ||
            filename.Contains(Path.AltDirectorySeparatorChar) ||
            filename is "." or "..")
            throw new InvalidDataException("Artifact filename is not an owned top-level path: " + filename);
        // Trimming trailing separators lets the prefix check add exactly one; without it, a root
        // such as "/r/a/" would become "/r/a//" and never match.
        string root = Path.GetFullPath(artifactRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, filename));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Artifact path escapes its immutable attempt: " + filename);
        return full;
    }

    /// <summary>
    /// Lowercasing means a recorded hash must be lowercase hex to pass the ordinal comparisons.
    /// </summary>
    private static string Sha256Bytes(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();

    /// <summary>
    /// Bitwise reflected CRC-32 with polynomial 0xEDB88320, an all-ones start and a final
    /// inversion, the checksum gzip stores; the ASCII input "123456789" gives 0xCBF43926.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = uint.MaxValue;
        foreach (byte item in bytes)
        {
            crc ^= item;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ (0u - (crc & 1u) & 0xEDB88320u);
        }
        return ~crc;
    }

    /// <summary>
    /// Writes the least significant byte first, as gzip trailers require; for example, 0x12345678
    /// becomes 78 56 34 12.
    /// </summary>
    private static void WriteUInt32LittleEndian(Stream stream, uint value)
    {
        stream.WriteByte((byte)value);
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 24));
    }

    /// <summary>
    /// The second argument makes decoding throw on invalid bytes instead of inserting replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Snake-case naming with case-insensitive matching maps the result, package and manifest JSON
    /// property names onto PascalCase members.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Indented snake-case output; SerializeCanonical then normalizes its line endings.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
}
