/*
 * Turns world-map source records into normalized map packages on disk, with one result file per
 * map and a shared progress journal under one run folder. CompileOne checks that at most one
 * procedural input (settlement plan, wilderness request or random-dungeon request) matches the
 * chosen source descriptor. It hashes every input into a fingerprint and returns an earlier
 * passing attempt when resume finds one with the same fingerprint and intact files. Otherwise it
 * composes and imports the map into a fresh numbered attempt folder, builds the population, loot,
 * automap and transition packages, can rebuild everything to prove the output repeats exactly, and
 * then hashes the written files. The three atlas methods pick records and call CompileOne for each
 * map; they log per-map failures and keep going, but stop the whole run on I/O or access errors.
 */
namespace TesArenaRemake.Foundation;

using ArenaAutomapPackageV02 = Population.ArenaAutomapPackageV02;
using ArenaMapLootBindingPackageV02 = Population.ArenaMapLootBindingPackageV02;
using ArenaMapLootBindingV02 = Population.ArenaMapLootBindingV02;
using ArenaGenericAutomapTopologyV02 = Population.ArenaGenericAutomapTopologyV02;
using ArenaLootTableIdentityV02 = Population.ArenaLootTableIdentityV02;
using ArenaSettlementInteriorInstanceCatalogV01 = GameStart.ArenaSettlementInteriorInstanceCatalogV01;
using ArenaSettlementInteriorInstanceCompilerV01 = GameStart.ArenaSettlementInteriorInstanceCompilerV01;
using ArenaMapTransitionDestinationRuntimeV01 = GameStart.ArenaMapTransitionDestinationRuntimeV01;
using ArenaMapTransitionArrivalV01 = GameStart.ArenaMapTransitionArrivalV01;
using ArenaMapCellDestinationV01 = GameStart.ArenaMapCellDestinationV01;
using ArenaMapTransitionBindingV01 = GameStart.ArenaMapTransitionBindingV01;
using ArenaMapTransitionBindingPackageV01 = GameStart.ArenaMapTransitionBindingPackageV01;
using ArenaSettlementMenuSurfaceBindingV01 = GameStart.ArenaSettlementMenuSurfaceBindingV01;
using ArenaWildernessMapCompositorV01 = World.ArenaWildernessMapCompositorV01;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArenaNormalizedEncounterEnvironmentProfilesV01 = World.ArenaNormalizedEncounterEnvironmentProfilesV01;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Stage 11/12 shared import/manifest/replay spine. World Data still owns .MIF,
/// .INF, transition, spawn, loot and automap authority; the active compiler
/// reconstructs that authority and fails closed when the source record is
/// unexplained.
/// </summary>
public static class ArenaMapPackageCompilerV02
{
    /// <summary>
    /// These identifiers are stamped into results and manifests. CompilerId, PresentationCompilerId
    /// and TransitionCompilerId also feed the input fingerprint, so changing any of them stops
    /// earlier results from being resumed.
    /// </summary>
    public const string CompilerId = "ARENA_MAP_PACKAGE_COMPILER_V02";
    public const string PresentationCompilerId = "ARENA_MAP_PRESENTATION_COMPILER_V02";
    /// <summary>
    /// ResultSchema and ManifestSchema are not part of the fingerprint, so changing only these
    /// still lets earlier results be resumed.
    /// </summary>
    public const string ResultSchema = "ARENA_MAP_BUILD_RESULT_V01";
    public const string ManifestSchema = "ARENA_MAP_PACKAGE_MANIFEST_V01";
    public const string TransitionCompilerId = "ARENA_TRANSITION_COMPILER_V01";

    /// <summary>
    /// Compiles one map and returns its build result. It throws on any ownership, determinism or
    /// artifact check that fails, and it may already have written some files into the new attempt
    /// folder by then.
    /// </summary>
    public static ArenaMapBuildResultV01 CompileOne(
        ArenaWorldMapSourceCatalogV01 catalog,
        ArenaWorldMapSourceRecordV01 descriptor,
        ArenaMapBuildOptionsV01 options,
        ArenaSettlementLocationPlanV01? settlementPlan = null,
        ArenaWildernessCompositionRequestV01? wildernessRequest = null,
        ArenaRandomDungeonCompositionRequestV01? randomDungeonRequest = null,
        ArenaSettlementInteriorInstanceCatalogV01? settlementInteriorCatalog = null)
    {
        // Options and catalog are checked before anything touches the output folders.
        ValidateOptions(options);
        catalog.Validate();
        // Counts the procedural inputs. A build uses either the source descriptor alone or exactly
        // one of the three compositors, so a count of 2 or 3 is rejected.
        int procedural = (settlementPlan is null ? 0 : 1) + (wildernessRequest is null ? 0 : 1) + (randomDungeonRequest is null ? 0 : 1);
        if (procedural > 1) throw new InvalidDataException("One map build cannot own more than one procedural composition input.");
        // The interior catalog only binds entrances on a settlement exterior, so it needs the plan
        // that owns that exterior.
        if (settlementInteriorCatalog is not null && settlementPlan is null)
            throw new InvalidDataException("Settlement interior entrances require one owning settlement plan.");
        // The plan must come from a passing run of the named settlement compiler. It must point at
        // the same map, location and base .MIF (name and hash) as the descriptor. Here the .MIF
        // name and hash are compared case-sensitively, unlike the wilderness and random-dungeon
        // checks below.
        if (settlementPlan is not null && (settlementPlan.Schema != "ARENA_SETTLEMENT_LOCATION_PLAN_V03" ||
            settlementPlan.Result != "PASS" || settlementPlan.CompilerId != "ARENA_SETTLEMENT_LOCATION_COMPILER_V03" ||
            settlementPlan.MapId != descriptor.MapId || settlementPlan.LocationId != descriptor.LocationId ||
            settlementPlan.BaseMifName != descriptor.MifName || settlementPlan.BaseMifSha256 != descriptor.MifSha256 ||
            settlementPlan.ExteriorGeometryPolicy != "SOURCE_BASE_PLUS_20X20_DETAIL_LAYER_COMPOSITION_EXACT"))
            throw new InvalidDataException("Settlement plan does not own the selected production map descriptor.");
        // A wilderness request must match the map, location and base .MIF, and the descriptor must
        // belong to the wilderness base family. The .MIF name and hash comparisons ignore case.
        if (wildernessRequest is not null && (wildernessRequest.Schema != "ARENA_WILDERNESS_COMPOSITION_REQUEST_V01" ||
            wildernessRequest.MapId != descriptor.MapId || wildernessRequest.LocationId != descriptor.LocationId ||
            !string.Equals(wildernessRequest.BaseMifName, descriptor.MifName, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(wildernessRequest.BaseMifSha256, descriptor.MifSha256, StringComparison.OrdinalIgnoreCase) ||
            descriptor.MapFamily != "WILDERNESS_COMPOSITION_BASE"))
            throw new InvalidDataException("Wilderness request does not own the selected source descriptor.");
        // A random-dungeon request is matched only on the base .MIF and the descriptor family, not
        // on map or location. The request carries its own map ID, which the next step uses as the
        // compiled map ID.
        if (randomDungeonRequest is not null && (randomDungeonRequest.Schema !=
            "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01" ||
            !string.Equals(randomDungeonRequest.BaseMifName, descriptor.MifName, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(randomDungeonRequest.BaseMifSha256, descriptor.MifSha256, StringComparison.OrdinalIgnoreCase) ||
            descriptor.MapFamily != "RANDOM_DUNGEON_COMPOSITION_BASE"))
            throw new InvalidDataException("Random-dungeon request does not own the selected BLANK.MIF source descriptor.");

        // For random dungeons the request's MapId names the output folders and result files; every
        // other build uses the descriptor's MapId.
        string compileMapId = randomDungeonRequest?.MapId ?? descriptor.MapId;
        // This is the hash of the canonical descriptor text. Any change to the source record
        // changes the fingerprint and so prevents resume.
        string descriptorHash = Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(descriptor));
        // Joins with newlines the compiler IDs, descriptor hash, loot table reference, global BSA
        // hash and profile. Its SHA-256 is the resume key, so a stored result is reused only when
        // all of these are unchanged.
        string fingerprint = string.Join("\n",
            CompilerId, PresentationCompilerId, "ARENA_POPULATION_COMPILER_V02",
            "ARENA_LOOT_COMPILER_V02", "ARENA_AUTOMAP_COMPILER_V02",
            "ARENA_AUTOMAP_COMPILER_V02_REVISION_20260723_01", TransitionCompilerId,
            descriptorHash, descriptor.LootTableReference,
            catalog.GlobalBsaSha256, options.Profile);
        // Each optional input appends its own marker line plus its canonical hash. The same map
        // compiled with and without a settlement plan therefore gets two different fingerprints.
        if (settlementPlan is not null)
            fingerprint += "\nARENA_SETTLEMENT_MAP_COMPOSITOR_V04\n" +
                Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(settlementPlan));
        if (settlementInteriorCatalog is not null)
        {
            // Only menu surfaces whose parent is this map and which are dispatched as
            // location-owned interior entries affect this build. Sorting by binding ID keeps the
            // hash independent of catalog order.
            var interiorParent = settlementInteriorCatalog.MenuSurfaces
                .Where(value => value.ParentMapId == descriptor.MapId && value.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY")
                .OrderBy(value => value.SurfaceBindingId, StringComparer.Ordinal)
                .ToArray();
            // The selected surfaces are serialized with the shared indented snake_case options
            // before hashing.
            fingerprint += "\nARENA_SETTLEMENT_INTERIOR_INSTANCE_COMPILER_V01\n" + Sha256Text(JsonSerializer.Serialize(interiorParent, JsonOptions));
        }
        if (wildernessRequest is not null)
            fingerprint += "\nARENA_WILDERNESS_MAP_COMPOSITOR_V01\n" +
                Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(wildernessRequest));
        if (randomDungeonRequest is not null)
            fingerprint += "\nARENA_RANDOM_DUNGEON_MAP_COMPOSITOR_V01\n" +
                Sha256Text(ArenaRandomDungeonMapCompositorV01.SerializeCanonical(randomDungeonRequest));
        // Compact mode writes a different set of artifacts, so it must never resume a full-mode
        // result, and the reverse.
        if (options.ProductionCompact)
            fingerprint += "\nPRODUCTION_COMPACT_V01";
        var fingerprintHash = Sha256Text(fingerprint);
        // Run layout: <OutputRoot>/runs/<safe run id>/results holds one JSON result per attempt,
        // and the run folder itself holds the progress journal.
        string runRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        string resultsRoot = Path.Combine(runRoot, "results");
        Directory.CreateDirectory(resultsRoot);
        // Resume is tried before any composition or import, so a matching earlier attempt costs
        // only the file rehash done in TryResume. The returned copy is flagged Resumed.
        if (options.Resume && TryResume(resultsRoot, compileMapId, fingerprintHash, out ArenaMapBuildResultV01 resumed))
            return resumed with { Resumed = true };

        // Normalized artifacts go to a separate tree, <NormalizedRoot>/runs/<safe run
        // id>/maps/<safe map id>/attempt-NNNN.
        string normalizedMap = Path.Combine(Path.GetFullPath(options.NormalizedRoot), "runs", Safe(options.RunId), "maps", Safe(compileMapId));
        Directory.CreateDirectory(normalizedMap);
        // The next attempt number is the count of existing attempt folders plus one, zero-padded
        // to four digits. With attempt-0001 and attempt-0002 present, this build writes to
        // attempt-0003, so a rerun never overwrites earlier artifacts.
        int attempt = Directory.EnumerateDirectories(normalizedMap, "attempt-*", SearchOption.TopDirectoryOnly).Count() + 1;
        string attemptId = "attempt-" + attempt.ToString("D4");
        string artifactRoot = Path.Combine(normalizedMap, attemptId);
        Directory.CreateDirectory(artifactRoot);

        // At most one of these three is non-null because of the earlier count check. Each one
        // composes prepared import layers from files under SourceRoot.
        var settlement = settlementPlan is null ? null : ArenaSettlementMapCompositorV01.Compose(options.SourceRoot, settlementPlan);
        var wilderness = wildernessRequest is null ? null : ArenaWildernessMapCompositorV01.Compose(options.SourceRoot, wildernessRequest);
        var randomDungeon = randomDungeonRequest is null ? null :
            ArenaRandomDungeonMapCompositorV01.Compose(options.SourceRoot, randomDungeonRequest);
        // A random dungeon gets a synthetic descriptor built from the compositor manifest; all
        // other builds import with the descriptor as given.
        var descriptorForImport = randomDungeon is null
            ? descriptor
            : BuildRandomDungeonDescriptor(descriptor, randomDungeonRequest!, randomDungeon.Manifest);
        // The result records this import-side descriptor hash separately from the fingerprint's
        // descriptor hash. The two differ only for random dungeons.
        string importDescriptorHash = Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(descriptorForImport));
        // The source descriptor locates the catalog files, and the effective descriptor supplies
        // identity and policy fields.
        ArenaNormalizedMapImportRequestV02 request = BuildImportRequest(catalog, descriptor, descriptorForImport, options.SourceRoot, settlementPlan);
        // Takes the prepared layers of whichever compositor ran; null means a plain source import.
        var prepared = settlement?.PreparedImport ?? wilderness?.PreparedImport ?? randomDungeon?.PreparedImport;
        // Settlement exteriors get their interior entrance transitions bound into the prepared
        // layers before import, so the imported package already contains them.
        if (prepared is not null && settlementPlan is not null && settlementInteriorCatalog is not null)
            prepared = ArenaSettlementInteriorInstanceCompilerV01.BindExteriorTransitionsFromValidatedCatalog(settlementPlan, prepared, settlementInteriorCatalog);
        ArenaNormalizedMapPackage package = prepared is null
            ? ArenaNormalizedMapImporterV02.Import(request)
            : ArenaNormalizedMapImporterV02.ImportPreparedLayers(request, prepared);
        // The canonical package text is reused for the determinism check, the package hash in the
        // result and the PackageBytes count.
        string packageJson = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        // Defaults to true. Only the validation branch can set it false, and that branch throws
        // when it does.
        bool dualOk = true;
        // Validation rebuilds every composition and the import a second time from scratch and
        // requires identical canonical text. Any dependence on iteration order, time or shared
        // state then surfaces as a dual export mismatch instead of a silently different package.
        if (options.Validate)
        {
            var firstSettlement = settlementPlan is null ? null : ArenaSettlementMapCompositorV01.Compose(options.SourceRoot, settlementPlan);
            var firstWilderness = wildernessRequest is null ? null : ArenaWildernessMapCompositorV01.Compose(options.SourceRoot, wildernessRequest);
            var firstRandomDungeon = randomDungeonRequest is null ? null :
                ArenaRandomDungeonMapCompositorV01.Compose(options.SourceRoot, randomDungeonRequest);
            var firstPreparedBase = firstSettlement?.PreparedImport ?? firstWilderness?.PreparedImport ?? firstRandomDungeon?.PreparedImport;
            if (firstPreparedBase is not null && settlementPlan is not null && settlementInteriorCatalog is not null)
                firstPreparedBase = ArenaSettlementInteriorInstanceCompilerV01.BindExteriorTransitionsFromValidatedCatalog(settlementPlan, firstPreparedBase, settlementInteriorCatalog);
            // The same import request object is reused; only the prepared layers are rebuilt.
            var first = firstPreparedBase is null ? ArenaNormalizedMapImporterV02.Import(request) : ArenaNormalizedMapImporterV02.ImportPreparedLayers(request, firstPreparedBase);
            // Compares canonical serialized text of the two imports, not object references.
            dualOk = packageJson == ArenaNormalizedMapImporterV02.SerializeCanonical(first);
            // The compositor manifests are compared as well as the package, because they are
            // written as separate files.
            if (settlement is not null && firstSettlement is not null)
                dualOk = dualOk && ArenaSettlementMapCompositorV01.SerializeCanonical(settlement.Manifest) == ArenaSettlementMapCompositorV01.SerializeCanonical(firstSettlement.Manifest);
            if (wilderness is not null && firstWilderness is not null)
                dualOk = dualOk && ArenaWildernessMapCompositorV01.SerializeCanonical(wilderness.Manifest) == ArenaWildernessMapCompositorV01.SerializeCanonical(firstWilderness.Manifest);
            if (randomDungeon is not null && firstRandomDungeon is not null)
                dualOk = dualOk && ArenaRandomDungeonMapCompositorV01.SerializeCanonical(randomDungeon.Manifest) == ArenaRandomDungeonMapCompositorV01.SerializeCanonical(firstRandomDungeon.Manifest);
            if (!dualOk) throw new InvalidDataException("Dual export mismatch for " + descriptorForImport.MapId + ".");
        }
        // Writes the normalized package files into the attempt folder. In compact mode this must
        // produce exactly one file, as checked further down.
        var artifactSet = ArenaNormalizedMapImporterV02.WriteArtifacts(package, artifactRoot, null, options.ProductionCompact);
        // Population, loot, automap and transition packages are built even in compact mode. Their
        // own validation exceptions therefore still fail the map even when their JSON is not
        // written.
        var populationPlan = Population.ArenaPopulationCompilerV02.Compile(package);
        // Loot bindings come from the population plan's containers and the effective descriptor's
        // loot table.
        var lootBindings = BuildLootBindings(descriptorForImport, populationPlan);
        ArenaAutomapPackageV02 automap = ArenaGenericAutomapTopologyV02.Compile(package);
        ArenaMapTransitionBindingPackageV01 transitions = BuildTransitionBindings(package);
        // The derived package JSON files are written only outside compact mode.
        if (!options.ProductionCompact)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_POPULATION_PACKAGE_V02.json"), populationPlan);
            WriteJson(Path.Combine(artifactRoot, "ARENA_LOOT_BINDING_PACKAGE_V02.json"), lootBindings);
            WriteJson(Path.Combine(artifactRoot, "ARENA_AUTOMAP_PACKAGE_V02.json"), automap);
            WriteJson(Path.Combine(artifactRoot, "ARENA_TRANSITION_PACKAGE_V01.json"), transitions);
        }
        // Replay builds each derived package again from the same imported package and compares the
        // indented snake_case JSON. Loot bindings are not rebuilt because they depend only on the
        // population plan checked here.
        if (options.Validate)
        {
            var replayPopulation = Population.ArenaPopulationCompilerV02.Compile(package);
            if (JsonSerializer.Serialize(populationPlan, JsonOptions) != JsonSerializer.Serialize(replayPopulation, JsonOptions))
                throw new InvalidDataException("Population/loot binding replay mismatch for " + descriptorForImport.MapId + ".");
            var replayAutomap = ArenaGenericAutomapTopologyV02.Compile(package);
            if (JsonSerializer.Serialize(automap, JsonOptions) != JsonSerializer.Serialize(replayAutomap, JsonOptions))
                throw new InvalidDataException("Automap binding replay mismatch for " + descriptorForImport.MapId + ".");
            var replayTransitions = BuildTransitionBindings(package);
            if (JsonSerializer.Serialize(transitions, JsonOptions) != JsonSerializer.Serialize(replayTransitions, JsonOptions))
                throw new InvalidDataException("Transition binding replay mismatch for " + descriptorForImport.MapId + ".");
        }
        // The package manifest is written in every mode; it is one of the two files compact mode
        // allows.
        ArenaMapPackageManifestV01 manifest = BuildManifest(descriptorForImport, package);
        WriteJson(Path.Combine(artifactRoot, "ARENA_MAP_PACKAGE_MANIFEST_V01.json"), manifest);
        // Non-compact builds keep the procedural inputs and compositor manifests next to the
        // package, so the attempt folder shows how the map was composed.
        if (!options.ProductionCompact && settlementPlan is not null)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_SETTLEMENT_LOCATION_PLAN_V03.json"), settlementPlan);
            WriteJson(Path.Combine(artifactRoot, "ARENA_SETTLEMENT_COMPOSITE_MANIFEST_V02.json"), settlement!.Manifest);
        }
        if (!options.ProductionCompact && wildernessRequest is not null)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_WILDERNESS_COMPOSITION_REQUEST_V01.json"), wildernessRequest);
            WriteJson(Path.Combine(artifactRoot, "ARENA_WILDERNESS_COMPOSITE_MANIFEST_V01.json"), wilderness!.Manifest);
        }
        if (!options.ProductionCompact && randomDungeonRequest is not null)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01.json"), randomDungeonRequest);
            WriteJson(Path.Combine(artifactRoot, "ARENA_RANDOM_DUNGEON_COMPOSITE_MANIFEST_V01.json"), randomDungeon!.Manifest);
        }
        bool reviewCreated = false;
        // This optional descriptor names the canonical manifest and the normalized package file.
        // Single throws unless exactly one written artifact name, other than the schema file,
        // contains NORMALIZED_MAP.
        if (!options.ProductionCompact && options.CreateReview)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_MAP_REVIEW_DESCRIPTOR_V01.json"),
                new
                {
                    Schema = "ARENA_MAP_REVIEW_DESCRIPTOR_V01",
                    descriptorForImport.MapId,
                    descriptorForImport.LocationId,
                    descriptorForImport.MapFamily,
                    CanonicalArtifact = "ARENA_MAP_PACKAGE_MANIFEST_V01.json",
                    OriginalHashSource = artifactSet.Sha256ByFilename.Keys.Single(name => !string.Equals(name, "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01.json", StringComparison.Ordinal) && name.Contains("NORMALIZED_MAP", StringComparison.Ordinal)),
                    PresentationCompilerId,
                    ReviewRequired = false,
                    ReviewManifest = "STAGE_12_FAMILY_PILOT_OR_ATLAS_REVIEW_TOOL",
                    ProceduralComposition = procedural != 0
                });
            reviewCreated = true;
        }

        // Hashes every file now in the attempt folder, keyed by file name in ordinal order. The
        // folder is new for this attempt, so it holds only files written above.
        Dictionary<string, string> artifactHashes = Directory.EnumerateFiles(artifactRoot, "*", SearchOption.TopDirectoryOnly)
            .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)
            .ToDictionary(path => Path.GetFileName(path), Sha256File, StringComparer.Ordinal);
        // Compact mode must leave exactly two files: the single artifact from WriteArtifacts and
        // the manifest. Single throws if WriteArtifacts wrote more or fewer files, and any extra
        // file fails the build.
        if (options.ProductionCompact)
        {
            var expectedProductionFiles = new[] { artifactSet.Sha256ByFilename.Keys.Single(), "ARENA_MAP_PACKAGE_MANIFEST_V01.json" };
            if (!artifactHashes.Keys.Order(StringComparer.Ordinal).SequenceEqual(expectedProductionFiles.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                throw new InvalidDataException("Production-compact artifact set is not exact for " + descriptorForImport.MapId + ".");
        }
        // Rereads and rehashes every file and compares the result with the first pass, so a file
        // that changed on disk in between fails the build.
        bool replayOk = artifactHashes.All(pair => string.Equals(Sha256File(Path.Combine(artifactRoot, pair.Key)), pair.Value, StringComparison.Ordinal));
        if (!replayOk) throw new InvalidDataException("Artifact hash replay failed for " + descriptorForImport.MapId + ".");
        // The result records counts of levels, cells, population anchors (monster plus NPC) and
        // transitions, along with both determinism flags. PackageBytes is the UTF-8 byte size of
        // the canonical package text.
        var result = new ArenaMapBuildResultV01(ResultSchema, "PASS", "AUTO_ACCEPTED_BOUNDED", CompilerId,
            options.RunId, attemptId, descriptorForImport.MapId, descriptorForImport.LocationId, fingerprintHash, importDescriptorHash,
            Sha256Text(packageJson), artifactRoot, artifactHashes, package.Levels.Count, package.CellRegistry.Count,
            package.MonsterSpawnAnchors.Count + package.NpcAnchors.Count, package.LevelTransitions.Count, dualOk, replayOk, reviewCreated, false)
        { PackageBytes = Encoding.UTF8.GetByteCount(packageJson) };
        // The file name <safe map id>--attempt-NNNN.json matches the pattern TryResume searches.
        // For every build kind descriptorForImport.MapId equals compileMapId, so resume finds this
        // file.
        WriteJson(Path.Combine(resultsRoot, Safe(descriptorForImport.MapId) + "--" + attemptId + ".json"), result);
        // Appends one success line to the run's progress journal.
        AppendJournal(runRoot, new { At = DateTimeOffset.UtcNow, Event = "MAP_COMPILE_PASS", result.MapId, result.AttemptId, result.InputFingerprint, result.Disposition, result.ArtifactDirectory });
        return result;
    }

    /// <summary>
    /// Starts from the import request the catalog builder makes for the source descriptor, then
    /// overwrites identity, classification, transition, loot, encounter and player-start fields
    /// with the effective descriptor's values. Fields not listed keep the source descriptor's
    /// values. For non-procedural builds both descriptors are the same object, so the only real
    /// change is DistantLandProfile, taken from the settlement plan and null otherwise.
    /// </summary>
    private static ArenaNormalizedMapImportRequestV02 BuildImportRequest(
        ArenaWorldMapSourceCatalogV01 catalog, ArenaWorldMapSourceRecordV01 sourceDescriptor,
        ArenaWorldMapSourceRecordV01 effectiveDescriptor, string sourceRoot, ArenaSettlementLocationPlanV01? settlementPlan)
    {
        var request = ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, sourceDescriptor, sourceRoot);
        request = request with
        {
            MapId = effectiveDescriptor.MapId, DisplayName = effectiveDescriptor.DisplayName,
            PackageVersion = effectiveDescriptor.PackageVersion,
            InfSources = effectiveDescriptor.InfSources, EntityClassification = effectiveDescriptor.EntityClassification,
            TransitionRules = effectiveDescriptor.TransitionRules, SourceKind = effectiveDescriptor.SourceKind,
            MapFamily = effectiveDescriptor.MapFamily, LootTableReference = effectiveDescriptor.LootTableReference,
            EncounterEnvironmentProfile = effectiveDescriptor.EncounterEnvironmentProfile,
            DistantLandProfile = settlementPlan?.DistantLand,
            RequirePlayerStart = effectiveDescriptor.RequirePlayerStart,
            RequiredTransitionKinds = effectiveDescriptor.RequiredTransitionKinds,
            PlayerStartAnchorId = effectiveDescriptor.PlayerStartAnchorId,
            PreservePlayerStartSubcell = effectiveDescriptor.PreservePlayerStartSubcell,
            AllowImplicitSingleLevelAsConcreteLocation = effectiveDescriptor.AllowImplicitSingleLevelAsConcreteLocation,
            AdditionalUnresolvedFields = effectiveDescriptor.AdditionalUnresolvedFields,
            TransitionCertification = effectiveDescriptor.TransitionCertification
        };
        return request;
    }

    /// <summary>
    /// Builds the synthetic descriptor for a generated random dungeon from the BLANK.MIF record,
    /// the request and the compositor manifest.
    /// </summary>
    private static ArenaWorldMapSourceRecordV01 BuildRandomDungeonDescriptor(
        ArenaWorldMapSourceRecordV01 sourceDescriptor,
        ArenaRandomDungeonCompositionRequestV01 request,
        ArenaRandomDungeonCompositeManifestV01 manifest)
    {
        // The generated record ID keeps the source record ID and appends the safe map ID. For
        // example, source "X" and map "rd 01" give "X:GENERATED:RD-01".
        string sourceRecordId = sourceDescriptor.SourceRecordId + ":GENERATED:" + Safe(request.MapId);
        // Adds one unresolved field for arrival position and facing, carrying the manifest's
        // arrival disposition, after whatever unresolved fields the source record already had.
        var unresolved = sourceDescriptor.AdditionalUnresolvedFields.Concat(new[]
        {
            new ArenaNormalizedUnresolvedField(
                "unresolved:" + request.MapId + ":arrival-facing",
                sourceRecordId, "arrival_position_and_facing",
                manifest.ArrivalDisposition,
                "The exact source arrival subcell and facing consumer remains to be bound; the nearest source-walkable cell is used for the Stage 12 bounded pilot.",
                "original-runtime arrival consumer differential before atlas PASS")
        }).ToArray();
        // Level-up and level-down connectors are required only when the dungeon has more than one
        // level. A single-level dungeon requires no transition kinds, and its certification is
        // NOT_PRESENT.
        string[] levelTransitionKinds = manifest.LevelCount > 1 ? new[] { "LEVEL_UP", "LEVEL_DOWN" } : Array.Empty<string>();
        // Every level takes the manifest's width and height and lists the request's INF file,
        // uppercased, as its only supporting source, with the hash lowercased. Levels are ordered
        // by index, source transition rules are cleared, and the player start anchor comes from
        // the request.
        return sourceDescriptor with
        {
            SourceRecordId = sourceRecordId,
            MapId = request.MapId,
            LocationId = request.LocationId,
            DisplayName = "Arena Procedural Random Dungeon — Source-Composed V01",
            MapFamily = "RANDOM_DUNGEON_INSTANCE",
            SourceKind = "PROCEDURAL_MAP_INSTANCE",
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(),
            SourceDisposition = "SOURCE_PROCEDURAL_GENERATOR_REQUIRED",
            PackageVersion = "V03_PROCEDURAL_RANDOM_DUNGEON_WORLD_BOUND_ARRIVAL",
            LocationBindingDisposition = "SOURCE_LOCATION_BOUND_CITYDATA_65_PROCEDURAL",
            InfSources = new[] { new ArenaNormalizedSourceExpectation(request.InfoName.ToUpperInvariant(), request.InfoSha256.ToLowerInvariant(), "SUPPORTING_TABLE") },
            Levels = manifest.Levels
                .OrderBy(value => value.LevelIndex)
                .Select(value => new ArenaWorldMapSourceLevelV01(
                    value.LevelIndex, manifest.Width, manifest.Height,
                    new[] { request.InfoName.ToUpperInvariant() }))
                .ToArray(),
            TransitionRules = Array.Empty<ArenaNormalizedTransitionRule>(),
            AdditionalUnresolvedFields = unresolved,
            RequirePlayerStart = true,
            RequiredTransitionKinds = levelTransitionKinds,
            TransitionCertification = manifest.LevelCount > 1 ? "PASS_SOURCE_GENERATED_LEVEL_CONNECTORS" : "NOT_PRESENT",
            PlayerStartAnchorId = request.ArrivalAnchorId,
            PreservePlayerStartSubcell = true,
            AllowImplicitSingleLevelAsConcreteLocation = false
        };
    }

    /// <summary>
    /// Compiles every catalog record, or only the selected map IDs, as plain source imports with no
    /// procedural input.
    /// </summary>
    public static ArenaMapAtlasBuildSummaryV01 CompileAtlas(
        ArenaWorldMapSourceCatalogV01 catalog, ArenaMapBuildOptionsV01 options,
        IReadOnlyCollection<string>? selectedMapIds = null)
    {
        ValidateOptions(options);
        catalog.Validate();
        // A null or empty selection means all records. Selected IDs that match no record are
        // skipped silently, but a selection that matches nothing throws. Records are sorted by map
        // ID so every run processes maps in the same order.
        ArenaWorldMapSourceRecordV01[] source = (selectedMapIds is null || selectedMapIds.Count == 0
            ? catalog.Records
            : catalog.Records.Where(record => selectedMapIds.Contains(record.MapId, StringComparer.Ordinal)))
            .OrderBy(record => record.MapId, StringComparer.Ordinal).ToArray();
        if (source.Length == 0) throw new InvalidDataException("Atlas selection contains no source records.");
        int pass = 0, resumed = 0; var failures = new List<string>();
        string runRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        Directory.CreateDirectory(runRoot);
        // Exceptions split two ways. The IOException family, including missing files or folders,
        // and access errors stop the whole atlas after a journal line. Anything else, such as an
        // InvalidDataException from a failed check, marks only this map as failed.
        foreach (ArenaWorldMapSourceRecordV01 descriptor in source)
        {
            try { var result = CompileOne(catalog, descriptor, options); pass++; if (result.Resumed) resumed++; }
            catch (Exception exception) when (IsInfrastructureFailure(exception))
            {
                // The journal write is best effort, so a second I/O error cannot replace the
                // exception being rethrown.
                TryAppendInfrastructureAbort(runRoot, new
                {
                    At = DateTimeOffset.UtcNow,
                    Event = "MAP_COMPILE_ABORTED_INFRASTRUCTURE_FAILURE",
                    descriptor.MapId,
                    Exception = exception.GetType().Name,
                    exception.Message
                });
                throw;
            }
            catch (Exception exception)
            {
                failures.Add(descriptor.MapId);
                AppendJournal(runRoot, new { At = DateTimeOffset.UtcNow, Event = "MAP_COMPILE_FAIL", descriptor.MapId, Exception = exception.GetType().Name, exception.Message });
            }
        }
        // The status is PARTIAL when at least one map failed; failures lists the map IDs in
        // processing order.
        var summary = new ArenaMapAtlasBuildSummaryV01("ARENA_MAP_ATLAS_BUILD_SUMMARY_V01",
            failures.Count == 0 ? "PASS" : "PARTIAL", CompilerId, options.RunId, source.Length, pass, resumed,
            failures.Count, failures, Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"),
            0);
        WriteJson(Path.Combine(runRoot, "ARENA_MAP_ATLAS_BUILD_SUMMARY_V01.json"), summary);
        return summary;
    }

    /// <summary>
    /// Compiles settlement maps, pairing each production record with its location plan and, when
    /// given, the interior catalog that binds building entrances.
    /// </summary>
    public static ArenaMapAtlasBuildSummaryV01 CompileSettlementAtlas(
        ArenaWorldMapSourceCatalogV01 productionCatalog,
        ArenaSettlementLocationCatalogV01 settlementCatalog,
        ArenaMapBuildOptionsV01 options,
        IReadOnlyCollection<string>? selectedMapIds = null,
        ArenaSettlementInteriorInstanceCatalogV01? settlementInteriorCatalog = null)
    {
        ValidateOptions(options);
        productionCatalog.Validate();
        settlementCatalog.Validate();
        settlementInteriorCatalog?.Validate();
        // The selection is de-duplicated through a set; null or empty means every active plan.
        HashSet<string>? selectedParentMapIds = selectedMapIds is null || selectedMapIds.Count == 0
            ? null
            : new HashSet<string>(selectedMapIds, StringComparer.Ordinal);
        // Counts plans whose map ID is selected. If that differs from the number of distinct
        // selected IDs, some ID names no plan and the whole call fails before compiling anything.
        // For example, selecting {A, B, Z} where only A and B have plans gives 2 against 3 and
        // throws.
        int expectedSelectedCount = selectedParentMapIds is null
            ? settlementCatalog.ActivePlanCount
            : settlementCatalog.Plans.Count(value => selectedParentMapIds.Contains(value.MapId));
        if (selectedParentMapIds is not null && expectedSelectedCount != selectedParentMapIds.Count)
            throw new InvalidDataException("Settlement atlas selection contains unknown parent map IDs.");
        // The interior catalog must come from the same BSA hash and cover exactly as many
        // settlement plans as are being compiled. Under a selection, it must hold no menu surface
        // whose parent map is outside that selection.
        if (settlementInteriorCatalog is not null && (!string.Equals(settlementInteriorCatalog.GlobalBsaSha256, productionCatalog.GlobalBsaSha256, StringComparison.Ordinal) ||
            settlementInteriorCatalog.SettlementPlanCount != expectedSelectedCount ||
            selectedParentMapIds is not null && settlementInteriorCatalog.MenuSurfaces.Any(value => !selectedParentMapIds.Contains(value.ParentMapId))))
            throw new InvalidDataException("Settlement interior catalog does not own the selected location atlas.");
        // Every production record needs a plan with the same map and location, and the record
        // count must equal the active plan count.
        if (productionCatalog.SourceRecordCount != settlementCatalog.ActivePlanCount ||
            productionCatalog.Records.Any(record => !settlementCatalog.Plans.Any(plan =>
                plan.MapId == record.MapId && plan.LocationId == record.LocationId)))
            throw new InvalidDataException("Settlement production catalog and location-plan catalog are not one-to-one.");

        ArenaWorldMapSourceRecordV01[] source = (selectedParentMapIds is null
            ? productionCatalog.Records
            : productionCatalog.Records.Where(record => selectedParentMapIds.Contains(record.MapId)))
            .OrderBy(record => record.MapId, StringComparer.Ordinal).ToArray();
        if (source.Length == 0)
            throw new InvalidDataException("Settlement atlas selection contains no active location records.");

        int pass = 0, resumed = 0;
        var failures = new List<string>();
        string runRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        Directory.CreateDirectory(runRoot);
        foreach (ArenaWorldMapSourceRecordV01 descriptor in source)
        {
            try
            {
                // Single throws if a map has no plan or more than one. That happens inside the
                // try, so it counts as a per-map failure, not an abort.
                ArenaSettlementLocationPlanV01 plan = settlementCatalog.Plans.Single(value => value.MapId == descriptor.MapId);
                var result = CompileOne(productionCatalog, descriptor, options, plan, settlementInteriorCatalog: settlementInteriorCatalog);
                pass++;
                if (result.Resumed) resumed++;
            }
            catch (Exception exception) when (IsInfrastructureFailure(exception))
            {
                TryAppendInfrastructureAbort(runRoot, new
                {
                    At = DateTimeOffset.UtcNow,
                    Event = "SETTLEMENT_MAP_COMPILE_ABORTED_INFRASTRUCTURE_FAILURE",
                    descriptor.MapId,
                    Exception = exception.GetType().Name,
                    exception.Message
                });
                throw;
            }
            catch (Exception exception)
            {
                failures.Add(descriptor.MapId);
                AppendJournal(runRoot, new
                {
                    At = DateTimeOffset.UtcNow,
                    Event = "SETTLEMENT_MAP_COMPILE_FAIL",
                    descriptor.MapId,
                    Exception = exception.GetType().Name,
                    exception.Message
                });
            }
        }
        var summary = new ArenaMapAtlasBuildSummaryV01(
            "ARENA_SETTLEMENT_MAP_ATLAS_BUILD_SUMMARY_V01",
            failures.Count == 0 ? "PASS" : "PARTIAL",
            CompilerId, options.RunId, source.Length, pass, resumed, failures.Count, failures,
            Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"),
            pass);
        WriteJson(Path.Combine(runRoot, "ARENA_SETTLEMENT_MAP_ATLAS_BUILD_SUMMARY_V01.json"), summary);
        return summary;
    }

    /// <summary>
    /// Compiles procedurally generated dungeons for the world locations in the binding registry,
    /// each composed from the BLANK.MIF source record.
    /// </summary>
    public static ArenaMapAtlasBuildSummaryV01 CompileProceduralDungeonAtlas(
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        ArenaProceduralDungeonLocationBindingRegistryV01 bindingRegistry,
        ArenaMapBuildOptionsV01 options,
        IReadOnlyCollection<string>? selectedMapIds = null,
        ArenaProceduralDungeonFourLevelOverrideStateV01? overrideState = null)
    {
        ValidateOptions(options);
        sourceCatalog.Validate();
        bindingRegistry.Validate();
        // A missing override state means the empty override state, which still has to validate.
        var resolvedOverrideState = overrideState ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
        resolvedOverrideState.Validate();
        // The production catalog is used only to check that every selected binding has a record
        // with the same map and location. The compilation below uses the source catalog and the
        // BLANK.MIF descriptor.
        ArenaWorldMapSourceCatalogV01 productionSourceCatalog = ArenaWorldDungeonLocationCompilerV01
            .BuildProceduralDungeonProductionCatalog(
                bindingRegistry, sourceCatalog, resolvedOverrideState);
        // The selection is matched against each binding's destination map ID. Unknown IDs are
        // ignored, and an empty result throws.
        ArenaProceduralDungeonLocationBindingV01[] bindings = (selectedMapIds is null || selectedMapIds.Count == 0
                ? bindingRegistry.Bindings
                : bindingRegistry.Bindings.Where(value => selectedMapIds.Contains(value.DestinationMapId, StringComparer.Ordinal)))
            .OrderBy(value => value.DestinationMapId, StringComparer.Ordinal).ToArray();
        if (bindings.Length == 0)
            throw new InvalidDataException("Procedural-dungeon atlas selection contains no active world-location records.");
        // Throws before any map compiles if a selected binding has no production record with the
        // same map and location.
        if (bindings.Any(binding => !productionSourceCatalog.Records.Any(record =>
                record.MapId == binding.DestinationMapId && record.LocationId == binding.LocationId)))
            throw new InvalidDataException("Procedural-dungeon production catalog and binding registry are not one-to-one.");

        // Single throws here, before the loop and outside any try, if the source catalog has no
        // BLANK.MIF record or more than one.
        var sourceDescriptor = sourceCatalog.Records.Single(value =>
            string.Equals(value.MifName, "BLANK.MIF", StringComparison.OrdinalIgnoreCase));
        int pass = 0, resumed = 0;
        var failures = new List<string>();
        string runRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        Directory.CreateDirectory(runRoot);
        foreach (ArenaProceduralDungeonLocationBindingV01 binding in bindings)
        {
            try
            {
                // The request is built inside the try, so a binding that cannot produce a request
                // is logged as that map's failure.
                ArenaRandomDungeonCompositionRequestV01 request =
                    ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonCompositionRequest(
                        binding, bindingRegistry, sourceCatalog, resolvedOverrideState);
                var result = CompileOne(sourceCatalog, sourceDescriptor, options,
                    randomDungeonRequest: request);
                pass++;
                if (result.Resumed) resumed++;
            }
            catch (Exception exception) when (IsInfrastructureFailure(exception))
            {
                TryAppendInfrastructureAbort(runRoot, new
                {
                    At = DateTimeOffset.UtcNow,
                    Event = "PROCEDURAL_DUNGEON_MAP_COMPILE_ABORTED_INFRASTRUCTURE_FAILURE",
                    binding.DestinationMapId,
                    Exception = exception.GetType().Name,
                    exception.Message
                });
                throw;
            }
            catch (Exception exception)
            {
                failures.Add(binding.DestinationMapId);
                AppendJournal(runRoot, new
                {
                    At = DateTimeOffset.UtcNow,
                    Event = "PROCEDURAL_DUNGEON_MAP_COMPILE_FAIL",
                    binding.DestinationMapId,
                    binding.LocationId,
                    Exception = exception.GetType().Name,
                    exception.Message
                });
            }
        }
        var summary = new ArenaMapAtlasBuildSummaryV01(
            "ARENA_PROCEDURAL_DUNGEON_MAP_ATLAS_BUILD_SUMMARY_V01",
            failures.Count == 0 ? "PASS" : "PARTIAL",
            CompilerId, options.RunId, bindings.Length, pass, resumed, failures.Count, failures,
            Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"),
            pass);
        WriteJson(Path.Combine(runRoot, "ARENA_PROCEDURAL_DUNGEON_MAP_ATLAS_BUILD_SUMMARY_V01.json"), summary);
        return summary;
    }

    /// <summary>
    /// Accepts only the five listed phase names, ignoring case. Unknown names are reported once
    /// each, sorted. For example, ["automap", "QUESTS", "quests"] fails with "QUESTS", because
    /// Distinct keeps the first spelling.
    /// </summary>
    public static void RequireSupportedPhaseFlags(IEnumerable<string> requestedPhases)
    {
        var supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PRESENTATION", "POPULATION", "LOOT", "AUTOMAP", "TRANSITIONS"
        };
        string[] unsupported = requestedPhases
            .Where(phase => !supported.Contains(phase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (unsupported.Length > 0)
            throw new NotSupportedException("Requested atlas phases are not connected at the current world-build stage and fail closed: " + string.Join(", ", unsupported));
    }

    /// <summary>
    /// Turns every transition in the package into a runtime binding, then checks that
    /// level-to-level links come in matching pairs or are allowed one-way walls. Any transition it
    /// cannot explain throws, so the map fails instead of shipping an unbound exit.
    /// </summary>
    private static ArenaMapTransitionBindingPackageV01 BuildTransitionBindings(ArenaNormalizedMapPackage package)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        // ToDictionary throws on a repeated level or cell ID, so duplicate IDs fail the build
        // here.
        Dictionary<string, ArenaNormalizedLevel> levels = package.Levels.ToDictionary(value => value.LevelId, StringComparer.Ordinal);
        Dictionary<string, ArenaNormalizedCell> cells = package.CellRegistry.ToDictionary(value => value.CellId, StringComparer.Ordinal);
        var bindings = new List<ArenaMapTransitionBindingV01>(package.LevelTransitions.Count);
        // Sorted by transition ID so the binding list, and the JSON replay check on it, do not
        // depend on package order.
        foreach (ArenaNormalizedTransition transition in package.LevelTransitions.OrderBy(value => value.TransitionId, StringComparer.Ordinal))
        {
            // Basic source checks: the level is known, coordinates are non-negative, source asset
            // and authority are present, and the ID is prefixed with this map's ID and a colon.
            if (!levels.ContainsKey(transition.LevelId) || transition.X < 0 || transition.Y < 0 ||
                string.IsNullOrWhiteSpace(transition.SourceAssetId) || string.IsNullOrWhiteSpace(transition.Authority) ||
                !transition.TransitionId.StartsWith(package.Identity.MapId + ":", StringComparison.Ordinal))
                throw new InvalidDataException("TRANSITION_SOURCE_BINDING_INVALID:" + transition.TransitionId);

            string destinationKind;
            string? destinationMapId;
            string? destinationLevelId;
            string? destinationCellId;
            string destinationResolution;
            string activationOwner = transition.ActivationPolicy;
            // This is the default runtime contract; the interior branches below replace it with
            // the navigation-runtime contract.
            string contract = "ArenaMapTransitionRuntimeV01->ArenaGameStartShellV01";
            // One fixed exit in the starting dungeon gets a destination resolved per session. Its
            // target map, level and arrival cell are placeholder names filled in at run time, and
            // every identifying field must match exactly or the build fails.
            if (transition.TransitionId == "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48")
            {
                if (!string.Equals(package.Identity.MapId, "ARENA-MAP-STARTING-DUNGEON-0001", StringComparison.Ordinal) ||
                    !string.Equals(transition.Kind, "DUNGEON_EXIT", StringComparison.Ordinal) ||
                    !string.Equals(transition.DestinationId, "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01", StringComparison.Ordinal) ||
                    !string.Equals(transition.SourceAssetId, "GATE.IMG", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHIFT_GATE_TRANSITION_BINDING_INVALID");
                destinationKind = "RUNTIME_HOMELAND_LOCATION_SELECTION";
                destinationMapId = "SESSION_PRESELECTED_DESTINATION_MAP";
                destinationLevelId = "DESTINATION_STARTING_LEVEL";
                destinationCellId = "SESSION_PRESELECTED_WORLD_ARRIVAL_ANCHOR";
                destinationResolution = "SESSION_PRESELECTED_SOURCE_WORLD_ARRIVAL";
                if (transition.ActivationPolicy != "CONTACT_TRIGGER_ON_ENTER")
                    throw new InvalidDataException("SHIFT_GATE_ACTIVATION_POLICY_INVALID");
            }
            else if (transition.Kind is "LEVEL_UP" or "LEVEL_DOWN")
            {
                // A level change parses its destination as a map, level and cell reference, which
                // must stay in this map and name a known level and cell. The bound arrival cell
                // and resolution come from ResolveArrival, not from the parsed cell.
                var destination = ArenaMapTransitionDestinationRuntimeV01.ParseCell(transition.DestinationId);
                ArenaMapTransitionArrivalV01 arrival = ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(package, destination);
                if (!string.Equals(destination.MapId, package.Identity.MapId, StringComparison.Ordinal) ||
                    !levels.ContainsKey(destination.LevelId) || !cells.ContainsKey(destination.CellId))
                    throw new InvalidDataException("LEVEL_TRANSITION_DESTINATION_INVALID:" + transition.TransitionId);
                destinationKind = "MAP_LEVEL_CELL";
                destinationMapId = destination.MapId;
                destinationLevelId = destination.LevelId;
                destinationCellId = arrival.ArrivalCellId;
                destinationResolution = arrival.Resolution;
                // A wall-activated connector needs an approach cell one orthogonal step away, a
                // compass letter, a HeadingDelta512 of 256, and a reciprocal or one-way policy.
                // For example, a transition at (10,5) with approach (10,6) passes, but (11,6), at
                // distance 2, fails.
                if (activationOwner == "FORWARD_COLLISION_SPECIAL_WALL")
                {
                    if (transition.SourceApproachX is null || transition.SourceApproachY is null ||
                        transition.SourceApproachDirection is not ("N" or "E" or "S" or "W") ||
                        Math.Abs(transition.SourceApproachX.Value - transition.X) + Math.Abs(transition.SourceApproachY.Value - transition.Y) != 1 ||
                        transition.HeadingDelta512 != 256 || transition.ReciprocityPolicy is not (
                            "RECIPROCAL_MARKER_REQUIRED" or
                            "SOURCE_VALID_ONE_WAY"))
                        throw new InvalidDataException("LEVEL_TRANSITION_SOURCE_WALL_METADATA_INVALID:" + transition.TransitionId);
                }
                else if (activationOwner == "CONTACT_TRIGGER_ON_ENTER")
                {
                    // Contact-triggered level connectors must always be paired, never one-way.
                    if (transition.ReciprocityPolicy != "RECIPROCAL_MARKER_REQUIRED")
                        throw new InvalidDataException("LEVEL_TRANSITION_TRIGGER_RECIPROCITY_INVALID:" + transition.TransitionId);
                }
                else throw new InvalidDataException("LEVEL_TRANSITION_ACTIVATION_POLICY_INVALID:" + transition.TransitionId);
            }
            else if (transition.Kind == "INTERIOR_ENTER")
            {
                // Interior entry destinations look like "<map id>:arrival:INTERIOR_ENTRY", and the
                // text before the first ":arrival:" is the target map. For example,
                // "INN-7:arrival:INTERIOR_ENTRY" targets INN-7, while an empty prefix (index 0) is
                // rejected.
                int markerStart = transition.DestinationId.IndexOf(":arrival:", StringComparison.Ordinal);
                if (markerStart <= 0 || !transition.DestinationId.EndsWith(":arrival:INTERIOR_ENTRY", StringComparison.Ordinal))
                    throw new InvalidDataException("INTERIOR_ENTER_DESTINATION_INVALID:" + transition.TransitionId);
                destinationKind = "MAP_ARRIVAL_ANCHOR";
                destinationMapId = transition.DestinationId[..markerStart];
                destinationLevelId = "DESTINATION_STARTING_LEVEL";
                destinationCellId = transition.DestinationId;
                destinationResolution = "TARGET_PACKAGE_EXACT_ARRIVAL_ANCHOR";
                if (activationOwner != "CONTACT_INTERACT")
                    throw new InvalidDataException("INTERIOR_ENTER_ACTIVATION_POLICY_INVALID:" + transition.TransitionId);
                contract = "ArenaWorldMapNavigationRuntimeV01->ArenaGameStartShellV01";
            }
            else if (transition.Kind == "INTERIOR_EXIT")
            {
                // Interior exits look like "<parent map id>:runtime-return:<this map id>". The
                // tail must be this package's map ID, and the prefix becomes the destination map.
                // For example, "CITY-2:runtime-return:INN-7" inside INN-7 returns to CITY-2,
                // resolved through the session's navigation stack.
                const string runtimeReturnMarker = ":runtime-return:";
                int markerStart = transition.DestinationId.IndexOf(runtimeReturnMarker, StringComparison.Ordinal);
                string tail = markerStart < 0 ? "" : transition.DestinationId[(markerStart + runtimeReturnMarker.Length)..];
                if (markerStart <= 0 ||
                    !string.Equals(tail, package.Identity.MapId, StringComparison.Ordinal))
                    throw new InvalidDataException("INTERIOR_EXIT_DESTINATION_INVALID:" + transition.TransitionId);
                destinationKind = "RUNTIME_PARENT_POSITION_RETURN";
                destinationMapId = transition.DestinationId[..markerStart];
                destinationLevelId = "RUNTIME_RECORDED_PARENT_LEVEL";
                destinationCellId = transition.DestinationId;
                destinationResolution = "SESSION_MAP_NAVIGATION_STACK_EXACT_PARENT_POSITION";
                if (activationOwner != "CONTACT_INTERACT")
                    throw new InvalidDataException("INTERIOR_EXIT_ACTIVATION_POLICY_INVALID:" + transition.TransitionId);
                contract = "ArenaWorldMapNavigationRuntimeV01->ArenaGameStartShellV01";
            }
            else
            {
                // Any other transition kind fails the whole map.
                throw new InvalidDataException("TRANSITION_KIND_UNSUPPORTED_FAIL_CLOSED:" + transition.Kind);
            }

            // Approach, heading, reciprocity and building-access metadata are copied unchanged
            // from the source transition.
            bindings.Add(new ArenaMapTransitionBindingV01(
                transition.TransitionId, package.Identity.MapId, transition.LevelId, transition.X, transition.Y,
                transition.Kind, transition.DestinationId, destinationKind, destinationMapId, destinationLevelId, destinationCellId, destinationResolution,
                transition.SourceAssetId, activationOwner, contract, "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_TRANSITION_ID", transition.Authority)
            {
                SourceApproachX = transition.SourceApproachX,
                SourceApproachY = transition.SourceApproachY,
                SourceApproachDirection = transition.SourceApproachDirection,
                HeadingDelta512 = transition.HeadingDelta512,
                ReciprocityPolicy = transition.ReciprocityPolicy,
                BuildingAccess = transition.BuildingAccess
            });
        }
        // A second pass over the level-cell bindings. A binding counts as reciprocal when another
        // level-cell binding stands on its parsed destination cell and points back to this
        // binding's level and position.
        int semanticPairs = 0, llmtOneWaySources = 0;
        foreach (ArenaMapTransitionBindingV01 binding in bindings.Where(value => value.DestinationKind == "MAP_LEVEL_CELL"))
        {
            var destination = ArenaMapTransitionDestinationRuntimeV01.ParseCell(binding.DestinationId);
            // Worked pair: A on L000 at (3,4) targets L001 (7,8), and B on L001 at (7,8) targets
            // L000 (3,4). Each finds the other, so semanticPairs reaches 2 and the package reports
            // 2 / 2 = 1 pair.
            bool hasReciprocal = bindings.Any(candidate =>
            {
                if (candidate.DestinationKind != "MAP_LEVEL_CELL" ||
                    !string.Equals(candidate.LevelId, destination.LevelId, StringComparison.Ordinal) ||
                    candidate.X != destination.CellX || candidate.Y != destination.CellY)
                    return false;
                var candidateDestination = ArenaMapTransitionDestinationRuntimeV01.ParseCell(candidate.DestinationId);
                return string.Equals(candidateDestination.LevelId, binding.LevelId, StringComparison.Ordinal) &&
                    candidateDestination.CellX == binding.X && candidateDestination.CellY == binding.Y;
            });
            if (hasReciprocal)
            {
                // A binding that has a partner must be declared reciprocal; one declared one-way
                // that still has a partner fails.
                if (binding.ReciprocityPolicy != "RECIPROCAL_MARKER_REQUIRED")
                    throw new InvalidDataException("LEVEL_TRANSITION_ONE_WAY_POLICY_HAS_RECIPROCAL:" + binding.TransitionId);
                semanticPairs++;
            }
            else
            {
                // Without a partner, only a one-way, wall-activated connector is accepted, and it
                // is counted as a source-valid one-way transition.
                if (binding.ReciprocityPolicy != "SOURCE_VALID_ONE_WAY" ||
                    binding.ActivationPolicy != "FORWARD_COLLISION_SPECIAL_WALL")
                    throw new InvalidDataException("LEVEL_TRANSITION_RECIPROCAL_BINDING_MISSING:" + binding.TransitionId);
                llmtOneWaySources++;
            }
        }
        // The pair count is halved because each pair was counted once from each side.
        return new ArenaMapTransitionBindingPackageV01("ARENA_TRANSITION_PACKAGE_V01", TransitionCompilerId,
            package.Identity.MapId, package.Identity.MapFamily, bindings, semanticPairs / 2, 0,
            "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_TRANSITION_ID",
            "RECONSTRUCT_FROM_SOURCE_PACKAGE_FOR_NEW_SESSION", 0)
        { SourceValidOneWayTransitionCount = llmtOneWaySources };
    }

    /// <summary>
    /// Builds one loot binding per population container, sorted by stable instance ID, and requires
    /// every container to use the map's own loot table.
    /// </summary>
    private static ArenaMapLootBindingPackageV02 BuildLootBindings(
        ArenaWorldMapSourceRecordV01 descriptor, Population.ArenaPopulationCompilationPlanV01 population)
    {
        // Require turns the descriptor's reference into the table identity that each container is
        // compared against below.
        string table = ArenaLootTableIdentityV02.Require(descriptor.LootTableReference);
        // A container with no loot table reference throws inside the projection, which fails the
        // map.
        ArenaMapLootBindingV02[] bindings = population.Containers
            .OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
            .Select(value => new ArenaMapLootBindingV02(
                value.StableInstanceId, value.SourceRecordId, value.MapId, value.Level,
                value.ContainerFamilyId, ArenaLootTableIdentityV02.Require(value.LootTableReference ?? throw new InvalidDataException("Container loot table reference is missing.")),
                value.LootAuthorityStatus, "DETERMINISTIC_LAZY_FIRST_INTERACTION_NO_REROLL",
                value.PersistenceProfileId)).ToArray();
        // One table per map: a container that points at any other table fails the build.
        if (bindings.Any(value => !string.Equals(value.LootTableReference, table, StringComparison.Ordinal)))
            throw new InvalidDataException("Container loot table does not match normalized map authority.");
        return new ArenaMapLootBindingPackageV02("ARENA_LOOT_BINDING_PACKAGE_V02", "ARENA_LOOT_COMPILER_V02",
            descriptor.MapId, descriptor.MapFamily, table, "ENCOUNTER_POPULATION_AUTHORITY_NOT_ITEM_LOOT",
            bindings, "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_STABLE_CONTAINER_ID",
            "RECONSTRUCT_FROM_SOURCE_PACKAGE_AND_NEW_SESSION_RNG", 0);
    }

    /// <summary>
    /// Builds the package manifest: per-kind counts plus sorted, de-duplicated ID lists for spawns,
    /// loot, items, quests, NPCs, transitions and unresolved fields.
    /// </summary>
    private static ArenaMapPackageManifestV01 BuildManifest(ArenaWorldMapSourceRecordV01 descriptor, ArenaNormalizedMapPackage package)
    {
        // The count table uses fixed snake_case keys; population anchors add monster and NPC
        // anchors together.
        var totals = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["levels"] = package.Levels.Count,
            ["cells"] = package.CellRegistry.Count,
            ["walls"] = package.WallDescriptors.Count,
            ["floors"] = package.FloorDescriptors.Count,
            ["ceilings"] = package.CeilingDescriptors.Count,
            ["doors"] = package.DoorDescriptors.Count,
            ["transitions"] = package.LevelTransitions.Count,
            ["population_anchors"] = package.MonsterSpawnAnchors.Count + package.NpcAnchors.Count,
            ["item_anchors"] = package.ItemAnchors.Count,
            ["loot_anchors"] = package.LootAnchors.Count,
            ["quest_anchors"] = package.QuestAnchors.Count,
            ["trigger_anchors"] = package.TriggerAnchors.Count,
            ["automap_levels"] = package.AutomapTopology.Count
        };
        // Spawn source IDs come from monster and NPC anchors, de-duplicated and sorted ordinally.
        string[] spawnIds = package.MonsterSpawnAnchors.Concat(package.NpcAnchors).Select(anchor => anchor.SourceRecordId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        string[] lootIds = package.LootAnchors.Select(anchor => anchor.SourceRecordId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        // The loot source list puts the descriptor's loot table reference first, followed by the
        // sorted loot anchor source IDs.
        string[] lootSourceFiles = new[] { descriptor.LootTableReference }.Concat(lootIds).ToArray();
        // Chest-like loot IDs are those containing CHEST or TREAS in any case, and service NPCs
        // are those whose family contains SERVICE. Both lists are filters of the full sorted
        // lists.
        return new ArenaMapPackageManifestV01(ManifestSchema, CompilerId, descriptor.MapId, descriptor.LocationId,
            descriptor.SourceRecordId, descriptor.SourceKind, descriptor.MapFamily, descriptor.PresentationProfile,
            descriptor.LocationBindingDisposition, package.SourceRecords, package.Levels, totals, spawnIds,
            lootIds.Where(value => value.Contains("CHEST", StringComparison.OrdinalIgnoreCase) || value.Contains("TREAS", StringComparison.OrdinalIgnoreCase)).ToArray(),
            package.ItemAnchors.Select(anchor => anchor.SourceRecordId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            lootSourceFiles,
            package.QuestAnchors.Select(anchor => anchor.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            package.NpcAnchors.Where(anchor => anchor.Family.Contains("SERVICE", StringComparison.OrdinalIgnoreCase)).Select(anchor => anchor.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            package.NpcAnchors.Select(anchor => anchor.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            Array.Empty<string>(), package.LevelTransitions.Select(transition => transition.TransitionId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            package.UnresolvedRawFieldDescriptors.Select(field => field.FieldId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_MAP_LEVEL_AND_STABLE_INSTANCE_ID", false);
    }

    /// <summary>
    /// Looks for a reusable earlier result for this map, newest attempt first. Ordinal descending
    /// order matches numeric order because attempt numbers are zero-padded to four digits, so
    /// attempt-0010 is tried before attempt-0009.
    /// </summary>
    private static bool TryResume(string resultsRoot, string mapId, string fingerprint, out ArenaMapBuildResultV01 result)
    {
        result = null!;
        foreach (string file in Directory.EnumerateFiles(resultsRoot, Safe(mapId) + "--attempt-*.json").OrderByDescending(value => value, StringComparer.Ordinal))
        {
            var candidate = JsonSerializer.Deserialize<ArenaMapBuildResultV01>(File.ReadAllText(file), ReadOptions);
            // A result is accepted only if it passed, has the same input fingerprint, its artifact
            // folder still exists, and every recorded file exists with the recorded hash. The
            // first such file wins.
            if (candidate is not null && candidate.Result == "PASS" && candidate.InputFingerprint == fingerprint &&
                Directory.Exists(candidate.ArtifactDirectory) && candidate.ArtifactHashes.All(pair =>
                    File.Exists(Path.Combine(candidate.ArtifactDirectory, pair.Key)) &&
                    string.Equals(Sha256File(Path.Combine(candidate.ArtifactDirectory, pair.Key)), pair.Value, StringComparison.Ordinal)))
            { result = candidate; return true; }
        }
        // When nothing matches, the out result stays null and the caller compiles a new attempt.
        return false;
    }

    /// <summary>
    /// Appends one compact snake_case JSON object per line to the run's progress journal, in UTF-8
    /// without a byte order mark. Indentation is off so each event stays on one line.
    /// </summary>
    private static void AppendJournal(string runRoot, object value)
    {
        Directory.CreateDirectory(runRoot);
        string line = JsonSerializer.Serialize(value, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        File.AppendAllText(Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"), line + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Requires an existing source folder, exactly the CLASSIC_ORIGINAL profile (case-sensitive),
    /// and a non-blank run ID, normalized root and output root. A missing source folder throws
    /// DirectoryNotFoundException, which is an IOException type.
    /// </summary>
    private static void ValidateOptions(ArenaMapBuildOptionsV01 options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (!Directory.Exists(options.SourceRoot)) throw new DirectoryNotFoundException(Path.GetFullPath(options.SourceRoot));
        if (!string.Equals(options.Profile, "CLASSIC_ORIGINAL", StringComparison.Ordinal))
            throw new InvalidDataException("Only CLASSIC_ORIGINAL is accepted by the V02 map package compiler.");
        if (string.IsNullOrWhiteSpace(options.RunId) || string.IsNullOrWhiteSpace(options.NormalizedRoot) || string.IsNullOrWhiteSpace(options.OutputRoot))
            throw new ArgumentException("Run ID, normalized root and output root are required.");
    }

    /// <summary>
    /// InvalidDataException is not an IOException subtype, so failed content checks count as
    /// per-map failures. FileNotFoundException and DirectoryNotFoundException are subtypes, and
    /// they abort an atlas.
    /// </summary>
    private static bool IsInfrastructureFailure(Exception exception)
        => exception is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Swallows every exception from the journal write, so the caller can rethrow the I/O failure
    /// it caught.
    /// </summary>
    private static void TryAppendInfrastructureAbort(string runRoot, object value)
    {
        try { AppendJournal(runRoot, value); } catch { }
    }

    /// <summary>
    /// Creates the parent folder and writes indented snake_case JSON with LF line endings, a
    /// trailing newline and no byte order mark. File bytes and their hashes therefore do not depend
    /// on the platform newline.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Makes a token safe for file and folder names. It uppercases the value, replaces each run of
    /// characters outside A-Z, 0-9, dot, underscore and hyphen with one hyphen, and trims hyphens
    /// at both ends. For example, "run 1/a" becomes "RUN-1-A", and a value with nothing left, such
    /// as "//", becomes "UNNAMED".
    /// </summary>
    private static string Safe(string value)
    {
        string safe = Regex.Replace(value.ToUpperInvariant(), "[^A-Z0-9._-]+", "-").Trim('-');
        return safe.Length > 0 ? safe : "UNNAMED";
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
    /// </summary>
    private static string Sha256Text(string value)
    {
        using SHA256 sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Lowercased so file hashes compare ordinally with the lowercase text hashes and the stored
    /// values.
    /// </summary>
    private static string Sha256File(string path) => Hashing.Sha256File(path).ToLowerInvariant();

    /// <summary>
    /// These indented snake_case options are used for every artifact and for the replay
    /// comparisons. ReadOptions uses the same naming to read result files back in TryResume.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
}
