/*
 * Builds a production map package store from a directory of per-map build result JSON files and
 * checks it against an expected source catalog. Build picks the newest passing attempt for each
 * map and rehashes every listed artifact. It decodes each normalized package, which may be plain
 * JSON or deterministic gzip, then compresses it again with a fixed gzip header. Packages,
 * manifests, a runtime catalog and a file manifest are written into a uniquely named staging
 * directory. That directory is moved to the output root only after every written file passes a
 * size and hash replay; after any later failure the staging directory is kept. A compressed
 * package artifact is accepted only if its expanded bytes, encoded again, equal the stored bytes
 * exactly.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>Compile accepted immutable ClassicOriginal V02 outputs into an explicit production package store.</summary>
public static class ArenaProductionMapPackageStoreCompilerV01
{
    public const string CompilerId = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V01";
    public const string CatalogSchema = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01";
    public const string CatalogFileName = "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json";
    public const string FileManifestSchema = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01";
    public const string FileManifestName = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json";
    /// <summary>
    /// Compression label stored in every catalog entry; it describes EncodeDeterministicGzip
    /// applied to the UTF-8 canonical package bytes.
    /// </summary>
    public const string Compression = "GZIP_UTF8";

    /// <summary>
    /// Validates the inputs and the expected catalog, then stages, verifies and publishes the
    /// store. The results root must already exist and the output root must not; nothing is ever
    /// overwritten.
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
        var resultsRootPath = Path.GetFullPath(resultsRoot);
        var outputRootPath = Path.GetFullPath(outputRoot);
        if (!Directory.Exists(resultsRootPath)) throw new DirectoryNotFoundException(resultsRootPath);
        if (Directory.Exists(outputRootPath) || File.Exists(outputRootPath)) throw new IOException("Production package-store output already exists and will not be overwritten: " + outputRootPath);
        var expected = expectedCatalog.Records.ToDictionary(static value => value.MapId, StringComparer.Ordinal);
        // Every expected map must have at least one PASS result, and no PASS result may name a map
        // outside the catalog; either case throws before any output is written.
        var passingResults = SelectLatestPassingResults(resultsRootPath, expected.Keys);
        var missing = expected.Keys.Except(passingResults.Keys, StringComparer.Ordinal).OrderBy(static value => value, StringComparer.Ordinal).ToArray();
        var unexpected = passingResults.Keys.Except(expected.Keys, StringComparer.Ordinal).OrderBy(static value => value, StringComparer.Ordinal).ToArray();
        if (missing.Length != 0 || unexpected.Length != 0) throw new InvalidDataException("Package-store result denominator mismatch; missing=" + string.Join(',', missing) + "; unexpected=" + string.Join(',', unexpected));
        var outputParent = Path.GetDirectoryName(outputRootPath) ?? throw new InvalidDataException("Package-store output must have a parent directory.");
        Directory.CreateDirectory(outputParent);
        // Staging sits next to the output root so the final Directory.Move stays inside one parent
        // directory; the GUID suffix keeps concurrent or repeated builds from sharing a staging
        // path.
        var staging = outputRootPath + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(staging, "maps"));
        Directory.CreateDirectory(Path.Combine(staging, "manifests"));
        try
        {
            var catalogRecords = new List<ArenaProductionMapPackageCatalogBuildEntryV01>(expected.Count);
            // Capacity is two files per map (compressed package and manifest) plus the catalog.
            // The file manifest is never in this list, because it cannot list its own hash.
            var outputFiles = new List<ArenaProductionMapPackageStoreFileV01>(expected.Count * 2 + 1);
            long totalCanonical = 0, totalCompressed = 0, totalManifest = 0;
            int packageArtifactHashCount = 0;
            // Combined across all maps and checked once after the loop, so a single
            // nondeterministic encoding fails the whole build.
            var deterministicCompressionReplay = true;
            // Maps are processed in ordinal id order, so catalog records and byte totals come out
            // the same on every run.
            foreach (var mapId in expected.Keys.OrderBy(static value => value, StringComparer.Ordinal))
            {
                var sourceRecord = expected[mapId];
                var selectedResult = passingResults[mapId].Build;
                // Accepts only results from the V02 package compiler that passed, replayed their
                // hashes and matched dual exports, and whose map and location ids agree with the
                // source catalog record.
                if (!string.Equals(selectedResult.MapId, sourceRecord.MapId, StringComparison.Ordinal)
                    || !string.Equals(selectedResult.LocationId, sourceRecord.LocationId, StringComparison.Ordinal)
                    || !string.Equals(selectedResult.CompilerId, "ARENA_MAP_PACKAGE_COMPILER_V02", StringComparison.Ordinal)
                    || selectedResult.Result != "PASS"
                    || !selectedResult.HashReplay
                    || !selectedResult.DualExportByteMatch)
                    throw new InvalidDataException("Selected map result is not an accepted immutable package: " + mapId);
                if (!Directory.Exists(selectedResult.ArtifactDirectory)) throw new DirectoryNotFoundException(selectedResult.ArtifactDirectory);
                // Rehashes every artifact the result lists, not only the two that are copied, and
                // counts each one toward packageArtifactHashCount.
                foreach (var artifact in selectedResult.ArtifactHashes.OrderBy(static value => value.Key, StringComparer.Ordinal))
                {
                    var owned = OwnedArtifactPath(selectedResult.ArtifactDirectory, artifact.Key);
                    if (!File.Exists(owned) || !string.Equals(Sha256Bytes(File.ReadAllBytes(owned)), artifact.Value, StringComparison.Ordinal))
                        throw new InvalidDataException("Map artifact hash replay failed: " + mapId + ":" + artifact.Key);
                    packageArtifactHashCount++;
                }
                // Single throws if no artifact name, or more than one, looks like the normalized
                // map, so the choice of package file is never ambiguous.
                var normalizedName = selectedResult.ArtifactHashes.Keys.Single(static value => value.Contains("_NORMALIZED_MAP_", StringComparison.Ordinal) && !value.Contains("_SCHEMA_", StringComparison.Ordinal));
                if (!selectedResult.ArtifactHashes.ContainsKey("ARENA_MAP_PACKAGE_MANIFEST_V01.json")) throw new InvalidDataException("Map package manifest is absent from artifact authority: " + mapId);
                var packageStored = File.ReadAllBytes(OwnedArtifactPath(selectedResult.ArtifactDirectory, normalizedName));
                // PackageBytes from the result is the authenticated canonical length. It is
                // enforced for plain JSON only when positive, and it is always required for gzip
                // artifacts.
                var packageBytes = DecodeCanonicalPackageArtifact(normalizedName, packageStored, selectedResult.PackageBytes);
                var manifestBytes = File.ReadAllBytes(OwnedArtifactPath(selectedResult.ArtifactDirectory, "ARENA_MAP_PACKAGE_MANIFEST_V01.json"));
                // StrictUtf8 throws on invalid byte sequences, so malformed text stops the build
                // here rather than being replaced silently.
                var packageText = StrictUtf8.GetString(packageBytes);
                var manifestText = StrictUtf8.GetString(manifestBytes);
                // The hash is taken over the decoded canonical bytes, so a plain artifact and a
                // gzip artifact of the same package match the same PackageSha256.
                if (!string.Equals(Sha256Bytes(packageBytes), selectedResult.PackageSha256, StringComparison.Ordinal)) throw new InvalidDataException("Normalized package content hash does not match its result: " + mapId);
                var package = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(packageText, ReadOptions) ?? throw new InvalidDataException("Normalized package is null: " + mapId);
                var manifest = JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(manifestText, ReadOptions) ?? throw new InvalidDataException("Map manifest is null: " + mapId);
                // Also rejects packages that have no levels or no player start anchors.
                if (!string.Equals(package.Identity.MapId, mapId, StringComparison.Ordinal) || !string.Equals(manifest.MapId, mapId, StringComparison.Ordinal) || !string.Equals(manifest.LocationId, sourceRecord.LocationId, StringComparison.Ordinal) || package.Levels.Count == 0 || package.PlayerStartAnchors.Count == 0)
                    throw new InvalidDataException("Package/manifest/catalog identity mismatch: " + mapId);
                // Encodes twice and compares the results to prove the output does not vary from
                // one run to the next.
                var compressed = EncodeDeterministicGzip(packageBytes);
                var compressedAgain = EncodeDeterministicGzip(packageBytes);
                deterministicCompressionReplay &= compressed.AsSpan().SequenceEqual(compressedAgain);
                // Decoding with the framework's GZipStream confirms that the hand-built header,
                // deflate body and trailer form a valid gzip stream holding exactly the package
                // bytes.
                if (!DecodeGzip(compressed).AsSpan().SequenceEqual(packageBytes)) throw new InvalidDataException("Deterministic gzip round trip failed: " + mapId);
                // Catalog and manifest paths always use forward slashes; they are converted to the
                // platform separator only when writing to disk.
                var packageRelative = "maps/" + mapId + ".json.gz";
                var manifestRelative = "manifests/" + mapId + ".json";
                var packagePath = Path.Combine(staging, packageRelative.Replace('/', Path.DirectorySeparatorChar));
                var manifestPath = Path.Combine(staging, manifestRelative.Replace('/', Path.DirectorySeparatorChar));
                File.WriteAllBytes(packagePath, compressed);
                File.WriteAllBytes(manifestPath, manifestBytes);
                var compressedHash = Sha256Bytes(compressed);
                var manifestHash = Sha256Bytes(manifestBytes);
                outputFiles.Add(new ArenaProductionMapPackageStoreFileV01(packageRelative, compressed.LongLength, compressedHash, "COMPRESSED_NORMALIZED_MAP"));
                outputFiles.Add(new ArenaProductionMapPackageStoreFileV01(manifestRelative, manifestBytes.LongLength, manifestHash, "MAP_PACKAGE_MANIFEST"));
                // Level ids keep the package's own order, while anchor ids are sorted ordinally.
                catalogRecords.Add(new ArenaProductionMapPackageCatalogBuildEntryV01(
                    mapId,
                    sourceRecord.LocationId,
                    packageRelative,
                    manifestRelative,
                    Compression,
                    selectedResult.PackageSha256,
                    compressedHash,
                    manifestHash,
                    package.Levels.Select(static value => value.LevelId).ToArray(),
                    package.PlayerStartAnchors.Select(static value => value.AnchorId).OrderBy(static value => value, StringComparer.Ordinal).ToArray(),
                    null));
                totalCanonical += packageBytes.LongLength;
                totalCompressed += compressed.LongLength;
                totalManifest += manifestBytes.LongLength;
            }
            if (!deterministicCompressionReplay) throw new InvalidDataException("Deterministic package compression replay did not match.");
            // The catalog records the upstream compiler and the CLASSIC_ORIGINAL source, not this
            // compiler's id.
            var catalog = new ArenaProductionMapPackageCatalogBuildV01(CatalogSchema, "ARENA_MAP_PACKAGE_COMPILER_V02", "CLASSIC_ORIGINAL", catalogRecords);
            var catalogText = SerializeCanonical(catalog);
            var catalogBytes = StrictUtf8.GetBytes(catalogText);
            File.WriteAllBytes(Path.Combine(staging, CatalogFileName), catalogBytes);
            outputFiles.Add(new ArenaProductionMapPackageStoreFileV01(CatalogFileName, catalogBytes.LongLength, Sha256Bytes(catalogBytes), "RUNTIME_CATALOG"));
            // Ordinal order puts the uppercase catalog name first, then "manifests/" before
            // "maps/" because 'n' (0x6E) sorts below 'p' (0x70).
            var orderedFiles = outputFiles.OrderBy(static value => value.RelativePath, StringComparer.Ordinal).ToArray();
            var fileManifest = new ArenaProductionMapPackageStoreFileManifestV01(
                FileManifestSchema,
                "PASS",
                CompilerId,
                orderedFiles.Length,
                orderedFiles.Sum(static value => value.Bytes),
                orderedFiles);
            var fileManifestText = SerializeCanonical(fileManifest);
            var fileManifestBytes = StrictUtf8.GetBytes(fileManifestText);
            File.WriteAllBytes(Path.Combine(staging, FileManifestName), fileManifestBytes);
            // Reads each listed file back from staging and checks that it exists and that its
            // length and SHA-256 match what was recorded.
            var outputHashReplay = orderedFiles.All(value =>
            {
                var path = Path.Combine(staging, value.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(path) && new FileInfo(path).Length == value.Bytes && string.Equals(Sha256Bytes(File.ReadAllBytes(path)), value.Sha256, StringComparison.Ordinal);
            });
            if (!outputHashReplay) throw new InvalidDataException("Package-store output hash replay failed.");
            // The output root is created only by this move, after every check has passed.
            Directory.Move(staging, outputRootPath);
            // The file count adds one for the file manifest itself. For 3 maps that is 3×2+1 = 7
            // listed files, reported as 8.
            return new ArenaProductionMapPackageStoreBuildResultV01(
                "ARENA_PRODUCTION_MAP_PACKAGE_STORE_BUILD_RESULT_V01",
                "PASS",
                CompilerId,
                "ARENA_MAP_PACKAGE_COMPILER_V02",
                "CLASSIC_ORIGINAL",
                expected.Count,
                catalogRecords.Count,
                packageArtifactHashCount,
                orderedFiles.Length + 1,
                totalCanonical,
                totalCompressed,
                totalManifest,
                Sha256Bytes(catalogBytes),
                Sha256Bytes(fileManifestBytes),
                deterministicCompressionReplay,
                outputHashReplay,
                outputRootPath) { DirectMapCount = catalogRecords.Count, MaterializedMapCount = 0, StoredPackageIdentityCount = catalogRecords.Count };
        }
        catch (Exception error)
        {
            // Any failure after staging exists is wrapped with the staging path; the directory is
            // not deleted, so partial output remains for inspection.
            throw new InvalidDataException("Production package-store build failed; retained staging directory: " + staging, error);
        }
    }

    /// <summary>
    /// Produces stable bytes for hashing: indented snake_case JSON, CRLF changed to LF, and always
    /// exactly one trailing newline.
    /// </summary>
    public static string SerializeCanonical<T>(T value)
    {
        var text = JsonSerializer.Serialize(value, WriteOptions).Replace("\r\n", "\n", StringComparison.Ordinal);
        return text + "\n";
    }

    /// <summary>Write a deterministic single-member GZip stream without embedded timestamp or filename bytes.</summary>
    public static byte[] EncodeDeterministicGzip(ReadOnlySpan<byte> input)
    {
        using var output = new MemoryStream();
        // Fixed 10-byte gzip header: magic 1F 8B, deflate method 8, no flags (so no filename),
        // zero modification time, extra flags 2, OS 255. With no timestamp, identical input always
        // gives identical bytes.
        output.Write(new byte[] { 0x1F, 0x8B, 8, 0, 0, 0, 0, 0, 2, 255 });
        using (var zlibOutput = new MemoryStream())
        {
            // Disposing the ZLibStream flushes the final deflate block; leaveOpen keeps zlibOutput
            // readable afterwards.
            using (var zlib = new ZLibStream(zlibOutput, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(input);
            var all = zlibOutput.ToArray();
            // A zlib stream has a 2-byte header and a 4-byte Adler-32 trailer. Skipping the first
            // 2 and the last 4 bytes leaves the raw deflate data that gzip wraps.
            if (all.Length < 6) throw new InvalidDataException("Zlib output is truncated.");
            output.Write(all, 2, all.Length - 6);
        }
        // Gzip trailer: CRC-32 of the uncompressed input, then its length modulo 2^32, both
        // little-endian.
        WriteUInt32LittleEndian(output, Crc32(input));
        WriteUInt32LittleEndian(output, (uint)input.Length);
        return output.ToArray();
    }

    /// <summary>
    /// Uses the framework's decoder, independent of the hand-built encoder, so round-trip checks
    /// compare two separate implementations.
    /// </summary>
    public static byte[] DecodeGzip(byte[] input)
    {
        using var source = new MemoryStream(input, writable: false);
        using var gzip = new GZipStream(source, CompressionMode.Decompress, leaveOpen: false);
        using var result = new MemoryStream();
        gzip.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>
    /// Plain ".json" artifacts are returned unchanged. ".json.gz" artifacts are expanded against a
    /// byte count from the build result, and any other extension throws.
    /// </summary>
    public static byte[] DecodeCanonicalPackageArtifact(string filename, byte[] stored, long expectedCanonicalBytes)
    {
        if (filename.EndsWith(".json", StringComparison.Ordinal))
        {
            if (expectedCanonicalBytes > 0 && stored.Length != expectedCanonicalBytes) throw new InvalidDataException("Canonical package byte count does not match its result.");
            return stored;
        }
        if (!filename.EndsWith(".json.gz", StringComparison.Ordinal)) throw new InvalidDataException("Normalized package artifact extension is unsupported: " + filename);
        // The compressed path requires a length from 1 to 1_073_741_824 (2^30) bytes, which also
        // keeps the checked int cast below from overflowing.
        if (expectedCanonicalBytes <= 0 || expectedCanonicalBytes > 1_073_741_824) throw new InvalidDataException("Compact package canonical byte count is invalid: " + expectedCanonicalBytes.ToString());
        using var source = new MemoryStream(stored, writable: false);
        using var gzip = new GZipStream(source, CompressionMode.Decompress, leaveOpen: false);
        using var expanded = new MemoryStream(checked((int)expectedCanonicalBytes));
        var buffer = new byte[65_536];
        long total = 0;
        while (true)
        {
            var read = gzip.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            total += read;
            // Stops as soon as output passes the authenticated size, so a small stream that
            // expands hugely cannot grow memory past that bound.
            if (total > expectedCanonicalBytes) throw new InvalidDataException("Compact package expands beyond its authenticated byte count.");
            expanded.Write(buffer, 0, read);
        }
        // Reading stops when the stream ends, so a package shorter than the authenticated size is
        // rejected here.
        if (total != expectedCanonicalBytes) throw new InvalidDataException("Compact package canonical byte count is truncated.");
        var canonical = expanded.ToArray();
        // Byte-for-byte equality with our own encoding means gzip made by another encoder or
        // compression level is rejected, even if it decodes to the same content.
        if (!EncodeDeterministicGzip(canonical).AsSpan().SequenceEqual(stored)) throw new InvalidDataException("Compact package gzip is not the exact deterministic canonical encoding.");
        return canonical;
    }

    /// <summary>
    /// Reads top-level "*.json" files in ordinal order. Non-PASS results are skipped without
    /// further checks, a PASS for an unknown map throws, and a PASS file must be named
    /// "&lt;MapId&gt;--&lt;AttemptId&gt;", e.g. "M1--attempt-3.json". Each map keeps the attempt
    /// with the highest number.
    /// </summary>
    private static Dictionary<string, (string ResultPath, ArenaMapBuildResultV01 Build)> SelectLatestPassingResults(string resultsRoot, IEnumerable<string> expectedMapIds)
    {
        var expected = expectedMapIds.ToHashSet(StringComparer.Ordinal);
        var rows = new List<(string ResultPath, ArenaMapBuildResultV01 Build)>();
        foreach (var resultPath in Directory.EnumerateFiles(resultsRoot, "*.json", SearchOption.TopDirectoryOnly).OrderBy(static value => value, StringComparer.Ordinal))
        {
            var build = JsonSerializer.Deserialize<ArenaMapBuildResultV01>(File.ReadAllText(resultPath, StrictUtf8), ReadOptions) ?? throw new InvalidDataException("Map build result is null: " + resultPath);
            if (build.Result != "PASS") continue;
            if (!expected.Contains(build.MapId)) throw new InvalidDataException("Unexpected PASS result in selected store input: " + build.MapId);
            var expectedFile = build.MapId + "--" + build.AttemptId;
            if (!string.Equals(Path.GetFileNameWithoutExtension(resultPath), expectedFile, StringComparison.Ordinal)) throw new InvalidDataException("Map result filename does not match immutable attempt identity: " + resultPath);
            rows.Add((resultPath, build));
        }
        // If two attempt ids parse to the same number, such as "attempt-3" and "attempt-03", the
        // ordinally greater path wins: '3' sorts above '0', so "attempt-3" is chosen.
        return rows.GroupBy(static value => value.Build.MapId, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, group => group.OrderByDescending(static value => AttemptNumber(value.Build.AttemptId)).ThenByDescending(static value => value.ResultPath, StringComparer.Ordinal).First(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Requires the "attempt-" prefix followed by an integer greater than zero, so "attempt-0" and
    /// "attempt-x" both throw.
    /// </summary>
    private static int AttemptNumber(string value)
    {
        if (value.StartsWith("attempt-", StringComparison.Ordinal)
            && int.TryParse(value["attempt-".Length..], out var number)
            && number > 0)
            return number;
        throw new InvalidDataException("Map result attempt identity is invalid: " + value);
    }

    /// <summary>
    /// Resolves an artifact name that must refer to a file directly inside the attempt directory.
    /// Names that are empty, rooted, contain either separator, or are "." or ".." are rejected
    /// before any path is built.
    /// </summary>
    private static string OwnedArtifactPath(string artifactRoot, string filename)
    {
        if (string.IsNullOrWhiteSpace(filename) || Path.IsPathRooted(filename) || filename.Contains(Path.DirectorySeparatorChar) || filename.Contains(Path.AltDirectorySeparatorChar) || filename is "." or "..")
            throw new InvalidDataException("Artifact filename is not an owned top-level path: " + filename);
        var trimmed = Path.GetFullPath(artifactRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(trimmed, filename));
        // The separator is appended before the prefix test so that a sibling such as "root2"
        // cannot pass as lying inside "root".
        if (!fullPath.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("Artifact path escapes its immutable attempt: " + filename);
        return fullPath;
    }

    /// <summary>
    /// Lowercase hex keeps the ordinal comparisons with stored hash strings consistent.
    /// </summary>
    private static string Sha256Bytes(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();

    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320, an all-ones start value and a final inversion,
    /// as the gzip trailer requires. The expression 0u - (crc &amp; 1u) gives an all-ones mask when
    /// the low bit is set and zero otherwise, so the polynomial is XORed in only for odd values.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        var crc = uint.MaxValue;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0u - (crc & 1u) & 0xEDB88320u);
        }
        return ~crc;
    }

    /// <summary>
    /// Writes the low byte first, the order that the gzip trailer fields require.
    /// </summary>
    private static void WriteUInt32LittleEndian(Stream stream, uint value)
    {
        stream.WriteByte((byte)value);
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 24));
    }

    /// <summary>
    /// Emits no byte-order mark and throws on invalid bytes instead of inserting replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Reads snake_case property names and matches them without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Used only by SerializeCanonical, which writes the catalog and the file manifest in indented
    /// snake_case.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
}
