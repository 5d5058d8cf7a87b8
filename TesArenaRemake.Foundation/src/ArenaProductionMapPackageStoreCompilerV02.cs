/*
 * Assembles a production map package store from per-map build results: each direct map gets its
 * own gzip package and manifest, while settlement interiors that share one source MIF are stored
 * once as a template and listed per instance with a materialization descriptor. Both public entry
 * points reduce their catalogs to compact dictionaries and call the private builder. The builder
 * checks that direct and interior IDs exactly partition the combined catalog, selects the highest
 * passing attempt per required map and re-verifies artifact hashes. Everything is written into a
 * staging directory, re-hashed and then renamed to the output path, while memory telemetry goes to
 * a JSON-lines file beside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public static class ArenaProductionMapPackageStoreCompilerV02
{
    /// <summary>
    /// Written into the file manifest and the build result as the producer identity.
    /// </summary>
    public const string CompilerId = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_COMPILER_V02";
    /// <summary>
    /// Schema tag stamped on the returned build result.
    /// </summary>
    public const string BuildResultSchema = "ARENA_PRODUCTION_MAP_PACKAGE_STORE_BUILD_RESULT_V02";
    /// <summary>
    /// Artifact key that every selected map result must list; LoadVerified reads and hashes this
    /// file as the package manifest.
    /// </summary>
    private const string MapManifestFilename = "ARENA_MAP_PACKAGE_MANIFEST_V01.json";

    /// <summary>
    /// Writes no byte-order mark and throws on invalid data instead of substituting replacement
    /// characters, so catalog and telemetry bytes are hashed exactly as produced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Maps snake_case JSON onto the PascalCase records and matches names ignoring case; used for
    /// build results, packages, manifests and both catalogs.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Telemetry lines use snake_case property names.
    /// </summary>
    private static readonly JsonSerializerOptions TelemetryWriteOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// Trimmed world-map source record holding only the identity fields the store build compares;
    /// also deserialized directly from each combined-catalog record.
    /// </summary>
    private sealed record CompactWorldMapSourceRecordV02(
        string MapId,
        string LocationId,
        string MifName,
        string MifSha256,
        string SourceContainer);

    private sealed record CompactWorldMapSourceCatalogV02(
        string Schema,
        string Result,
        string CatalogBuilderId,
        string GlobalBsaSha256,
        int SourceRecordCount,
        int FixedMapCount,
        int TemplateCount,
        int FamilyCount,
        IReadOnlyList<CompactWorldMapSourceRecordV02> Records);

    /// <summary>
    /// Return exit of an interior: level, X/Y cell, asset, transition and destination IDs.
    /// ValidateCompactCompatible requires a template and a target to agree on every field except
    /// TransitionId and DestinationId, which differ per instance.
    /// </summary>
    private sealed record CompactSettlementInteriorReturnBindingV02(
        int LevelIndex,
        int X,
        int Y,
        string SourceAssetId,
        string TransitionId,
        string DestinationId,
        string ActivationMode);

    /// <summary>
    /// One settlement interior instance. Instances with the same SourceMifName share one stored
    /// template package, and the instance with the ordinally lowest InteriorMapId in each group
    /// serves as that template.
    /// </summary>
    private sealed record CompactSettlementInteriorInstanceV02(
        string InteriorMapId,
        string InteriorLocationId,
        string ParentMapId,
        string ParentLocationId,
        string SourceMifName,
        string SourceMifSha256,
        int StartingLevelIndex,
        string EntryArrivalAnchorId,
        CompactSettlementInteriorReturnBindingV02 ReturnBinding);

    /// <summary>
    /// Deserialized straight from the interior-instance catalog file;
    /// LoadCompactSettlementInteriorsBySource cross-checks its count fields against each other and
    /// against the instance list.
    /// </summary>
    private sealed record CompactSettlementInteriorCatalogV02(
        string Schema,
        string Result,
        string CompilerId,
        string GlobalBsaSha256,
        int SettlementPlanCount,
        int MenuSurfaceCount,
        int InteriorEntranceCount,
        int SpecialGateSurfaceCount,
        int SourceNoOpSurfaceCount,
        int InteriorInstanceCount,
        int PalaceInstanceCount,
        int OrdinaryInteriorInstanceCount,
        IReadOnlyList<CompactSettlementInteriorInstanceV02> InteriorInstances);

    /// <summary>
    /// A memory and timing sample taken before the instrumentation file exists; it is kept in a
    /// collection and written out once the builder opens that file.
    /// </summary>
    private sealed record InitializationTelemetrySnapshot(
        string Stage,
        long ElapsedMilliseconds,
        long WorkingSetBytes,
        long PrivateBytes,
        long PagedBytes,
        long HeapBytes);

    /// <summary>
    /// Entry point for catalogs already held in memory. It converts them to compact dictionaries
    /// and delegates; unlike the path-based overload it applies no interior count checks here and
    /// records only the baseline sample, leaving every denominator check to the private builder.
    /// </summary>
    public static ArenaProductionMapPackageStoreBuildResultV01 BuildSharedSettlementInteriors(
        string directResultsRoot,
        ArenaWorldMapSourceCatalogV01 directExpectedCatalog,
        string interiorTemplateResultsRoot,
        ArenaSettlementInteriorInstanceCatalogV01 interiorCatalog,
        ArenaWorldMapSourceCatalogV01 combinedExpectedCatalog,
        string outputRoot)
    {
        var stopwatch = Stopwatch.StartNew();
        var process = Process.GetCurrentProcess();
        directExpectedCatalog?.Validate();
        interiorCatalog?.Validate();
        // Keyed by MapId with ordinal comparison; ToDictionary throws ArgumentException if a map
        // ID repeats.
        var direct = directExpectedCatalog.Records.ToDictionary(
            value => value.MapId,
            ToCompact,
            StringComparer.Ordinal);
        // Groups instances by source MIF name ignoring case, so "A.MIF" and "a.mif" form one
        // group; each group is sorted by InteriorMapId so element 0, later the template, does not
        // depend on input order.
        var interiors = interiorCatalog.InteriorInstances
            .Select(ToCompact)
            .GroupBy(value => value.SourceMifName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(value => value.InteriorMapId, StringComparer.Ordinal).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        var combined = combinedExpectedCatalog.Records.ToDictionary(
            value => value.MapId,
            ToCompact,
            StringComparer.Ordinal);
        // The baseline sample is taken after the dictionaries are built, so their allocations are
        // already included in it.
        var initialization = new[] { CaptureInitializationTelemetry(process, stopwatch, "BASELINE_PROCESS_MEMORY") };
        return BuildSharedSettlementInteriors(
            directResultsRoot,
            direct,
            interiorTemplateResultsRoot,
            interiors,
            combined,
            outputRoot,
            process,
            stopwatch,
            initialization);
    }

    /// <summary>
    /// Entry point that reads the interior-instance catalog and the combined catalog from disk. It
    /// checks the interior counts, then builds the set of map IDs the store must contain, direct
    /// IDs plus every interior instance ID, so the combined catalog loader keeps only those records
    /// and rejects any others.
    /// </summary>
    public static ArenaProductionMapPackageStoreBuildResultV01 BuildSharedSettlementInteriors(
        string directResultsRoot,
        ArenaWorldMapSourceCatalogV01 directExpectedCatalog,
        string interiorTemplateResultsRoot,
        string interiorInstanceCatalogPath,
        string combinedExpectedCatalogPath,
        string outputRoot)
    {
        if (string.IsNullOrWhiteSpace(directResultsRoot)
            || string.IsNullOrWhiteSpace(interiorTemplateResultsRoot)
            || string.IsNullOrWhiteSpace(interiorInstanceCatalogPath)
            || string.IsNullOrWhiteSpace(combinedExpectedCatalogPath)
            || string.IsNullOrWhiteSpace(outputRoot))
        {
            throw new ArgumentException("Direct results, interior-template results, interior-instance catalog, combined catalog, and output roots are required.");
        }

        directExpectedCatalog?.Validate();
        var process = Process.GetCurrentProcess();
        var stopwatch = Stopwatch.StartNew();
        var initialization = new List<InitializationTelemetrySnapshot>
        {
            CaptureInitializationTelemetry(process, stopwatch, "BASELINE_PROCESS_MEMORY")
        };

        var direct = directExpectedCatalog.Records.ToDictionary(
            value => value.MapId,
            ToCompact,
            StringComparer.Ordinal);
        var (interiors, expectedInteriorInstanceCount, interiorSourceGroupCount) = LoadCompactSettlementInteriorsBySource(interiorInstanceCatalogPath);
        // A direct catalog of exactly 257 maps selects the exact expected interior count from
        // ArenaSettlementInteriorInstanceCompilerV01; any other size needs only at least one
        // instance. Because && binds tighter than ||, each condition reads as (expectedShared and
        // exact test) or (not expectedShared and bound test).
        var expectedShared = direct.Count == 257;
        if (expectedShared && expectedInteriorInstanceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedInteriorInstanceCount
            || !expectedShared && expectedInteriorInstanceCount < 1)
        {
            throw new InvalidDataException("Settlement interior-instance catalog payload count changed.");
        }

        // Groups are counted after case-insensitive grouping. Outside the exact case the count
        // must lie between 1 and the expected used-template count: with that count at N, a partial
        // build with 0 or N + 1 groups fails and one with N groups passes.
        if (expectedShared && interiorSourceGroupCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedUsedSourceTemplateCount
            || !expectedShared && (interiorSourceGroupCount < 1 || interiorSourceGroupCount > ArenaSettlementInteriorInstanceCompilerV01.ExpectedUsedSourceTemplateCount))
        {
            throw new InvalidDataException("Settlement interior source-template count changed.");
        }

        // A map ID present both as direct and as interior collapses into one entry here; the
        // private builder then reports it as overlap.
        var requiredMapIds = direct.Keys.ToHashSet(StringComparer.Ordinal);
        foreach (var mapId in interiors.Values.SelectMany(value => value.Select(instance => instance.InteriorMapId)))
        {
            requiredMapIds.Add(mapId);
        }
        initialization.Add(CaptureInitializationTelemetry(process, stopwatch, "AFTER_INTERIOR_CATALOG_PARSE"));
        // Only records in requiredMapIds are kept; a missing or extra record fails inside the
        // loader.
        var combined = LoadCompactCombinedCatalog(combinedExpectedCatalogPath, requiredMapIds);
        initialization.Add(CaptureInitializationTelemetry(process, stopwatch, "AFTER_COMBINED_CATALOG_PARSE"));
        // Taken immediately after the previous sample, with no work in between.
        initialization.Add(CaptureInitializationTelemetry(process, stopwatch, "AFTER_REQUIRED_DICTIONARIES"));

        return BuildSharedSettlementInteriors(
            directResultsRoot,
            direct,
            interiorTemplateResultsRoot,
            interiors,
            combined,
            outputRoot,
            process,
            stopwatch,
            initialization);
    }

    /// <summary>
    /// Shared core of both entry points. In order: path and directory checks, catalog denominator
    /// and identity checks, template choice, result selection, staging writes for direct maps and
    /// then shared templates with their instances, catalog and file-manifest writes, an output
    /// re-hash, and finally a rename from staging to output. Nothing appears at the output path
    /// until that rename.
    /// </summary>
    private static ArenaProductionMapPackageStoreBuildResultV01 BuildSharedSettlementInteriors(
        string directResultsRoot,
        Dictionary<string, CompactWorldMapSourceRecordV02> direct,
        string interiorTemplateResultsRoot,
        Dictionary<string, CompactSettlementInteriorInstanceV02[]> interiorInstancesBySource,
        Dictionary<string, CompactWorldMapSourceRecordV02> combined,
        string outputRoot,
        Process process,
        Stopwatch stopwatch,
        IReadOnlyCollection<InitializationTelemetrySnapshot> initialization)
    {
        // Checked here as well because the in-memory entry point passes its paths through
        // unchecked.
        if (string.IsNullOrWhiteSpace(directResultsRoot)
            || string.IsNullOrWhiteSpace(interiorTemplateResultsRoot)
            || string.IsNullOrWhiteSpace(outputRoot))
        {
            throw new ArgumentException("Direct results, interior-template results, and output roots are required.");
        }

        // All three dictionaries must be non-empty, so an empty direct catalog fails here instead
        // of producing an interior-only store.
        if (direct.Count == 0 || interiorInstancesBySource.Count == 0 || combined.Count == 0)
        {
            throw new InvalidDataException("Settlement shared-settlement-interior catalogs and/or templates are empty.");
        }

        // Roots are made absolute once; the staging, telemetry and output paths are derived from
        // these.
        var resultsRoot = Path.GetFullPath(directResultsRoot);
        var interiorRoot = Path.GetFullPath(interiorTemplateResultsRoot);
        var output = Path.GetFullPath(outputRoot);
        if (!Directory.Exists(resultsRoot)) throw new DirectoryNotFoundException(resultsRoot);
        if (!Directory.Exists(interiorRoot)) throw new DirectoryNotFoundException(interiorRoot);
        // The output must not exist as a file or a directory, so the build never overwrites or
        // merges into an earlier store.
        if (Directory.Exists(output) || File.Exists(output)) throw new IOException("Production package-store output already exists and will not be overwritten: " + output);

        // All interior instance IDs, flattened and sorted; its length becomes the materialized map
        // count in the result.
        var sharedInteriorMapIds = interiorInstancesBySource.Values.SelectMany(value => value).Select(value => value.InteriorMapId).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        var overlap = direct.Keys.Intersect(sharedInteriorMapIds, StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        var missing = direct.Keys.Concat(sharedInteriorMapIds).Except(combined.Keys, StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        var unexpected = combined.Keys.Except(direct.Keys.Concat(sharedInteriorMapIds), StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        // The combined catalog must be exactly the disjoint union of direct and interior IDs. The
        // count test also catches an interior ID repeated across groups: 3 direct and 4 interior
        // IDs with one repeat give 6 distinct combined keys, so missing and unexpected stay empty
        // but 6 differs from 3 + 4 = 7.
        if (overlap.Length != 0 || missing.Length != 0 || unexpected.Length != 0 || combined.Count != direct.Count + sharedInteriorMapIds.Length)
        {
            throw new InvalidDataException($"Shared store catalog denominator mismatch; overlap={string.Join(',', overlap)}; missing={string.Join(',', missing)}; unexpected={string.Join(',', unexpected)}");
        }
        // Direct maps must keep the same location, MIF name and MIF hash in the combined catalog;
        // the MIF name comparison is ordinal here, so a case difference fails.
        foreach (var pair in direct)
        {
            var (mapId, descriptor) = (pair.Key, pair.Value);
            var combinedDescriptor = combined[mapId];
            if (combinedDescriptor.LocationId != descriptor.LocationId
                || combinedDescriptor.MifName != descriptor.MifName
                || combinedDescriptor.MifSha256 != descriptor.MifSha256)
            {
                throw new InvalidDataException("Direct source identity changed in the combined catalog: " + mapId);
            }
        }
        // Interior instances are checked the same way, except that the MIF name comparison ignores
        // case, matching how the instances were grouped.
        foreach (var instance in interiorInstancesBySource.Values.SelectMany(value => value))
        {
            var combinedDescriptor = combined[instance.InteriorMapId];
            if (combinedDescriptor.LocationId != instance.InteriorLocationId
                || !string.Equals(combinedDescriptor.MifName, instance.SourceMifName, StringComparison.OrdinalIgnoreCase)
                || combinedDescriptor.MifSha256 != instance.SourceMifSha256)
            {
                throw new InvalidDataException("Interior source identity changed in the combined catalog: " + instance.InteriorMapId);
            }
        }

        // An empty group would have no element 0 to act as its template.
        if (interiorInstancesBySource.Any(value => value.Value.Length == 0))
            throw new InvalidDataException("Shared settlement source-template instance group is empty.");
        // One template per source group, the instance with the lowest InteriorMapId; only
        // templates need build results and stored package files.
        var expectedInteriorTemplates = interiorInstancesBySource
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => pair.Value[0])
            .ToArray();
        var expectedInteriorSharedTemplateCount = expectedInteriorTemplates.Length;
        // Same rule as the path-based entry point applies, repeated so the in-memory entry point
        // is held to it too.
        if ((direct.Count == 257 && expectedInteriorSharedTemplateCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedUsedSourceTemplateCount)
            || (direct.Count != 257 && (expectedInteriorSharedTemplateCount < 1 || expectedInteriorSharedTemplateCount > ArenaSettlementInteriorInstanceCompilerV01.ExpectedUsedSourceTemplateCount)))
            throw new InvalidDataException("Settlement interior shared-template denominator changed.");

        // Direct results come from directResultsRoot and template results from
        // interiorTemplateResultsRoot. In both, a passing result whose MapId is outside the
        // combined catalog aborts the build, while passing results for allowed but unrequired IDs,
        // such as non-template instances, are ignored.
        var selectedDirect = SelectLatestPassingResults(resultsRoot, direct.Keys, combined.Keys);
        var selectedInterior = SelectLatestPassingResults(interiorRoot, expectedInteriorTemplates.Select(value => value.InteriorMapId), combined.Keys);
        // Every required ID must have a selected result, so a map with no passing attempt fails
        // here before anything is written.
        RequireExactSelection(direct.Keys, selectedDirect, "direct");
        RequireExactSelection(expectedInteriorTemplates.Select(value => value.InteriorMapId), selectedInterior, "interior-template");

        // Staging is a sibling of the output with a random suffix, so the final Directory.Move is
        // a rename within one parent directory.
        var parent = Path.GetDirectoryName(output) ?? throw new InvalidDataException("Package-store output must have a parent directory.");
        Directory.CreateDirectory(parent);
        var staging = output + ".staging-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        Directory.CreateDirectory(Path.Combine(staging, "maps"));
        Directory.CreateDirectory(Path.Combine(staging, "manifests"));
        Directory.CreateDirectory(Path.Combine(staging, "shared", "settlement-interiors"));

        // The telemetry file sits beside the output rather than inside staging, so it is not part
        // of the store and is not listed in the file manifest.
        var instrumentationPath = output + ".build-shared-settlement-interiors-instrumentation-" + Guid.NewGuid().ToString("N") + ".jsonl";
        try
        {
            var catalogEntries = new List<ArenaProductionMapPackageCatalogBuildEntryV01>(combined.Count);
            // Capacity covers two files, package and manifest, per stored package, plus the
            // runtime catalog.
            var files = new List<ArenaProductionMapPackageStoreFileV01>((direct.Count + expectedInteriorSharedTemplateCount) * 2 + 1);
            long uncompressed = 0, stored = 0, manifests = 0;
            var hashReplays = 0;
            // Turns false if any second deterministic gzip encoding differs from the first; it is
            // checked once, after every package is written.
            var compressionReplay = true;
            // Counts catalog entries processed and serves as the telemetry area index: one per
            // direct map, then one per interior instance.
            var buildArea = 0;
            using var instrumentation = new StreamWriter(instrumentationPath, false, StrictUtf8);
            // Replays the samples gathered before this file existed, each as its own flushed JSON
            // line.
            foreach (var snapshot in initialization)
            {
                WriteInitializationTelemetry(instrumentation, snapshot);
            }
            // Two consecutive samples with different stage labels, taken just before the
            // direct-map loop starts.
            WriteInitializationTelemetry(instrumentation, process, stopwatch, "BEFORE_AREA1_HEAP");
            WriteInitializationTelemetry(instrumentation, process, stopwatch, "BEFORE_AREA1_PRIVATE_BYTES");

            // Direct maps go in ordinal MapId order, so the file writes and telemetry sequence do
            // not depend on dictionary order.
            foreach (var mapId in direct.Keys.OrderBy(value => value, StringComparer.Ordinal))
            {
                // LoadVerified re-hashes every artifact of the selected attempt and checks the
                // result against the direct descriptor.
                var source = LoadVerified(selectedDirect[mapId], direct[mapId]);
                hashReplays += source.ArtifactHashReplayCount;
                var gzip = ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(source.PackageUtf8);
                // The package is encoded twice and compared byte for byte, then decoded to confirm
                // the round trip returns the original bytes; a round-trip failure throws at once,
                // a replay mismatch only at the end.
                compressionReplay &= gzip.AsSpan().SequenceEqual(ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(source.PackageUtf8));
                if (!ArenaProductionMapPackageStoreCompilerV01.DecodeGzip(gzip).AsSpan().SequenceEqual(source.PackageUtf8)) throw new InvalidDataException("Deterministic gzip round trip failed: " + mapId);
                // Paths use forward slashes; OwnedOutputPath rejects a map ID that would create
                // empty, "." or ".." segments or resolve outside staging.
                var storedRelative = "maps/" + mapId + ".json.gz";
                var manifestRelative = "manifests/" + mapId + ".json";
                WriteOwned(staging, storedRelative, gzip);
                WriteOwned(staging, manifestRelative, source.ManifestUtf8);
                var storedSha = Sha256Bytes(gzip);
                var manifestSha = Sha256Bytes(source.ManifestUtf8);
                files.Add(new ArenaProductionMapPackageStoreFileV01(storedRelative, gzip.Length, storedSha, "COMPRESSED_NORMALIZED_MAP"));
                files.Add(new ArenaProductionMapPackageStoreFileV01(manifestRelative, source.ManifestUtf8.Length, manifestSha, "MAP_PACKAGE_MANIFEST"));
                uncompressed += source.PackageUtf8.Length;
                stored += gzip.Length;
                manifests += source.ManifestUtf8.Length;
                // Direct entries carry their own package and manifest hashes, level IDs in package
                // order, arrival anchors sorted ordinally, and no materialization block.
                catalogEntries.Add(new ArenaProductionMapPackageCatalogBuildEntryV01(
                    mapId,
                    source.Descriptor.LocationId,
                    storedRelative,
                    manifestRelative,
                    "GZIP_UTF8",
                    source.PackageSha256,
                    storedSha,
                    manifestSha,
                    source.Package.Levels.Select(value => value.LevelId).ToArray(),
                    source.Package.PlayerStartAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                    null));
                ++buildArea;
                WriteBuildTelemetry(
                    instrumentation,
                    process,
                    stopwatch,
                    buildArea,
                    mapId,
                    files.Count,
                    uncompressed,
                    stored,
                    manifests);
            }

            // Shared templates in ordinal source-MIF order. Each is loaded, checked against its
            // expected source, probed with a different target, stored once under shared/, and then
            // yields one catalog entry per instance in its group.
            foreach (var expected in expectedInteriorTemplates)
            {
                // Templates are checked against their combined-catalog record, since the direct
                // dictionary holds no interior IDs.
                var source = LoadVerified(selectedInterior[expected.InteriorMapId], combined[expected.InteriorMapId]);
                hashReplays += source.ArtifactHashReplayCount;
                // The primary source ID must equal the container-qualified MIF name: for
                // GLOBAL.BSA the archive path, "#" and the MIF name; for LOOSE the MIF name under
                // the root; any other container fails.
                var sourceContainerIdentity = source.Descriptor.SourceContainer switch
                {
                    "GLOBAL.BSA" => "ARENA_ORIGINAL/GLOBAL.BSA#" + expected.SourceMifName,
                    "LOOSE" => "ARENA_ORIGINAL/" + expected.SourceMifName,
                    _ => throw new InvalidDataException("Settlement interior template has an unsupported source container: " + source.Descriptor.SourceContainer + ":" + expected.InteriorMapId),
                };
                // Exactly one manifest source record may have role PRIMARY_MAP; its ID and hash
                // tie the template to the expected MIF.
                var selectedPrimarySources = source.Manifest.SourceRecords.Where(value => value.Role == "PRIMARY_MAP").ToArray();
                if (selectedPrimarySources.Length != 1)
                    throw new InvalidDataException("Selected settlement interior template does not own exactly one primary source: " + expected.InteriorMapId);
                var selectedPrimarySource = selectedPrimarySources[0];
                if (source.Package.Identity.MapId != expected.InteriorMapId
                    || source.Manifest.LocationId != expected.InteriorLocationId
                    || !selectedPrimarySource.SourceId.Equals(sourceContainerIdentity, StringComparison.OrdinalIgnoreCase)
                    || selectedPrimarySource.Sha256 != expected.SourceMifSha256)
                    throw new InvalidDataException("Selected settlement interior template has the wrong source identity: " + expected.InteriorMapId);

                var templateLevelIds = source.Package.Levels.Select(value => value.LevelId).ToArray();
                var templateAnchorIds = source.Package.PlayerStartAnchors.Select(value => value.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray();
                // Materializing the template onto itself must reproduce the stored package and
                // manifest hashes exactly, so the materializer changes nothing when template and
                // target are the same.
                var metadata = ArenaSettlementInteriorPackageMaterializerV01.MaterializeMetadata(
                    source.PackageUtf8,
                    source.ManifestUtf8,
                    source.Package,
                    source.Manifest,
                    Describe(expected, expected, selectedPrimarySource.SourceId));
                if (!metadata.PackageSha256.Equals(source.PackageSha256, StringComparison.Ordinal) ||
                    !metadata.ManifestSha256.Equals(source.ManifestSha256, StringComparison.Ordinal))
                    throw new InvalidDataException("Shared settlement template does not self-materialize byte-identically: " + expected.InteriorMapId);

                if (!interiorInstancesBySource.TryGetValue(expected.SourceMifName, out var sourceGroupInstances))
                    throw new InvalidDataException("Shared settlement template has no stable instances: " + expected.SourceMifName);
                // A probe target that differs from the template: the last, ordinally highest,
                // instance when the group has several, otherwise a synthetic instance from
                // CreateBoundedCrossIdentityProbe. Map IDs are unique and the template is element
                // 0, so the last element of a multi-instance group is never the template.
                var probeInstance = sourceGroupInstances.Length == 1
                    ? CreateBoundedCrossIdentityProbe(expected)
                    : sourceGroupInstances[^1];
                var boundedCrossMetadata = ArenaSettlementInteriorPackageMaterializerV01.MaterializeMetadata(
                    source.PackageUtf8,
                    source.ManifestUtf8,
                    source.Package,
                    source.Manifest,
                    Describe(expected, probeInstance, selectedPrimarySource.SourceId));
                // The probe must yield the target's entry arrival anchor, as many level and
                // arrival IDs as the template, and package and manifest hashes that both differ
                // from the template's, showing that materialization rewrites identity.
                if (!boundedCrossMetadata.ArrivalAnchorIds.Contains(probeInstance.EntryArrivalAnchorId, StringComparer.Ordinal)
                    || templateLevelIds.Length != boundedCrossMetadata.LevelIds.Count
                    || templateAnchorIds.Length != boundedCrossMetadata.ArrivalAnchorIds.Count
                    || boundedCrossMetadata.PackageSha256.Equals(source.PackageSha256, StringComparison.Ordinal)
                    || boundedCrossMetadata.ManifestSha256.Equals(source.ManifestSha256, StringComparison.Ordinal))
                    throw new InvalidDataException("Shared settlement cross-instance probe failed: " + probeInstance.InteriorMapId);

                // Only the template bytes are compressed and stored; every instance of the group
                // reuses this one file.
                var gzip = ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(source.PackageUtf8);
                compressionReplay &= gzip.AsSpan().SequenceEqual(
                    ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(source.PackageUtf8));
                if (!ArenaProductionMapPackageStoreCompilerV01.DecodeGzip(gzip).AsSpan().SequenceEqual(
                    source.PackageUtf8))
                    throw new InvalidDataException("Shared template gzip round trip failed: " + expected.InteriorMapId);

                // Shared file names come from the MIF name and hash, so two groups with the same
                // stem and hash prefix would collide and WriteOwned would throw.
                var sharedStem = SharedStem(expected.SourceMifName, expected.SourceMifSha256);
                var sharedRelative = "shared/settlement-interiors/" + sharedStem + ".json.gz";
                var sharedManifestRelative = "shared/settlement-interiors/" + sharedStem + ".manifest.json";
                WriteOwned(staging, sharedRelative, gzip);
                WriteOwned(staging, sharedManifestRelative, source.ManifestUtf8);
                var storedSha = Sha256Bytes(gzip);
                var manifestSha = Sha256Bytes(source.ManifestUtf8);
                files.Add(new ArenaProductionMapPackageStoreFileV01(sharedRelative, gzip.Length, storedSha, "SHARED_SETTLEMENT_INTERIOR_TEMPLATE_MAP"));
                files.Add(new ArenaProductionMapPackageStoreFileV01(sharedManifestRelative, source.ManifestUtf8.Length, manifestSha, "SHARED_SETTLEMENT_INTERIOR_TEMPLATE_MANIFEST"));
                uncompressed += source.PackageUtf8.Length;
                stored += gzip.Length;
                manifests += source.ManifestUtf8.Length;

                // Each instance gets a catalog entry pointing at the shared files. Its own package
                // and manifest hash fields are empty; the materialization block carries the
                // template package hash, the shared manifest hash and the instance descriptor.
                foreach (var instance in sourceGroupInstances)
                {
                    var descriptor = Describe(expected, instance, selectedPrimarySource.SourceId);
                    // Level and arrival IDs are re-prefixed from the template map ID to the
                    // instance map ID, and the instance's entry anchor must be among the projected
                    // arrivals.
                    var projectedLevels = ProjectOwnedIds(templateLevelIds, expected.InteriorMapId, instance.InteriorMapId);
                    var projectedArrivals = ProjectOwnedIds(templateAnchorIds, expected.InteriorMapId, instance.InteriorMapId);
                    if (Array.IndexOf(projectedArrivals, instance.EntryArrivalAnchorId) < 0)
                        throw new InvalidDataException("Materialized target entry anchor is absent: " + instance.InteriorMapId);
                    catalogEntries.Add(new ArenaProductionMapPackageCatalogBuildEntryV01(
                        instance.InteriorMapId,
                        instance.InteriorLocationId,
                        sharedRelative,
                        sharedManifestRelative,
                        "GZIP_UTF8",
                        "",
                        storedSha,
                        "",
                        projectedLevels,
                        projectedArrivals,
                        new ArenaProductionMapPackageMaterializationBuildV01("SETTLEMENT_INTERIOR_INSTANCE_V01", source.PackageSha256, manifestSha, descriptor)));
                    ++buildArea;
                    WriteBuildTelemetry(
                        instrumentation,
                        process,
                        stopwatch,
                        buildArea,
                        instance.InteriorMapId,
                        files.Count,
                        uncompressed,
                        stored,
                        manifests);
                }
            }

            // Closes the telemetry file before the final catalog work, so a failure after this
            // point still leaves every sample on disk.
            instrumentation.Flush();
            instrumentation.Dispose();
            // The two loops add entries in different orders; sorting by MapId makes the catalog
            // order independent of that.
            var entries = catalogEntries.OrderBy(value => value.MapId, StringComparer.Ordinal).ToArray();
            // Entries must match the combined catalog ID for ID: same count, no duplicates, and
            // the same ordinally sorted sequence.
            if (entries.Length != combined.Count || entries.Select(value => value.MapId).Distinct(StringComparer.Ordinal).Count() != combined.Count || !entries.Select(value => value.MapId).SequenceEqual(combined.Keys.OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal))
                throw new InvalidDataException("Shared package-store entries do not cover the exact combined denominator.");
            if (!compressionReplay) throw new InvalidDataException("Deterministic package compression replay did not match.");
            // The runtime catalog is written after all payloads and serialized canonically, so its
            // bytes and hash are repeatable.
            var catalogBuild = new ArenaProductionMapPackageCatalogBuildV01("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01", "ARENA_MAP_PACKAGE_COMPILER_V02", "CLASSIC_ORIGINAL", entries);
            var catalogJson = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(catalogBuild);
            var catalogBytes = StrictUtf8.GetBytes(catalogJson);
            File.WriteAllBytes(Path.Combine(staging, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json"), catalogBytes);
            files.Add(new ArenaProductionMapPackageStoreFileV01("ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json", catalogBytes.Length, Sha256Bytes(catalogBytes), "RUNTIME_CATALOG"));
            // The file manifest lists every stored file, the catalog included, sorted by path, but
            // not itself; its byte total sums those entries.
            var fileRecords = files.OrderBy(value => value.RelativePath, StringComparer.Ordinal).ToArray();
            var fileJson = ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(new ArenaProductionMapPackageStoreFileManifestV01("ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01", "PASS", CompilerId, fileRecords.Length, fileRecords.Sum(value => value.Bytes), fileRecords));
            var fileBytes = StrictUtf8.GetBytes(fileJson);
            File.WriteAllBytes(Path.Combine(staging, "ARENA_PRODUCTION_MAP_PACKAGE_STORE_FILE_MANIFEST_V01.json"), fileBytes);
            // Re-reads every listed file from staging and checks existence, length and lowercase
            // SHA-256 before publishing.
            var outputReplay = fileRecords.All(value =>
            {
                var path = OwnedOutputPath(staging, value.RelativePath);
                return File.Exists(path) && new FileInfo(path).Length == value.Bytes && Hashing.Sha256FileLower(path) == value.Sha256;
            });
            if (!outputReplay) throw new InvalidDataException("Shared package-store output hash replay failed.");
            // Publishes the store with a single rename; before this line the output path does not
            // exist.
            Directory.Move(staging, output);
            // The output file count adds one for the file manifest, which fileRecords does not
            // include. Stored package identities are direct maps plus shared templates, while the
            // materialized count is every interior instance.
            return new ArenaProductionMapPackageStoreBuildResultV01(BuildResultSchema, "PASS", CompilerId, "ARENA_MAP_PACKAGE_COMPILER_V02", "CLASSIC_ORIGINAL", combined.Count, entries.Length, hashReplays, fileRecords.Length + 1, uncompressed, stored, manifests, Sha256Bytes(catalogBytes), Sha256Bytes(fileBytes), compressionReplay, outputReplay, output)
            {
                DirectMapCount = direct.Count,
                MaterializedMapCount = sharedInteriorMapIds.Length,
                StoredPackageIdentityCount = direct.Count + expectedInteriorTemplates.Length,
            };
        }
        catch (Exception caught)
        {
            // Any failure inside the try is rethrown as InvalidDataException naming the staging
            // directory, which is left on disk with its partial files; failures before the try are
            // not wrapped.
            throw new InvalidDataException("Shared production package-store build failed: " + caught.GetType().Name + ":" + caught.Message + "; retained staging directory: " + Path.Combine(parent ?? string.Empty, Path.GetFileName(staging)), caught);
        }
    }

    /// <summary>
    /// Result of LoadVerified: decoded package bytes and parsed package, manifest bytes and parsed
    /// manifest, their lowercase hashes, and how many artifact hashes were replayed.
    /// </summary>
    private sealed record VerifiedPackageSource(
        CompactWorldMapSourceRecordV02 Descriptor,
        ArenaNormalizedMapPackage Package,
        ArenaMapPackageManifestV01 Manifest,
        byte[] PackageUtf8,
        byte[] ManifestUtf8,
        string PackageSha256,
        string ManifestSha256,
        int ArtifactHashReplayCount);

    /// <summary>
    /// Adapter for full catalog records that converts to the compact form first.
    /// </summary>
    private static VerifiedPackageSource LoadVerified(KeyValuePair<string, ArenaMapBuildResultV01> selected, ArenaWorldMapSourceRecordV01 descriptor)
        => LoadVerified(selected, ToCompact(descriptor));

    /// <summary>
    /// Accepts a selected build result only if it matches the descriptor's map and location, comes
    /// from ARENA_MAP_PACKAGE_COMPILER_V02, passed, and reports both hash replay and dual-export
    /// byte match. It then re-hashes every listed artifact, decodes the single normalized package
    /// artifact, checks its hash against the result, and parses and cross-checks package and
    /// manifest identities.
    /// </summary>
    private static VerifiedPackageSource LoadVerified(KeyValuePair<string, ArenaMapBuildResultV01> selected, CompactWorldMapSourceRecordV02 descriptor)
    {
        var result = selected.Value;
        if (result.MapId != descriptor.MapId || result.LocationId != descriptor.LocationId || result.CompilerId != "ARENA_MAP_PACKAGE_COMPILER_V02" || result.Result != "PASS" || !result.HashReplay || !result.DualExportByteMatch) throw new InvalidDataException("Selected map result is not an accepted immutable package: " + descriptor.MapId);
        if (!Directory.Exists(result.ArtifactDirectory)) throw new DirectoryNotFoundException(result.ArtifactDirectory);
        var replay = 0;
        // Every artifact hash is replayed in ordinal key order, not only the two files used below;
        // the count feeds the build result.
        foreach (var artifact in result.ArtifactHashes.OrderBy(value => value.Key, StringComparer.Ordinal))
        {
            var file = OwnedArtifactPath(result.ArtifactDirectory, artifact.Key);
            if (!File.Exists(file) || Hashing.Sha256FileLower(file) != artifact.Value) throw new InvalidDataException("Map artifact hash replay failed: " + descriptor.MapId + ":" + artifact.Key);
            ++replay;
        }
        // Exactly one artifact name may contain _NORMALIZED_MAP_ without _SCHEMA_; Single throws
        // if there are none or several.
        var packageFile = result.ArtifactHashes.Keys.Single(value => value.Contains("_NORMALIZED_MAP_", StringComparison.Ordinal) && !value.Contains("_SCHEMA_", StringComparison.Ordinal));
        if (!result.ArtifactHashes.ContainsKey(MapManifestFilename)) throw new InvalidDataException("Map package manifest is absent from artifact authority: " + descriptor.MapId);
        var packageFileBytes = File.ReadAllBytes(OwnedArtifactPath(result.ArtifactDirectory, packageFile));
        // The V01 decoder turns the artifact file into canonical package bytes, and the hash below
        // is taken over those decoded bytes rather than the file bytes.
        var packageBytes = ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(packageFile, packageFileBytes, result.PackageBytes);
        var manifestFile = OwnedArtifactPath(result.ArtifactDirectory, MapManifestFilename);
        var manifestBytes = File.ReadAllBytes(manifestFile);
        var packageSha = Sha256Bytes(packageBytes);
        var manifestSha = Hashing.Sha256FileLower(manifestFile);
        if (packageSha != result.PackageSha256) throw new InvalidDataException("Normalized package content hash does not match its result: " + descriptor.MapId);
        var package = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(packageBytes, ReadOptions) ?? throw new InvalidDataException("Normalized package is null: " + descriptor.MapId);
        ArenaMapPackageManifestV01 manifest;
        using (var stream = File.OpenRead(manifestFile)) manifest = JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(stream, ReadOptions) ?? throw new InvalidDataException("Map manifest is null: " + descriptor.MapId);
        // The package must have at least one level and one player start anchor, which the catalog
        // entries list.
        if (package.Identity.MapId != descriptor.MapId || manifest.MapId != descriptor.MapId || manifest.LocationId != descriptor.LocationId || package.Levels.Count == 0 || package.PlayerStartAnchors.Count == 0) throw new InvalidDataException("Package/manifest/catalog identity mismatch: " + descriptor.MapId);
        return new VerifiedPackageSource(descriptor, package, manifest, packageBytes, manifestBytes, packageSha, manifestSha, replay);
    }

    /// <summary>
    /// Scans top-level .json result files in ordinal name order and keeps, per required map, the
    /// passing result with the highest attempt number. Non-PASS results are skipped, passing
    /// results for IDs outside allowedMapIds throw, and those for allowed but unrequired IDs are
    /// ignored.
    /// </summary>
    private static Dictionary<string, KeyValuePair<string, ArenaMapBuildResultV01>> SelectLatestPassingResults(string resultsRoot, IEnumerable<string> requiredMapIds, IEnumerable<string> allowedMapIds)
    {
        var required = requiredMapIds.ToHashSet(StringComparer.Ordinal);
        var allowed = allowedMapIds.ToHashSet(StringComparer.Ordinal);
        var selected = new Dictionary<string, KeyValuePair<string, ArenaMapBuildResultV01>>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(resultsRoot, "*.json", SearchOption.TopDirectoryOnly).OrderBy(value => value, StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(file);
            var result = JsonSerializer.Deserialize<ArenaMapBuildResultV01>(stream, ReadOptions) ?? throw new InvalidDataException("Map build result is null: " + file);
            if (result.Result != "PASS") continue;
            if (!allowed.Contains(result.MapId)) throw new InvalidDataException("Unexpected PASS result in selected store input: " + result.MapId);
            if (!required.Contains(result.MapId)) continue;
            // A result file must be named <MapId>--<AttemptId>.json, so its name and contents
            // agree on the attempt.
            var expectedResultStem = result.MapId + "--" + result.AttemptId;
            if (Path.GetFileNameWithoutExtension(file) != expectedResultStem) throw new InvalidDataException("Map result filename does not match immutable attempt identity: " + file);
            // The higher attempt number wins even when its name sorts earlier: attempt-10 replaces
            // attempt-2 although "attempt-10" sorts before "attempt-2". With equal numbers, such
            // as attempt-2 and attempt-02, the ordinally greater path wins.
            if (!selected.TryGetValue(result.MapId, out var existing) || IsAttemptLater(result.AttemptId, existing.Value.AttemptId) ||
                (AttemptNumber(result.AttemptId) == AttemptNumber(existing.Value.AttemptId) && string.Compare(file, existing.Key, StringComparison.Ordinal) > 0))
                selected[result.MapId] = new(file, result);
        }
        return selected;
    }

    private static bool IsAttemptLater(string attemptA, string attemptB)
    {
        return AttemptNumber(attemptA) > AttemptNumber(attemptB);
    }

    /// <summary>
    /// Fails unless the selected IDs equal the expected IDs, listing both the missing and the
    /// unexpected ones.
    /// </summary>
    private static void RequireExactSelection(IEnumerable<string> expectedMapIds, IReadOnlyDictionary<string, KeyValuePair<string, ArenaMapBuildResultV01>> selected, string role)
    {
        var expected = expectedMapIds.OrderBy(value => value, StringComparer.Ordinal).ToArray();
        var missing = expected.Except(selected.Keys, StringComparer.Ordinal).ToArray();
        var unexpected = selected.Keys.Except(expected, StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if (missing.Length != 0 || unexpected.Length != 0) throw new InvalidDataException($"Shared store {role} result denominator mismatch; missing={string.Join(',', missing)}; unexpected={string.Join(',', unexpected)}");
    }

    /// <summary>
    /// Copies only the identity fields the store build compares.
    /// </summary>
    private static CompactWorldMapSourceRecordV02 ToCompact(ArenaWorldMapSourceRecordV01 source) =>
        new(
            source.MapId,
            source.LocationId,
            source.MifName,
            source.MifSha256,
            source.SourceContainer);

    private static CompactSettlementInteriorInstanceV02 ToCompact(ArenaSettlementInteriorInstanceV01 instance) =>
        new(
            instance.InteriorMapId,
            instance.InteriorLocationId,
            instance.ParentMapId,
            instance.ParentLocationId,
            instance.SourceMifName,
            instance.SourceMifSha256,
            instance.StartingLevelIndex,
            instance.EntryArrivalAnchorId,
            new CompactSettlementInteriorReturnBindingV02(
                instance.ReturnBinding.LevelIndex,
                instance.ReturnBinding.X,
                instance.ReturnBinding.Y,
                instance.ReturnBinding.SourceAssetId,
                instance.ReturnBinding.TransitionId,
                instance.ReturnBinding.DestinationId,
                instance.ReturnBinding.ActivationMode));

    /// <summary>
    /// Loads the interior-instance catalog, checks its header and count arithmetic, validates each
    /// instance, and groups instances by source MIF name ignoring case. Returns the groups sorted
    /// by InteriorMapId, the total instance count and the group count.
    /// </summary>
    private static (Dictionary<string, CompactSettlementInteriorInstanceV02[]> InstancesBySource, int InstanceCount, int SourceGroupCount) LoadCompactSettlementInteriorsBySource(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Settlement interior catalog is missing: " + path, path);

        using var stream = File.OpenRead(path);
        var catalog = JsonSerializer.Deserialize<CompactSettlementInteriorCatalogV02>(stream, ReadOptions) ?? throw new InvalidDataException("Settlement interior catalog is null: " + path);
        if (catalog.Schema != "ARENA_SETTLEMENT_INTERIOR_INSTANCE_CATALOG_V01" || catalog.Result != "PASS" || catalog.CompilerId != "ARENA_SETTLEMENT_INTERIOR_INSTANCE_COMPILER_V01")
            throw new InvalidDataException("Settlement interior catalog identity is invalid: " + path);
        // A plan count of exactly 257 marks a full-world catalog, which must also match every
        // expected count; smaller catalogs need only consistent sums. For example, 10 menu
        // surfaces pass only if entrances, special gates and no-op surfaces add up to 10.
        var fullWorld = catalog.SettlementPlanCount == 257;
        if (catalog.SettlementPlanCount < 1 || catalog.SettlementPlanCount > 257 || catalog.MenuSurfaceCount != catalog.InteriorEntranceCount + catalog.SpecialGateSurfaceCount + catalog.SourceNoOpSurfaceCount
            || catalog.InteriorInstanceCount != catalog.PalaceInstanceCount + catalog.OrdinaryInteriorInstanceCount
            || fullWorld && (catalog.MenuSurfaceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedMenuSurfaceCount || catalog.InteriorEntranceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedInteriorEntranceCount || catalog.SpecialGateSurfaceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedSpecialGateSurfaceCount || catalog.SourceNoOpSurfaceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedSourceNoOpSurfaceCount || catalog.InteriorInstanceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedInteriorInstanceCount || catalog.PalaceInstanceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedPalaceInstanceCount || catalog.OrdinaryInteriorInstanceCount != ArenaSettlementInteriorInstanceCompilerV01.ExpectedOrdinaryInteriorInstanceCount))
            throw new InvalidDataException("Settlement interior catalog identity is invalid: " + path);
        if (catalog.InteriorInstanceCount != catalog.InteriorInstances.Count)
            throw new InvalidDataException("Settlement interior catalog count mismatch: " + path);
        // The number of distinct parent maps among the instances must equal the settlement plan
        // count.
        if (catalog.InteriorInstances.Select(value => value.ParentMapId).Distinct(StringComparer.Ordinal).Count() != catalog.SettlementPlanCount)
            throw new InvalidDataException("Settlement interior catalog parent-map scope is invalid: " + path);

        var bySource = new Dictionary<string, List<CompactSettlementInteriorInstanceV02>>(StringComparer.OrdinalIgnoreCase);
        var mapIds = new HashSet<string>(StringComparer.Ordinal);
        var locationIds = new HashSet<string>(StringComparer.Ordinal);
        var returnTransitionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var instance in catalog.InteriorInstances)
        {
            // Each source hash must be exactly 64 hex characters, of either case.
            if (string.IsNullOrWhiteSpace(instance.SourceMifName)
                || string.IsNullOrWhiteSpace(instance.SourceMifSha256)
                || instance.SourceMifSha256.Length != 64
                || instance.SourceMifSha256.Any(value => !Uri.IsHexDigit(value)))
                throw new InvalidDataException("Settlement interior instance source identity is invalid: " + instance.InteriorMapId);

            // Map, location and return-transition IDs must each be non-blank and unique across the
            // whole catalog.
            if (string.IsNullOrWhiteSpace(instance.InteriorMapId) || !mapIds.Add(instance.InteriorMapId))
                throw new InvalidDataException("Settlement interior map identity is duplicate or invalid: " + instance.InteriorMapId);
            if (string.IsNullOrWhiteSpace(instance.InteriorLocationId) || !locationIds.Add(instance.InteriorLocationId))
                throw new InvalidDataException("Settlement interior location identity is duplicate or invalid: " + instance.InteriorMapId);
            if (string.IsNullOrWhiteSpace(instance.ReturnBinding.TransitionId) || !returnTransitionIds.Add(instance.ReturnBinding.TransitionId))
                throw new InvalidDataException("Settlement interior return transition is duplicate or invalid: " + instance.InteriorMapId);

            bySource.TryAdd(instance.SourceMifName, new List<CompactSettlementInteriorInstanceV02>());
            bySource[instance.SourceMifName].Add(instance);
        }

        // Groups become arrays sorted by InteriorMapId ordinally; element 0 later serves as the
        // template.
        var immutable = bySource
            .OrderBy(value => value.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value.OrderBy(value => value.InteriorMapId, StringComparer.Ordinal).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        // The group count uses case-insensitive names, so MIF names differing only in case count
        // once.
        return (immutable, catalog.InteriorInstances.Count, bySource.Count);
    }

    /// <summary>
    /// Reads the combined catalog with a forward-only Utf8JsonReader, deserializing one record at a
    /// time and keeping only required map IDs. Header properties may come in any order because they
    /// are checked after the whole object is read; unknown properties are skipped and JSON comments
    /// are allowed.
    /// </summary>
    private static Dictionary<string, CompactWorldMapSourceRecordV02> LoadCompactCombinedCatalog(
        string path,
        IReadOnlySet<string> requiredMapIds)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Combined expected catalog is missing: " + path, path);

        var bytes = File.ReadAllBytes(path);
        if (bytes.Length == 0)
            throw new InvalidDataException("Combined expected catalog is empty: " + path);

        var reader = new Utf8JsonReader(
            bytes,
            new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip });
        var schema = "";
        var result = "";
        var builderId = "";
        var globalBsaSha256 = "";
        var expectedCount = 0;
        var parsedSourceRecordCount = false;
        var seenRecords = 0;
        var combined = new Dictionary<string, CompactWorldMapSourceRecordV02>(
            Math.Max(273, requiredMapIds.Count),
            StringComparer.Ordinal);
        var required = requiredMapIds.ToHashSet(StringComparer.Ordinal);
        var found = 0;
        // Set when a record outside the required set appears; the load fails only after the whole
        // object is read.
        var seenExtra = false;

        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new InvalidDataException("Combined catalog must be a JSON object: " + path);

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) break;
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new InvalidDataException("Malformed combined catalog JSON: " + path);

            var propertyName = reader.GetString() ?? "";
            if (!reader.Read())
                throw new InvalidDataException("Malformed combined catalog JSON: " + path);

            // A copy of the reader struct for reading scalar values; the records case and
            // SkipNestedValue advance the original reader instead.
            var valueReader = reader;
            switch (propertyName)
            {
                case "schema":
                    schema = valueReader.TokenType == JsonTokenType.Null
                        ? ""
                        : valueReader.GetString() ?? "";
                    break;
                case "result":
                    result = valueReader.TokenType == JsonTokenType.Null
                        ? ""
                        : valueReader.GetString() ?? "";
                    break;
                case "catalog_builder_id":
                    builderId = valueReader.TokenType == JsonTokenType.Null
                        ? ""
                        : valueReader.GetString() ?? "";
                    break;
                case "global_bsa_sha256":
                    globalBsaSha256 = valueReader.TokenType == JsonTokenType.Null
                        ? ""
                        : valueReader.GetString() ?? "";
                    break;
                case "source_record_count":
                    // The count must be a JSON number that fits in an int.
                    if (valueReader.TokenType != JsonTokenType.Number || !valueReader.TryGetInt32(out expectedCount))
                        throw new InvalidDataException("Combined catalog count is invalid: " + path);
                    parsedSourceRecordCount = true;
                    break;
                case "records":
                    if (valueReader.TokenType != JsonTokenType.StartArray)
                        throw new InvalidDataException("Combined catalog records must be an array: " + path);

                    // Records are read from the main reader; each Deserialize call consumes one
                    // whole object and leaves the reader on its closing brace, so the next Read
                    // reaches the next record or the array end.
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonTokenType.EndArray) break;
                        if (reader.TokenType != JsonTokenType.StartObject)
                            throw new InvalidDataException("Combined catalog record must be an object: " + path);

                        var descriptor = JsonSerializer.Deserialize<CompactWorldMapSourceRecordV02>(
                            ref reader,
                            ReadOptions) ?? throw new InvalidDataException("Combined record is null: " + path);
                        // Only blank map IDs are rejected here; every record, kept or not, counts
                        // toward seenRecords.
                        if (!IsMapId(descriptor.MapId))
                            throw new InvalidDataException("Combined catalog record identity is invalid: " + path);
                        ++seenRecords;

                        if (required.Contains(descriptor.MapId))
                        {
                            // A required ID appearing twice fails, while a repeated ID outside the
                            // required set is only marked as extra.
                            if (!combined.TryAdd(descriptor.MapId, descriptor))
                                throw new InvalidDataException("Combined catalog contains duplicate map identity: " + descriptor.MapId);
                            ++found;
                        }
                        else
                        {
                            seenExtra = true;
                        }
                    }
                    break;
                default:
                    SkipNestedValue(ref reader, path);
                    break;
            }
        }

        // Checks run in this order: count present, schema, result, header, declared count against
        // records seen, missing required IDs, extra records, final totals. For example,
        // source_record_count 5 with 5 records, 4 of them required, passes the count check and
        // then fails on the extra record.
        if (!parsedSourceRecordCount)
            throw new InvalidDataException("Combined catalog is missing source_record_count: " + path);
        if (schema != "ARENA_WORLD_MAP_SOURCE_CATALOG_V01")
            throw new InvalidDataException("Combined catalog schema is invalid: " + path);
        if (result != "PASS")
            throw new InvalidDataException("Combined catalog result is invalid: " + path);
        // The builder ID must be non-empty and the archive hash exactly 64 characters long; its
        // characters are not checked.
        if (builderId.Length == 0 || globalBsaSha256.Length != 64)
            throw new InvalidDataException("Combined catalog header is invalid: " + path);
        if (expectedCount != seenRecords)
            throw new InvalidDataException("Combined catalog count mismatch: " + path);

        var missing = required.Where(value => !combined.ContainsKey(value))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        if (missing.Length != 0)
            throw new InvalidDataException(
                "Combined catalog is missing required shared-settlement identities: " + string.Join(',', missing));
        if (seenExtra)
            throw new InvalidDataException("Combined catalog contains unexpected entries not in this store build: " + path);
        if (combined.Count != required.Count || found != required.Count)
            throw new InvalidDataException("Combined catalog selector did not preserve denominator: " + path);

        return combined;
    }

    /// <summary>
    /// Rejects only null, empty and whitespace IDs.
    /// </summary>
    private static bool IsMapId(string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Refreshes the process so its memory counters are current; GC.GetTotalMemory(false) reports
    /// the managed heap without forcing a collection.
    /// </summary>
    private static InitializationTelemetrySnapshot CaptureInitializationTelemetry(
        Process process,
        Stopwatch stopwatch,
        string stage)
    {
        process.Refresh();
        return new InitializationTelemetrySnapshot(
            stage,
            stopwatch.ElapsedMilliseconds,
            process.WorkingSet64,
            process.PrivateMemorySize64,
            process.PagedMemorySize64,
            GC.GetTotalMemory(false));
    }

    /// <summary>
    /// Flushes after each line so the file holds every sample written before a failure.
    /// </summary>
    private static void WriteInitializationTelemetry(
        StreamWriter instrumentation,
        InitializationTelemetrySnapshot snapshot)
    {
        instrumentation.WriteLine(JsonSerializer.Serialize(snapshot, TelemetryWriteOptions));
        instrumentation.Flush();
    }

    private static void WriteInitializationTelemetry(
        StreamWriter instrumentation,
        Process process,
        Stopwatch stopwatch,
        string stage)
    {
        WriteInitializationTelemetry(instrumentation, CaptureInitializationTelemetry(process, stopwatch, stage));
    }

    /// <summary>
    /// Skips the value the reader is on. A scalar needs nothing because the caller already read it;
    /// an object or array is read to its matching end token by tracking depth. For example,
    /// [1,{"a":[2]}] moves depth through 1, 2, 3, 2, 1, 0 and stops on the outer ].
    /// </summary>
    private static void SkipNestedValue(ref Utf8JsonReader reader, string path)
    {
        var depth = reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray ? 1 : 0;
        while (depth > 0)
        {
            if (!reader.Read())
                throw new InvalidDataException("Malformed combined catalog JSON: " + path);
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    ++depth;
                    break;
                case JsonTokenType.EndObject:
                case JsonTokenType.EndArray:
                    --depth;
                    break;
            }
        }
    }

    /// <summary>
    /// Builds the descriptor for materializing the template as the target after checking they are
    /// compatible; it pairs the template identity with the target identity, source MIF, primary
    /// source ID, starting level, entry anchor, and return transition and destination.
    /// </summary>
    private static ArenaSettlementInteriorPackageMaterializationDescriptorV01 Describe(CompactSettlementInteriorInstanceV02 template, CompactSettlementInteriorInstanceV02 target, string sourcePrimaryRecordId)
    {
        ValidateCompactCompatible(template, target);
        return new(
            "ARENA_SETTLEMENT_INTERIOR_PACKAGE_MATERIALIZATION_V01",
            template.InteriorMapId,
            template.InteriorLocationId,
            template.ParentMapId,
            template.ParentLocationId,
            target.InteriorMapId,
            target.InteriorLocationId,
            target.ParentMapId,
            target.ParentLocationId,
            target.SourceMifName,
            target.SourceMifSha256,
            sourcePrimaryRecordId,
            target.StartingLevelIndex,
            target.EntryArrivalAnchorId,
            target.ReturnBinding.TransitionId,
            target.ReturnBinding.DestinationId);
    }

    /// <summary>
    /// Builds a synthetic target for a single-instance group so the cross-instance check still
    /// runs. Its IDs end in the first 16 uppercase hex characters of the SHA-256 of the template
    /// map ID, so they repeat for a given template; source, starting level, exit cell, asset and
    /// activation mode are copied so ValidateCompactCompatible accepts it.
    /// </summary>
    private static CompactSettlementInteriorInstanceV02 CreateBoundedCrossIdentityProbe(
        CompactSettlementInteriorInstanceV02 template)
    {
        var digest = Hashing.Sha256Hex(Encoding.UTF8.GetBytes(template.InteriorMapId))[..16].ToUpperInvariant();
        var interiorMapId = "ARENA-MAP-INTERIOR-BOUNDED-CROSS-PROBE-" + digest;
        var interiorLocationId = "ARENA-LOCATION-INTERIOR-BOUNDED-CROSS-PROBE-" + digest;
        var parentMapId = "ARENA-MAP-LOCATION-BOUNDED-CROSS-PROBE-" + digest;
        var parentLocationId = "ARENA-LOCATION-BOUNDED-CROSS-PROBE-" + digest;
        var originalBinding = template.ReturnBinding;
        // For example, starting level 3 and exit cell X 5, Y 7 give "<probe map
        // ID>:L003:transition:interior-exit:05:07"; the level used is the starting level, not the
        // binding's own level index.
        var transitionId = interiorMapId
            + ":L"
            + template.StartingLevelIndex.ToString("D3")
            + ":transition:interior-exit:"
            + originalBinding.X.ToString("D2")
            + ":"
            + originalBinding.Y.ToString("D2");
        var destinationId = parentMapId + ":runtime-return:" + interiorMapId;

        return new CompactSettlementInteriorInstanceV02(
            interiorMapId,
            interiorLocationId,
            parentMapId,
            parentLocationId,
            template.SourceMifName,
            template.SourceMifSha256,
            template.StartingLevelIndex,
            interiorMapId + ":arrival:INTERIOR_ENTRY",
            new CompactSettlementInteriorReturnBindingV02(
                originalBinding.LevelIndex,
                originalBinding.X,
                originalBinding.Y,
                originalBinding.SourceAssetId,
                transitionId,
                destinationId,
                originalBinding.ActivationMode));
    }

    /// <summary>
    /// Template and target must share the source MIF (name ignoring case, hash exactly), starting
    /// level, exit level and cell, and exit asset (ignoring case), and both exits must use
    /// CONTACT_INTERACT; only identity IDs may differ.
    /// </summary>
    private static void ValidateCompactCompatible(CompactSettlementInteriorInstanceV02 template, CompactSettlementInteriorInstanceV02 target)
    {
        if (!string.Equals(template.SourceMifName, target.SourceMifName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(template.SourceMifSha256, target.SourceMifSha256, StringComparison.Ordinal)
            || template.StartingLevelIndex != target.StartingLevelIndex
            || template.ReturnBinding.LevelIndex != target.ReturnBinding.LevelIndex
            || template.ReturnBinding.X != target.ReturnBinding.X
            || template.ReturnBinding.Y != target.ReturnBinding.Y
            || !string.Equals(template.ReturnBinding.SourceAssetId, target.ReturnBinding.SourceAssetId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(template.ReturnBinding.ActivationMode, "CONTACT_INTERACT", StringComparison.Ordinal)
            || !string.Equals(target.ReturnBinding.ActivationMode, "CONTACT_INTERACT", StringComparison.Ordinal))
            throw new InvalidDataException("SETTLEMENT_INTERIOR_TEMPLATE_INSTANCE_INCOMPATIBLE");
    }

    /// <summary>
    /// Re-prefixes each ID in turn, keeping the input length and order.
    /// </summary>
    private static string[] ProjectOwnedIds(IReadOnlyList<string> values, string templateMapId, string targetMapId)
    {
        var result = new string[values.Count];
        for (var i = 0; i < values.Count; ++i)
            result[i] = ProjectMapOwnedId(values[i], templateMapId, targetMapId);
        return result;
    }

    /// <summary>
    /// One telemetry line per catalog entry built, with running totals of output files and bytes.
    /// </summary>
    private sealed record ArenaProductionMapPackageStoreCompilerV02Telemetry(
        int AreaIndex,
        string MapId,
        long ElapsedMilliseconds,
        long WorkingSetBytes,
        long PrivateBytes,
        long PagedBytes,
        long HeapBytes,
        int OutputCount,
        long UncompressedBytes,
        long StoredBytes,
        long ManifestBytes);

    /// <summary>
    /// Like the initialization samples, the process is refreshed before reading and the line is
    /// flushed after writing.
    /// </summary>
    private static void WriteBuildTelemetry(
        StreamWriter instrumentation,
        Process process,
        Stopwatch stopwatch,
        int areaIndex,
        string mapId,
        int outputCount,
        long uncompressedBytes,
        long storedBytes,
        long manifestBytes)
    {
        process.Refresh();
        var telemetry = new ArenaProductionMapPackageStoreCompilerV02Telemetry(
            areaIndex,
            mapId,
            stopwatch.ElapsedMilliseconds,
            process.WorkingSet64,
            process.PrivateMemorySize64,
            process.PagedMemorySize64,
            GC.GetTotalMemory(false),
            outputCount,
            uncompressedBytes,
            storedBytes,
            manifestBytes);
        instrumentation.WriteLine(JsonSerializer.Serialize(telemetry, TelemetryWriteOptions));
        instrumentation.Flush();
    }

    /// <summary>
    /// Swaps the template map ID prefix for the target's. The value must start with the template ID
    /// followed by ":": "T1:L000" with template "T1" and target "T9" becomes "T9:L000", while
    /// "T10:L000" is rejected for template "T1".
    /// </summary>
    private static string ProjectMapOwnedId(string value, string templateMapId, string targetMapId)
    {
        if (!value.StartsWith(templateMapId + ":", StringComparison.Ordinal)) throw new InvalidDataException("Template stable ID is not owned by its template map: " + value);
        return targetMapId + value[templateMapId.Length..];
    }

    /// <summary>
    /// Builds the shared file stem from the MIF name without extension, upper-cased, plus the first
    /// 16 characters of its hash: "tavern.mif" with a hash starting 0123456789abcdef gives
    /// "TAVERN-0123456789abcdef". The name may hold only ASCII letters, digits, "-" and "_".
    /// </summary>
    private static string SharedStem(string sourceMifName, string sourceMifSha256)
    {
        var identity = Path.GetFileNameWithoutExtension(sourceMifName).ToUpperInvariant();
        if (identity.Length == 0 || identity.Any(value => !IsAsciiLetterOrDigit(value) && value != '-' && value != '_') || sourceMifSha256.Length != 64) throw new InvalidDataException("Shared source-MIF identity is not path safe: " + sourceMifName);
        return identity + "-" + sourceMifSha256[..16];
    }

    /// <summary>
    /// Accepts only ASCII letters and digits, unlike char.IsLetterOrDigit, which also accepts
    /// non-ASCII letters.
    /// </summary>
    private static bool IsAsciiLetterOrDigit(char value) => value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';

    /// <summary>
    /// Refuses to overwrite, so a second write to the same relative path throws, which surfaces
    /// colliding package names.
    /// </summary>
    private static void WriteOwned(string root, string relative, byte[] bytes)
    {
        var path = OwnedOutputPath(root, relative);
        if (File.Exists(path)) throw new IOException("Shared package-store payload path collision: " + relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Accepts only relative paths whose "/" or "\" segments are non-empty and not "." or "..",
    /// then resolves them and requires the result to lie strictly under the root. For example,
    /// "maps/A.json.gz" resolves inside staging, while "maps//A", "./A" and "../A" are rejected.
    /// </summary>
    private static string OwnedOutputPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(value => value is "" or "." or "..")) throw new InvalidDataException("Package-store output path is not safe: " + relative);
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("Package-store output path escapes staging: " + relative);
        return fullPath;
    }

    /// <summary>
    /// Artifact names must be a single file name at the top of the attempt directory; any
    /// separator, "." or ".." is rejected, and the resolved path must stay under that directory.
    /// </summary>
    private static string OwnedArtifactPath(string artifactRoot, string filename)
    {
        if (string.IsNullOrWhiteSpace(filename) || Path.IsPathRooted(filename) || filename.Contains(Path.DirectorySeparatorChar) || filename.Contains(Path.AltDirectorySeparatorChar) || filename is "." or "..")
            throw new InvalidDataException("Artifact filename is not an owned top-level path: " + filename);
        var fullRoot = Path.GetFullPath(artifactRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, filename));
        if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Artifact path escapes its immutable attempt: " + filename);
        return fullPath;
    }

    /// <summary>
    /// Attempt IDs must be "attempt-" followed by a positive integer: "attempt-3" gives 3, while
    /// "attempt-0" throws.
    /// </summary>
    private static int AttemptNumber(string value)
    {
        if (value.StartsWith("attempt-", StringComparison.Ordinal) && int.TryParse(value["attempt-".Length..], out var number) && number > 0) return number;
        throw new InvalidDataException("Map result attempt identity is invalid: " + value);
    }

    /// <summary>
    /// Lowercase hex, so these hashes compare ordinally with the lowercase file hashes from
    /// Hashing.Sha256FileLower.
    /// </summary>
    private static string Sha256Bytes(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();
}
