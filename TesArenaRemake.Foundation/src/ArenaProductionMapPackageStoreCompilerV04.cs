/*
 * Builds a new copy of a production map package store in which every catalog-referenced package
 * carries a resolved encounter environment profile, with catalog and file-manifest hashes
 * rewritten to match. UpgradeEncounterProfiles validates the base store with ValidateBaseStore,
 * then walks the manifest: files that are not packages are copied as they are, and packages are
 * gunzipped, passed through UpgradePackageJson (which relies on ResolveExpectedProfile),
 * recompressed and written into a staging directory. Catalog entries then receive the new hashes
 * through UpgradeCatalogEntry, and a fresh catalog and manifest are written. The staged store is
 * re-checked by materialization probes, hash replay and a file-set comparison before it is moved
 * to the output path. Every file access goes through OwnedPath, which confines relative paths to
 * their root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public static class ArenaProductionMapPackageStoreCompilerV04
{
    /// <summary>
    /// Written into the new manifest and the result, and also listed in AcceptedBaseStoreCompilers,
    /// so a store produced here can be used as the base for another run.
    /// </summary>
    public const string CompilerId = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V04";
    public const string ResultSchema = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_PROFILE_UPGRADE_RESULT_V01";
    /// <summary>
    /// No byte-order mark is emitted, and decoding throws on invalid bytes instead of substituting
    /// characters, so a malformed package fails the upgrade.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// JSON property names are read as lower snake_case and matched without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Manifest compiler IDs accepted for a base store, compared ordinally; the base catalog's own
    /// compiler ID is checked separately in ValidateBaseStore.
    /// </summary>
    private static readonly HashSet<string> AcceptedBaseStoreCompilers = new(StringComparer.Ordinal)
    {
        "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V01",
        "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V02",
        "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V03",
        CompilerId,
    };

    /// <summary>
    /// Returns the canonical upgraded JSON, the SHA-256 of its strict UTF-8 bytes, the resolved
    /// profile, whether that profile differs from the stored one, and whether the text differs from
    /// the input at all. The last flag can be true even when the profile is unchanged, if the input
    /// was not already in canonical form.
    /// </summary>
    public static ArenaProductionMapPackageProfileUpgradeV01 UpgradePackageJson(string packageJson)
    {
        if (string.IsNullOrWhiteSpace(packageJson)) throw new ArgumentException("Normalized package JSON is required.", nameof(packageJson));
        var package = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(packageJson, ReadOptions)
            ?? throw new InvalidDataException("Normalized package is null.");
        var resolved = ResolveExpectedProfile(package);
        resolved.Validate();
        var disclosedChanged = package.Identity.EncounterEnvironmentProfile != resolved;
        // Only the identity's profile is replaced; the package is then re-serialized canonically,
        // so the text comparison on the return line measures canonical drift as well as the
        // profile change.
        var upgraded = package with { Identity = package.Identity with { EncounterEnvironmentProfile = resolved } };
        var upgradedJson = ArenaNormalizedMapImporterV02.SerializeCanonical(upgraded);
        var upgradedBytes = StrictUtf8.GetBytes(upgradedJson);
        return new(
            upgradedJson, Sha256Bytes(upgradedBytes), resolved, disclosedChanged,
            !string.Equals(packageJson, upgradedJson, StringComparison.Ordinal));
    }

    /// <summary>
    /// Chooses the profile a package should carry. The two location-owned interior families keep a
    /// stored mode-4 profile with a non-negative subtype; otherwise a mode-4 profile is rebuilt
    /// from the provenance file name. Other families keep their stored profile only when it matches
    /// a usable family default mode and is not marked fail-closed.
    /// </summary>
    private static ArenaNormalizedEncounterEnvironmentProfileV01 ResolveExpectedProfile(
        ArenaNormalizedMapPackage package)
    {
        var stored = package.Identity.EncounterEnvironmentProfile;
        var familyDefault = ArenaNormalizedEncounterEnvironmentProfilesV01.ForMapFamily(
            package.Identity.MapFamily, package.Identity.SourceKind);
        if (package.Identity.MapFamily is "LOCATION_OWNED_SERVICE_INTERIOR" or "LOCATION_OWNED_PALACE_INTERIOR")
        {
            // A stored interior profile that is already mode 4 with a known subtype is kept, after
            // validation.
            if (stored.EnvironmentMode05E6 == 4
                && stored.InteriorSubtype0D48 >= 0)
            {
                stored.Validate();
                return stored;
            }

            var provenance = package.Provenance.PrimarySource;
            // Picks the last of '#', '/' or '\' as the separator; when none is present the index
            // is -1 and the slice starts at 0. Example: "maps\tavern3.mif" gives "tavern3", then
            // "TAVERN3", then "TAVERN" after trailing digits are trimmed.
            var lastSeparator = Math.Max(provenance.LastIndexOf('#'), Math.Max(provenance.LastIndexOf('/'), provenance.LastIndexOf('\\')));
            var basename = Path.GetFileNameWithoutExtension(provenance[(lastSeparator + 1)..])
                .ToUpperInvariant().TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            var subtype = ArenaSettlementInteriorInstanceCompilerV01.ResolveEncounterInteriorSubtype(basename);
            // The rebuilt profile takes the derived subtype but carries over the stored
            // Mode4Availability191D and SourceFlag1013 values.
            return ArenaNormalizedEncounterEnvironmentProfilesV01.InteriorMode4(
                subtype, stored.Mode4Availability191D, stored.SourceFlag1013);
        }
        // A negative default mode means the stored profile is never kept, so the family default is
        // returned unchanged.
        if (familyDefault.EnvironmentMode05E6 >= 0 &&
            stored.EnvironmentMode05E6 == familyDefault.EnvironmentMode05E6 &&
            !stored.ProductDisposition.Contains("FAIL_CLOSED", StringComparison.Ordinal))
        {
            stored.Validate();
            return stored;
        }
        return familyDefault;
    }

    /// <summary>
    /// Produces a new store at outputRoot from the store at baseStoreRoot and leaves the base
    /// untouched. Failures are wrapped in InvalidDataException, and the staging directory is left
    /// on disk.
    /// </summary>
    public static ArenaProductionMapPackageStoreProfileUpgradeResultV01 UpgradeEncounterProfiles(
        string baseStoreRoot, string outputRoot)
    {
        if (string.IsNullOrWhiteSpace(baseStoreRoot) || string.IsNullOrWhiteSpace(outputRoot))
            throw new ArgumentException("Base store and output roots are required.");
        var baseStore = Path.GetFullPath(baseStoreRoot);
        var output = Path.GetFullPath(outputRoot);
        if (!Directory.Exists(baseStore)) throw new DirectoryNotFoundException(baseStore);
        // Refuses to run when anything, file or directory, already exists at the output path.
        if (Directory.Exists(output) || File.Exists(output)) throw new IOException("Profiled package-store output already exists and will not be overwritten: " + output);
        var basePath = OwnedPath(baseStore, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json");
        var baseFileManifestPath = OwnedPath(baseStore, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json");
        var baseBytes = File.ReadAllBytes(basePath);
        var baseFileManifestBytes = File.ReadAllBytes(baseFileManifestPath);
        var baseCatalog = JsonSerializer.Deserialize<ArenaProductionMapPackageCatalogBuildV01>(baseBytes, ReadOptions)
            ?? throw new InvalidDataException("Base runtime catalog is null.");
        var baseManifest = JsonSerializer.Deserialize<ArenaProductionMapPackageStoreFileManifestV01>(baseFileManifestBytes, ReadOptions)
            ?? throw new InvalidDataException("Base file manifest is null.");
        // Runs before any parsing of packages: it checks catalog and manifest identity, replays
        // every file hash, and counts the replays for the result.
        var basePayloadHashReplayCount = ValidateBaseStore(baseStore, baseCatalog, baseManifest, Sha256Bytes(baseBytes));
        // Several catalog entries can share one physical package, so entries are grouped by
        // package path and sorted by MapId within each group.
        var byPackage = baseCatalog.Entries
            .GroupBy(value => value.PackageRelativePath, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderBy(value => value.MapId, StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);
        var baseFiles = baseManifest.Files.ToDictionary(value => value.RelativePath, StringComparer.Ordinal);
        if (byPackage.Keys.Any(value => !baseFiles.ContainsKey(value))) throw new InvalidDataException("One or more catalog packages are absent from the file manifest.");

        // Creates the output's parent so that the staging directory and the final move share a
        // parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(output) ?? throw new InvalidDataException("Profiled package-store output must have a parent directory."));
        // A GUID-suffixed sibling of the output; it becomes the output only through the
        // Directory.Move at the end.
        var staging = output + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            var rewrites = new Dictionary<string, PackageRewrite>(StringComparer.Ordinal);
            var files = new List<ArenaProductionMapPackageStoreFileV01>(baseManifest.Files.Count);
            var canonicallyStable = true;
            var changedPackages = 0;
            var modePackages = 0;
            var roomPackages = 0;
            var interiorPackages = 0;
            // The catalog is left out because it is regenerated once every package hash is known.
            // The manifest itself is not among its own entries, so it is regenerated as well.
            // Ordinal sorting makes the processing order deterministic.
            foreach (var file in baseManifest.Files.Where(value => value.RelativePath != "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json").OrderBy(value => value.RelativePath, StringComparer.Ordinal))
            {
                // Files not referenced by any catalog entry are copied byte for byte and keep
                // their original manifest record.
                if (!byPackage.TryGetValue(file.RelativePath, out var owners))
                {
                    CopyOwned(baseStore, staging, file.RelativePath);
                    files.Add(file);
                    continue;
                }
                // Every entry sharing this package must claim GZIP_UTF8 and the same stored hash
                // as the manifest.
                if (owners.Any(value => value.Compression != "GZIP_UTF8" || value.StoredPackageSha256 != file.Sha256))
                    throw new InvalidDataException("Catalog package compression/hash disagreement: " + file.RelativePath);
                var compressed = File.ReadAllBytes(OwnedPath(baseStore, file.RelativePath));
                var uncompressed = ArenaProductionMapPackageStoreCompilerV01.DecodeGzip(compressed);
                var upgrade = UpgradePackageJson(StrictUtf8.GetString(uncompressed));
                // Parsed again only to read the MapId of the upgraded package.
                var upgradedPackage = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(upgrade.PackageJson, ReadOptions)
                    ?? throw new InvalidDataException("Upgraded normalized package is null: " + file.RelativePath);
                upgrade.Profile.Validate();
                // Exactly one of the sharing entries must have the package's own MapId; any others
                // that share the path are allowed.
                if (owners.Count(value => value.MapId == upgradedPackage.Identity.MapId) != 1)
                    throw new InvalidDataException("Physical package identity has no exact catalog owner: " + upgradedPackage.Identity.MapId);
                // Only modes 0, 3 and 4 are accepted, so the three counters split the rewritten
                // packages between them.
                switch (upgrade.Profile.EnvironmentMode05E6)
                {
                    case 0:
                        modePackages++;
                        break;
                    case 3:
                        roomPackages++;
                        break;
                    case 4:
                        interiorPackages++;
                        break;
                    default:
                        throw new InvalidDataException("Physical package resolved an unsupported encounter mode: " + upgradedPackage.Identity.MapId);
                }
                var upgradedBytes = StrictUtf8.GetBytes(upgrade.PackageJson);
                // Compressing twice checks that the gzip output is deterministic. A mismatch does
                // not stop the loop but fails the final check, and the round trip must reproduce
                // the exact uncompressed bytes.
                var compressedA = ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(upgradedBytes);
                var compressedB = ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(upgradedBytes);
                canonicallyStable &= compressedA.AsSpan().SequenceEqual(compressedB);
                if (!ArenaProductionMapPackageStoreCompilerV01.DecodeGzip(compressedA).AsSpan().SequenceEqual(upgradedBytes))
                    throw new InvalidDataException("Profiled deterministic gzip round trip failed: " + file.RelativePath);
                WriteOwned(staging, file.RelativePath, compressedA);
                var compressedSha = Sha256Bytes(compressedA);
                // The new record keeps the base file's role but takes the size and hash of the
                // recompressed bytes.
                files.Add(new(file.RelativePath, compressedA.LongLength, compressedSha, file.Role));
                rewrites[file.RelativePath] = new(
                    upgrade.PackageSha256, compressedSha, upgrade.Profile,
                    upgrade.CanonicalBytesChanged, upgradedBytes.LongLength, compressedA.LongLength);
                if (upgrade.CanonicalBytesChanged) changedPackages++;
            }
            // Every catalog package must have been rewritten once, and every rewrite counted under
            // exactly one mode.
            if (rewrites.Count != byPackage.Count ||
                modePackages + roomPackages + interiorPackages != rewrites.Count)
                throw new InvalidDataException("Profiled physical-package denominator mismatch.");
            // The indexer cannot miss, because every entry's package path is a byPackage key, and
            // each key was confirmed present in the manifest and therefore rewritten.
            var upgradedEntries = baseCatalog.Entries.Select(entry => UpgradeCatalogEntry(entry, rewrites[entry.PackageRelativePath]))
                .OrderBy(value => value.MapId, StringComparer.Ordinal).ToArray();
            // The entry count and the set of unique MapIds must survive the rewrite.
            if (upgradedEntries.Length != baseCatalog.Entries.Count || upgradedEntries.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != upgradedEntries.Length)
                throw new InvalidDataException("Profiled runtime catalog denominator or stable IDs changed.");
            var catalog = baseCatalog with { Entries = upgradedEntries };
            var catalogBytes = StrictUtf8.GetBytes(ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(catalog));
            WriteOwned(staging, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json", catalogBytes);
            files.Add(new("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json", catalogBytes.LongLength, Sha256Bytes(catalogBytes), "RUNTIME_CATALOG"));
            var sortedFiles = files.OrderBy(value => value.RelativePath, StringComparer.Ordinal).ToArray();
            // The manifest must list the same number of distinct paths as the base, with the
            // catalog now counted once under its new hash.
            if (sortedFiles.Length != baseManifest.Files.Count || sortedFiles.Select(value => value.RelativePath).Distinct(StringComparer.Ordinal).Count() != sortedFiles.Length)
                throw new InvalidDataException("Profiled file-manifest denominator changed.");
            // Count and byte total are derived from the sorted list itself, meeting the same
            // consistency checks ValidateBaseStore applies to a base manifest.
            var fileManifest = new ArenaProductionMapPackageStoreFileManifestV01(
                "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01", "PASS", CompilerId,
                sortedFiles.Length, sortedFiles.Sum(value => value.Bytes), sortedFiles);
            var fileManifestBytes = StrictUtf8.GetBytes(ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(fileManifest));
            WriteOwned(staging, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json", fileManifestBytes);
            // Probes run against the staged files, so they exercise the rewritten packages rather
            // than the base ones.
            var materializationProbeCount = ValidateMaterializationProbes(staging, upgradedEntries);
            // Every staged file is read back and compared on length and hash, and the manifest is
            // re-read and compared to the bytes that were written.
            var reopened = sortedFiles.All(value => ReplayOwned(staging, value)) &&
                Sha256Bytes(File.ReadAllBytes(OwnedPath(staging, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json"))) == Sha256Bytes(fileManifestBytes);
            // The staging tree must hold exactly the manifest's files plus the manifest;
            // backslashes are normalized so Windows paths compare equal to manifest paths.
            var actualFiles = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(value => Path.GetRelativePath(staging, value).Replace('\\', '/')).OrderBy(value => value, StringComparer.Ordinal).ToArray();
            var expectedFiles = sortedFiles.Select(value => value.RelativePath).Append("ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json").OrderBy(value => value, StringComparer.Ordinal).ToArray();
            if (!reopened || !actualFiles.SequenceEqual(expectedFiles, StringComparer.Ordinal) || !canonicallyStable)
                throw new InvalidDataException("Profiled package-store output replay or file ownership failed.");
            // The output appears only after every check has passed.
            Directory.Move(staging, output);
            return new(ResultSchema, "PASS", CompilerId, baseManifest.CompilerId, upgradedEntries.Length,
                upgradedEntries.Count(value => value.Materialization != null), rewrites.Count,
                changedPackages, modePackages, roomPackages, interiorPackages,
                basePayloadHashReplayCount, materializationProbeCount,
                sortedFiles.Length, actualFiles.Length, Sha256Bytes(catalogBytes),
                Sha256Bytes(fileManifestBytes), canonicallyStable, reopened, output);
        }
        catch (Exception exception)
        {
            // Catches everything, validation failures included, and reports the retained staging
            // path for inspection.
            throw new InvalidDataException("Production package-store profile upgrade failed; retained staging directory: " + staging, exception);
        }
    }

    /// <summary>
    /// Entries without materialization get both their content hash and their stored hash replaced.
    /// Materialized entries keep their PackageSha256, and only the materialization's
    /// StoredPackageContentSha256 and the stored hash change.
    /// </summary>
    private static ArenaProductionMapPackageCatalogBuildEntryV01 UpgradeCatalogEntry(
        ArenaProductionMapPackageCatalogBuildEntryV01 entry, PackageRewrite rewrite)
    {
        if (entry.Materialization == null)
            return entry with { PackageSha256 = rewrite.PackageSha256, StoredPackageSha256 = rewrite.StoredPackageSha256 };

        var materialization = entry.Materialization with { StoredPackageContentSha256 = rewrite.PackageSha256 };
        return entry with { StoredPackageSha256 = rewrite.StoredPackageSha256, Materialization = materialization };
    }

    /// <summary>
    /// For each package shared by materialized entries, it checks self-materialization and one
    /// cross-materialization, counting two probes per package.
    /// </summary>
    private static int ValidateMaterializationProbes(
        string store, IReadOnlyList<ArenaProductionMapPackageCatalogBuildEntryV01> entries)
    {
        var count = 0;
        foreach (var group in entries.Where(value => value.Materialization != null).GroupBy(value => value.PackageRelativePath, StringComparer.Ordinal))
        {
            var owners = group.OrderBy(value => value.MapId, StringComparer.Ordinal).ToArray();
            // Single throws unless exactly one entry's descriptor names itself as template, and
            // First throws unless the group has at least one other entry.
            var selfProbe = owners.Single(value => value.Materialization!.Descriptor.TemplateMapId == value.MapId);
            var otherProbe = owners.First(value => value.MapId != selfProbe.MapId);
            var packageText = StrictUtf8.GetString(ArenaProductionMapPackageStoreCompilerV01.DecodeGzip(
                File.ReadAllBytes(OwnedPath(store, selfProbe.PackageRelativePath))));
            var manifestText = StrictUtf8.GetString(File.ReadAllBytes(OwnedPath(store, selfProbe.ManifestRelativePath)));
            var self = ArenaSettlementInteriorPackageMaterializerV01.Materialize(
                packageText, manifestText, selfProbe.Materialization!.Descriptor);
            // Materializing the template with its own descriptor must reproduce the stored package
            // and manifest text exactly.
            if (!string.Equals(self.PackageJson, packageText, StringComparison.Ordinal) ||
                !string.Equals(self.ManifestJson, manifestText, StringComparison.Ordinal))
                throw new InvalidDataException("Profiled shared template does not self-materialize exactly: " + selfProbe.MapId);
            count++;
            var materialized = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(
                ArenaSettlementInteriorPackageMaterializerV01.Materialize(packageText, manifestText, otherProbe.Materialization!.Descriptor).PackageJson,
                ReadOptions) ?? throw new InvalidDataException("Profiled cross-materialized package is null: " + otherProbe.MapId);
            // The cross-materialized package must take the other entry's MapId and carry the
            // profile that ResolveExpectedProfile would choose for it.
            var expected = ResolveExpectedProfile(materialized);
            expected.Validate();
            if (materialized.Identity.MapId != otherProbe.MapId || materialized.Identity.EncounterEnvironmentProfile != expected)
                throw new InvalidDataException("Profiled cross-materialization changed identity/profile: " + otherProbe.MapId);
            count++;
        }
        return count;
    }

    /// <summary>
    /// Returns the number of manifest files whose size and hash were replayed; any mismatch throws.
    /// </summary>
    private static int ValidateBaseStore(
        string baseStore, ArenaProductionMapPackageCatalogBuildV01 catalog,
        ArenaProductionMapPackageStoreFileManifestV01 manifest, string catalogSha256)
    {
        // The base catalog must come from ARENA_MAP_PACKAGE_COMPILER_V02 with the CLASSIC_ORIGINAL
        // profile, be non-empty and have unique MapIds.
        if (catalog.SchemaId != "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01" ||
            catalog.CompilerId != "ARENA_MAP_PACKAGE_COMPILER_V02" ||
            catalog.PresentationProfile != "CLASSIC_ORIGINAL" ||
            catalog.Entries.Count == 0 ||
            catalog.Entries.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != catalog.Entries.Count)
            throw new InvalidDataException("Base runtime catalog identity or denominator is invalid.");
        // The manifest's stated count and byte total must equal those of its own file list, and
        // its paths must be distinct.
        if (manifest.Schema != "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01" ||
            manifest.Result != "PASS" ||
            !AcceptedBaseStoreCompilers.Contains(manifest.CompilerId) ||
            manifest.PayloadFileCount != manifest.Files.Count ||
            manifest.PayloadBytes != manifest.Files.Sum(value => value.Bytes) ||
            manifest.Files.Select(value => value.RelativePath).Distinct(StringComparer.Ordinal).Count() != manifest.Files.Count)
            throw new InvalidDataException("Base file manifest identity or denominator is invalid.");
        var filesByPath = manifest.Files.ToDictionary(value => value.RelativePath, StringComparer.Ordinal);
        // The catalog must be listed with the RUNTIME_CATALOG role and the hash of the bytes
        // actually read.
        if (!filesByPath.TryGetValue("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json", out var catalogFile) ||
            catalogFile.Role != "RUNTIME_CATALOG" || catalogFile.Sha256 != catalogSha256)
            throw new InvalidDataException("Base catalog is not owned by its file manifest.");
        var basePayloadHashReplayCount = 0;
        foreach (var file in manifest.Files)
        {
            if (!ReplayOwned(baseStore, file)) throw new InvalidDataException("Base file hash replay failed: " + file.RelativePath);
            basePayloadHashReplayCount++;
        }
        // Extra or missing files on disk fail the check; the manifest file is expected even though
        // it does not list itself.
        var actualFiles = Directory.EnumerateFiles(baseStore, "*", SearchOption.AllDirectories)
            .Select(value => Path.GetRelativePath(baseStore, value).Replace('\\', '/'))
            .OrderBy(value => value, StringComparer.Ordinal).ToArray();
        var expectedFiles = manifest.Files.Select(value => value.RelativePath)
            .Append("ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json").OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if (!actualFiles.SequenceEqual(expectedFiles, StringComparer.Ordinal)) throw new InvalidDataException("Base store contains missing or unowned physical files.");
        return basePayloadHashReplayCount;
    }

    /// <summary>
    /// True only when the file exists and both its length and its hash match the record.
    /// </summary>
    private static bool ReplayOwned(string root, ArenaProductionMapPackageStoreFileV01 file)
    {
        var path = OwnedPath(root, file.RelativePath);
        return File.Exists(path) && new FileInfo(path).Length == file.Bytes && Sha256Bytes(File.ReadAllBytes(path)) == file.Sha256;
    }
    private static void CopyOwned(string sourceRoot, string outputRoot, string relativePath)
    {
        var source = OwnedPath(sourceRoot, relativePath);
        var target = OwnedPath(outputRoot, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Overwrite is off, so copying onto an existing target throws.
        File.Copy(source, target, false);
    }
    private static void WriteOwned(string root, string relativePath, byte[] bytes)
    {
        var path = OwnedPath(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
    /// <summary>
    /// Rejects blank, rooted, or dot-segment paths, such as "a//b", "./a" or "../a", then requires
    /// the resolved path to start with the root plus a separator, so the root itself is also
    /// rejected.
    /// </summary>
    private static string OwnedPath(string root, string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized) || normalized.Split('/').Any(value => value is "" or "." or ".."))
            throw new InvalidDataException("Package-store relative path escaped ownership: " + relativePath);
        var fullRoot = Path.GetFullPath(root); var full = Path.GetFullPath(Path.Combine(fullRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("Package-store relative path escaped root: " + relativePath);
        return full;
    }
    /// <summary>
    /// Lowercased so that comparisons with manifest and catalog hashes use a single letter case.
    /// </summary>
    private static string Sha256Bytes(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();

    /// <summary>
    /// Per-package result of the rewrite loop, keyed by relative path; UpgradeCatalogEntry reads
    /// its two hashes.
    /// </summary>
    private sealed record PackageRewrite(
        string PackageSha256, string StoredPackageSha256,
        ArenaNormalizedEncounterEnvironmentProfileV01 Profile, bool Changed,
        long UncompressedBytes, long StoredBytes);
}
