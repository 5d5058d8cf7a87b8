/*
 * Compiles map source records into on-disk map packages and per-run result records. CompileOne
 * checks the options and any single composition input against the chosen descriptor and
 * fingerprints every input. It then either returns a matching earlier passing result or writes a
 * new numbered attempt: it composes and imports the normalized package, optionally rebuilds it to
 * confirm identical output, derives population, loot, automap and transition packages and a
 * manifest, hashes every file, and stores a result file plus a journal line. The three atlas
 * methods select and order records, call CompileOne per map, journal each failure and write a
 * summary, stopping only on IO or access errors. BuildRuntimeManifest exposes the manifest step
 * for an already imported package.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.Foundation;

/// <summary>
/// All members are static and the only fields are the two read-only serializer settings, so calls
/// share no in-memory state; separate calls interact only through the folders and files under the
/// configured output and normalized roots.
/// </summary>
public static class ArenaMapPackageCompilerV02
{
    /// <summary>
    /// These three compiler ids are lines of every CompileOne fingerprint, so changing any of them
    /// changes every fingerprint hash and no earlier result can be resumed afterwards.
    /// </summary>
    public const string CompilerId = "ARENA_MAP_PACKAGE_COMPILER_V02";
    public const string PresentationCompilerId = "ARENA_MAP_PRESENTATION_COMPILER_V02";
    /// <summary>
    /// The schema ids are stamped into result and manifest records only and are not fingerprint
    /// lines.
    /// </summary>
    public const string ResultSchema = "ARENA_MAP_BUILD_RESULT_V01";
    public const string ManifestSchema = "ARENA_MAP_PACKAGE_MANIFEST_V01";
    public const string TransitionCompilerId = "ARENA_TRANSITION_COMPILER_V01";

    /// <summary>
    /// Throws ArgumentNullException on a null argument and InvalidDataException unless descriptor
    /// and package name the same map id, source kind and map family by ordinal, case-sensitive
    /// comparison, so a family 'WILDERNESS' against 'wilderness' is rejected; otherwise returns the
    /// same manifest CompileOne writes for that descriptor and package pair.
    /// </summary>
    public static ArenaMapPackageManifestV01 BuildRuntimeManifest(
        ArenaWorldMapSourceRecordV01 descriptor,
        ArenaNormalizedMapPackage package)
    {
        if (descriptor is null) throw new ArgumentNullException(nameof(descriptor));
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (!string.Equals(descriptor.MapId, package.Identity.MapId, StringComparison.Ordinal)
            || !string.Equals(descriptor.SourceKind, package.Identity.SourceKind, StringComparison.Ordinal)
            || !string.Equals(descriptor.MapFamily, package.Identity.MapFamily, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "RUNTIME_MAP_MANIFEST_DESCRIPTOR_IDENTITY_MISMATCH");
        }

        return BuildManifest(descriptor, package);
    }

    /// <summary>
    /// Indented snake_case settings used by WriteJson and by the replay comparisons, so a value
    /// serializes to the same text wherever it is compared or stored.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Reads result files back in TryResume; the naming policy must match JsonOptions or snake_case
    /// property names such as input_fingerprint would not bind to the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Compiles one map and returns its result record; at most one of the settlement plan,
    /// wilderness request and random-dungeon request may be given, and an interior catalog is
    /// accepted only together with a settlement plan. Everything that can change output feeds a
    /// fingerprint hash, which decides whether an earlier passing attempt is reused when Resume is
    /// set.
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
        // Options and catalog are checked before any fingerprint or folder work, so a bad source
        // root or profile fails without creating run folders.
        ValidateOptions(options);
        catalog.Validate();
        // Counts the procedural inputs given; a settlement plan plus a wilderness request gives 2
        // and is rejected. Later the prepared layers are taken from the first non-null composite,
        // so a second input would otherwise be ignored.
        int compositionInputCount = (settlementPlan is null ? 0 : 1) + (wildernessRequest is null ? 0 : 1)
            + (randomDungeonRequest is null ? 0 : 1);
        if (compositionInputCount > 1)
            throw new InvalidDataException("One map build cannot own more than one procedural composition input.");
        // The interior catalog is only consumed when binding settlement exterior transitions,
        // which needs the plan, so a catalog alone is rejected rather than ignored.
        if (settlementInteriorCatalog is not null && settlementPlan is null)
            throw new InvalidDataException("Settlement interior entrances require one owning settlement plan.");
        if (settlementPlan is not null)
        {
            // The plan must be a passing plan of the expected schema and compiler that names this
            // descriptor's map, location and base MIF by exact, case-sensitive string equality;
            // any mismatch rejects the whole build.
            if (settlementPlan.Schema != "ARENA_SETTLEMENT_LOCATION_PLAN_V03"
                || settlementPlan.Result != "PASS"
                || settlementPlan.CompilerId != "ARENA_SETTLEMENT_LOCATION_COMPILER_V03"
                || settlementPlan.MapId != descriptor.MapId
                || settlementPlan.LocationId != descriptor.LocationId
                || settlementPlan.BaseMifName != descriptor.MifName
                || settlementPlan.BaseMifSha256 != descriptor.MifSha256
                || settlementPlan.ExteriorGeometryPolicy != "SOURCE_BASE_PLUS_20X20_DETAIL_LAYER_COMPOSITION_EXACT")
            {
                throw new InvalidDataException("Settlement plan does not own the selected production map descriptor.");
            }
        }
        if (wildernessRequest is not null)
        {
            // Unlike the settlement check, the base MIF name and hash are compared ignoring case
            // here, so 'abc.mif' matches 'ABC.MIF'; the descriptor must also be a wilderness
            // composition base.
            if (wildernessRequest.Schema != "ARENA_WILDERNESS_COMPOSITION_REQUEST_V01"
                || wildernessRequest.MapId != descriptor.MapId
                || wildernessRequest.LocationId != descriptor.LocationId
                || !string.Equals(wildernessRequest.BaseMifName, descriptor.MifName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(wildernessRequest.BaseMifSha256, descriptor.MifSha256, StringComparison.OrdinalIgnoreCase)
                || descriptor.MapFamily != "WILDERNESS_COMPOSITION_BASE")
            {
                throw new InvalidDataException("Wilderness request does not own the selected source descriptor.");
            }
        }
        if (randomDungeonRequest is not null)
        {
            // Only the base MIF and family are matched, not map or location ids: the request
            // supplies its own map id and location, which replace the descriptor's in the
            // generated descriptor below.
            if (randomDungeonRequest.Schema != "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01"
                || !string.Equals(randomDungeonRequest.BaseMifName, descriptor.MifName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(randomDungeonRequest.BaseMifSha256, descriptor.MifSha256, StringComparison.OrdinalIgnoreCase)
                || descriptor.MapFamily != "RANDOM_DUNGEON_COMPOSITION_BASE")
            {
                throw new InvalidDataException("Random-dungeon request does not own the selected BLANK.MIF source descriptor.");
            }
        }
        // This id names both the results file TryResume searches and the per-map artifact folder,
        // so each random-dungeon request gets its own folder and resume history even though all
        // share one base descriptor.
        string outputMapId = randomDungeonRequest?.MapId ?? descriptor.MapId;
        string descriptorHash = Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(descriptor));
        // Lines are joined with newlines and hashed; any change to a compiler id, the serialized
        // descriptor, its loot table reference, the catalog's GlobalBsaSha256 or the profile
        // yields a new fingerprint hash.
        string fingerprint = string.Join('\n', new[]
        {
            CompilerId,
            PresentationCompilerId,
            "ARENA_POPULATION_COMPILER_V02",
            "ARENA_LOOT_COMPILER_V02",
            "ARENA_AUTOMAP_COMPILER_V02",
            "ARENA_AUTOMAP_COMPILER_V02_REVISION_20260809_02",
            TransitionCompilerId,
            descriptorHash,
            descriptor.LootTableReference,
            catalog.GlobalBsaSha256,
            options.Profile
        });
        // Each optional input appends a compositor id and a hash of its serialized form, so two
        // builds of the same descriptor with different plans or requests never share a
        // fingerprint.
        if (settlementPlan is not null)
        {
            fingerprint +=
                "\nARENA_SETTLEMENT_MAP_COMPOSITOR_V04\n"
                + Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(settlementPlan));
        }
        // Only entrance surfaces owned by this map with the interior-entry disposition are hashed,
        // sorted by binding id so the hash does not depend on catalog order; edits to other maps'
        // surfaces leave this map's fingerprint unchanged.
        if (settlementInteriorCatalog is not null)
        {
            var entrances = settlementInteriorCatalog.MenuSurfaces
                .Where(value => value.ParentMapId == descriptor.MapId
                    && value.DispatchDisposition == "LOCATION_OWNED_INTERIOR_ENTRY")
                .OrderBy(value => value.SurfaceBindingId, StringComparer.Ordinal)
                .ToArray();
            fingerprint +=
                "\nARENA_SETTLEMENT_INTERIOR_INSTANCE_COMPILER_V01\n"
                + Sha256Text(JsonSerializer.Serialize(entrances, JsonOptions));
        }
        if (wildernessRequest is not null)
        {
            fingerprint +=
                "\nARENA_WILDERNESS_MAP_COMPOSITOR_V02\n"
                + Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(wildernessRequest));
        }
        if (randomDungeonRequest is not null)
        {
            fingerprint +=
                "\nARENA_RANDOM_DUNGEON_MAP_COMPOSITOR_V01\n"
                + Sha256Text(ArenaRandomDungeonMapCompositorV01.SerializeCanonical(randomDungeonRequest));
        }
        // This extra line keeps compact and full builds from resuming each other, since they leave
        // different file sets.
        if (options.ProductionCompact)
            fingerprint += "\nPRODUCTION_COMPACT_V01";
        string fingerprintHash = Sha256Text(fingerprint);
        // The run root is OutputRoot/runs/Safe(RunId); result files go under its results folder,
        // while artifacts go under the separate normalized root.
        string outputMapRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        string resultsRoot = Path.Combine(outputMapRoot, "results");
        Directory.CreateDirectory(resultsRoot);
        // Resume is tried before a new attempt folder is made, so a reused result creates no empty
        // attempt; only the returned copy is marked Resumed, the stored file is left unchanged.
        if (options.Resume && TryResume(resultsRoot, outputMapId, fingerprintHash, out ArenaMapBuildResultV01 resumed))
            return resumed with { Resumed = true };
        string mapArtifactRoot = Path.Combine(Path.GetFullPath(options.NormalizedRoot), "runs", Safe(options.RunId), "maps", Safe(outputMapId));
        Directory.CreateDirectory(mapArtifactRoot);
        // Artifacts live in NormalizedRoot/runs/run/maps/map/attempt-NNNN, numbered one past the
        // count of existing attempt folders: with attempt-0001 and attempt-0002 present this build
        // writes attempt-0003. A failed attempt leaves its folder behind, which the next call
        // counts.
        int attempt = Directory.EnumerateDirectories(mapArtifactRoot, "attempt-*", SearchOption.TopDirectoryOnly).Count() + 1;
        string attemptId = "attempt-" + attempt.ToString("D4", CultureInfo.InvariantCulture);
        string artifactRoot = Path.Combine(mapArtifactRoot, attemptId);
        Directory.CreateDirectory(artifactRoot);
        // At most one of these composites is non-null, because at most one input passed the check
        // above.
        var settlementComposite = settlementPlan is null ? null : ArenaSettlementMapCompositorV01.Compose(options.SourceRoot, settlementPlan);
        var wildernessComposite = wildernessRequest is null ? null : ArenaWildernessMapCompositorV01.Compose(options.SourceRoot, wildernessRequest);
        var randomComposite = randomDungeonRequest is null ? null : ArenaRandomDungeonMapCompositorV01.Compose(options.SourceRoot, randomDungeonRequest);
        // For a random dungeon the source descriptor is replaced by a generated one, so manifest,
        // loot package, result ids and catalogSourceRecordHash describe the generated map while
        // the fingerprint still hashes the source descriptor.
        ArenaWorldMapSourceRecordV01 effectiveDescriptor = randomComposite is null
            ? descriptor
            : BuildRandomDungeonDescriptor(descriptor, randomDungeonRequest!, randomComposite.Manifest);
        string catalogSourceRecordHash = Sha256Text(ArenaWorldMapSourceCatalogBuilderV01.Serialize(effectiveDescriptor));
        // The import request starts from the source descriptor's catalog entry and is overlaid
        // with the effective descriptor's fields.
        ArenaNormalizedMapImportRequestV02 request = BuildImportRequest(catalog, descriptor, effectiveDescriptor, options.SourceRoot, settlementPlan);
        // Takes the prepared layers of whichever composite exists; with none, the plain Import
        // path is used below.
        ArenaPreparedMapImportV01? preparedForFirst = settlementComposite?.PreparedImport ?? wildernessComposite?.PreparedImport ?? randomComposite?.PreparedImport;
        // Interior entrance transitions are bound onto the prepared layers only when prepared
        // layers, a plan and an interior catalog are all present.
        if (preparedForFirst is { } first && settlementPlan is not null && settlementInteriorCatalog is not null)
            preparedForFirst = ArenaSettlementInteriorInstanceCompilerV01.BindExteriorTransitionsFromValidatedCatalog(settlementPlan, first, settlementInteriorCatalog);
        ArenaNormalizedMapPackage package = preparedForFirst is null
            ? ArenaNormalizedMapImporterV02.Import(request)
            : ArenaNormalizedMapImporterV02.ImportPreparedLayers(request, preparedForFirst);
        // This one canonical text is compared with the replay, hashed into the result and measured
        // for PackageBytes.
        string canonicalPackage = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        bool identical = true;
        // With Validate set, the whole composition and import is repeated from scratch, and its
        // canonical package and composite manifests must match the first run exactly; any
        // difference throws before artifacts are written. Without Validate, identical stays true
        // and is reported as such.
        if (options.Validate)
        {
            var replaySettlementComposite = settlementPlan is null ? null : ArenaSettlementMapCompositorV01.Compose(options.SourceRoot, settlementPlan);
            var replayWildernessComposite = wildernessRequest is null ? null : ArenaWildernessMapCompositorV01.Compose(options.SourceRoot, wildernessRequest);
            var replayRandomComposite = randomDungeonRequest is null ? null : ArenaRandomDungeonMapCompositorV01.Compose(options.SourceRoot, randomDungeonRequest);
            ArenaPreparedMapImportV01? preparedForReplay = replaySettlementComposite?.PreparedImport ?? replayWildernessComposite?.PreparedImport ?? replayRandomComposite?.PreparedImport;
            if (preparedForReplay is { } replayPrepared && settlementPlan is not null && settlementInteriorCatalog is not null)
                preparedForReplay = ArenaSettlementInteriorInstanceCompilerV01.BindExteriorTransitionsFromValidatedCatalog(settlementPlan, replayPrepared, settlementInteriorCatalog);
            ArenaNormalizedMapPackage replay = preparedForReplay is null
                ? ArenaNormalizedMapImporterV02.Import(request)
                : ArenaNormalizedMapImporterV02.ImportPreparedLayers(request, preparedForReplay);
            identical = canonicalPackage == ArenaNormalizedMapImporterV02.SerializeCanonical(replay);
            if (settlementComposite is not null && replaySettlementComposite is not null)
                identical &= ArenaSettlementMapCompositorV01.SerializeCanonical(settlementComposite.Manifest)
                    == ArenaSettlementMapCompositorV01.SerializeCanonical(replaySettlementComposite.Manifest);
            if (wildernessComposite is not null && replayWildernessComposite is not null)
                identical &= ArenaWildernessMapCompositorV01.SerializeCanonical(wildernessComposite.Manifest)
                    == ArenaWildernessMapCompositorV01.SerializeCanonical(replayWildernessComposite.Manifest);
            if (randomComposite is not null && replayRandomComposite is not null)
                identical &= ArenaRandomDungeonMapCompositorV01.SerializeCanonical(randomComposite.Manifest)
                    == ArenaRandomDungeonMapCompositorV01.SerializeCanonical(replayRandomComposite.Manifest);
            if (!identical) throw new InvalidDataException("Dual export mismatch for " + effectiveDescriptor.MapId + ".");
        }

        // The population, loot, automap and transition compilers all read the already-validated
        // package. The loot bindings also need the population result, so population must be
        // compiled first.
        // In production-compact mode only the gzip package and the manifest are written; the
        // derived packages are still compiled and replayed.
        var artifacts = ArenaNormalizedMapImporterV02.WriteArtifacts(package, artifactRoot, null, options.ProductionCompact);
        ArenaPopulationCompilationPlanV01 population = ArenaPopulationCompilerV02.Compile(package);
        // The loot package takes its map id and family from the effective descriptor.
        ArenaMapLootBindingPackageV02 loot = BuildLootBindings(effectiveDescriptor, population);
        ArenaAutomapPackageV02 automap = ArenaGenericAutomapTopologyV02.Compile(package);
        ArenaMapTransitionBindingPackageV01 transitions = BuildTransitionBindings(package);
        if (!options.ProductionCompact)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_POPULATION_PACKAGE_V02.json"), population);
            WriteJson(Path.Combine(artifactRoot, "ARENA_LOOT_BINDING_PACKAGE_V02.json"), loot);
            WriteJson(Path.Combine(artifactRoot, "ARENA_AUTOMAP_PACKAGE_V02.json"), automap);
            WriteJson(Path.Combine(artifactRoot, "ARENA_TRANSITION_PACKAGE_V01.json"), transitions);
        }
        // Population, automap and transition packages are compiled a second time from the same
        // package and compared as JSON text; a mismatch throws after the full-mode package files
        // are already written, leaving them in the attempt folder.
        if (options.Validate)
        {
            var replayPopulation = ArenaPopulationCompilerV02.Compile(package);
            if (JsonSerializer.Serialize(population, JsonOptions) != JsonSerializer.Serialize(replayPopulation, JsonOptions))
                throw new InvalidDataException("Population/loot binding replay mismatch for " + effectiveDescriptor.MapId + ".");
            var replayAutomap = ArenaGenericAutomapTopologyV02.Compile(package);
            if (JsonSerializer.Serialize(automap, JsonOptions) != JsonSerializer.Serialize(replayAutomap, JsonOptions))
                throw new InvalidDataException("Automap binding replay mismatch for " + effectiveDescriptor.MapId + ".");
            var replayTransitions = BuildTransitionBindings(package);
            if (JsonSerializer.Serialize(transitions, JsonOptions) != JsonSerializer.Serialize(replayTransitions, JsonOptions))
                throw new InvalidDataException("Transition binding replay mismatch for " + effectiveDescriptor.MapId + ".");
        }
        // The manifest is written in both modes and is one of the two files compact mode allows.
        ArenaMapPackageManifestV01 manifest = BuildManifest(effectiveDescriptor, package);
        WriteJson(Path.Combine(artifactRoot, "ARENA_MAP_PACKAGE_MANIFEST_V01.json"), manifest);
        // Inputs and composite manifests are kept only in full mode; the null-forgiving uses rely
        // on each composite being present whenever its input is.
        if (!options.ProductionCompact && settlementPlan is not null)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_SETTLEMENT_LOCATION_PLAN_V03.json"), settlementPlan);
            WriteJson(Path.Combine(artifactRoot, "ARENA_SETTLEMENT_COMPOSITE_MANIFEST_V02.json"), settlementComposite!.Manifest);
        }
        if (!options.ProductionCompact && wildernessRequest is not null)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_WILDERNESS_COMPOSITION_REQUEST_V01.json"), wildernessRequest);
            WriteJson(Path.Combine(artifactRoot, "ARENA_WILDERNESS_COMPOSITE_MANIFEST_V01.json"), wildernessComposite!.Manifest);
        }
        if (!options.ProductionCompact && randomDungeonRequest is not null)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01.json"), randomDungeonRequest);
            WriteJson(Path.Combine(artifactRoot, "ARENA_RANDOM_DUNGEON_COMPOSITE_MANIFEST_V01.json"), randomComposite!.Manifest);
        }
        bool reviewCreated = false;
        // This descriptor file is written only in full mode when requested; it names the
        // normalized package by picking the single artifact name containing NORMALIZED_MAP other
        // than the schema file, and Single throws if there are none or several.
        if (!options.ProductionCompact && options.CreateReview)
        {
            WriteJson(Path.Combine(artifactRoot, "ARENA_MAP_REVIEW_DESCRIPTOR_V01.json"), new
            {
                schema = "ARENA_MAP_REVIEW_DESCRIPTOR_V01",
                map_id = effectiveDescriptor.MapId,
                location_id = effectiveDescriptor.LocationId,
                map_family = effectiveDescriptor.MapFamily,
                manifest = "ARENA_MAP_PACKAGE_MANIFEST_V01.json",
                normalized_package = artifacts.Sha256ByFilename.Keys.Single(name =>
                    !string.Equals(name, "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01.json", StringComparison.Ordinal)
                    && name.Contains("NORMALIZED_MAP", StringComparison.Ordinal)),
                presentation_compiler_id = PresentationCompilerId,
                semantic_overlay_emitted = false,
                ready_for = "STAGE_12_FAMILY_PILOT_OR_ATLAS_REVIEW_TOOL",
                is_composed_map = compositionInputCount != 0
            });
            reviewCreated = true;
        }

        // Every file now in the attempt folder is hashed and keyed by file name in ordinal order;
        // the result file is not among them because it goes to the results folder.
        var artifactFiles = Directory.EnumerateFiles(artifactRoot, "*", SearchOption.TopDirectoryOnly)
            .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)
            .ToDictionary(path => Path.GetFileName(path), Sha256File, StringComparer.Ordinal);
        // Compact mode must leave exactly two files, the single file WriteArtifacts reported and
        // the manifest; Keys.Single also throws if WriteArtifacts reported more than one file.
        if (options.ProductionCompact)
        {
            var expectedProductionFiles = new[] { artifacts.Sha256ByFilename.Keys.Single(), "ARENA_MAP_PACKAGE_MANIFEST_V01.json" };
            if (!artifactFiles.Keys.Order(StringComparer.Ordinal).SequenceEqual(expectedProductionFiles.Order(StringComparer.Ordinal), StringComparer.Ordinal))
                throw new InvalidDataException("Production-compact artifact set is not exact for " + effectiveDescriptor.MapId + ".");
        }
        // Each file is read and hashed a second time and compared with the hash just taken, so a
        // file that changes between the two reads fails the build.
        bool hashesReproduced = artifactFiles.All(pair => string.Equals(
            Sha256File(Path.Combine(artifactRoot, pair.Key)), pair.Value, StringComparison.Ordinal));
        if (!hashesReproduced) throw new InvalidDataException("Artifact hash replay failed for " + effectiveDescriptor.MapId + ".");
        // Level, cell, anchor and transition counts come from the package; the anchor figure adds
        // monster spawn and NPC anchors, e.g. 12 + 3 = 15. PackageBytes is the UTF-8 byte count of
        // the canonical text, which exceeds its character count when it holds non-ASCII
        // characters.
        ArenaMapBuildResultV01 result = new(ResultSchema, "PASS", "AUTO_ACCEPTED_BOUNDED",
            CompilerId, options.RunId, attemptId, effectiveDescriptor.MapId, effectiveDescriptor.LocationId, fingerprintHash,
            catalogSourceRecordHash, Sha256Text(canonicalPackage),
            artifactRoot, artifactFiles,
            package.Levels.Count, package.CellRegistry.Count,
            package.MonsterSpawnAnchors.Count + package.NpcAnchors.Count,
            package.LevelTransitions.Count,
            identical, hashesReproduced, reviewCreated, false)
        { PackageBytes = Encoding.UTF8.GetByteCount(canonicalPackage) };
        // Named Safe(map)--attempt-NNNN.json, the pattern TryResume searches for; a generated
        // dungeon descriptor carries the request's map id, so the name matches the one TryResume
        // builds from outputMapId.
        WriteJson(Path.Combine(resultsRoot, Safe(effectiveDescriptor.MapId) + "--" + attemptId + ".json"), result);
        // The journal line is appended only after the result file is written, so a pass entry has
        // its result file behind it.
        AppendJournal(outputMapRoot, new { timestamp_utc = DateTimeOffset.UtcNow, outcome = "MAP_COMPILE_PASS", result.MapId, result.AttemptId, result.InputFingerprint, result.Disposition, result.ArtifactDirectory });
        return result;
    }

    /// <summary>
    /// Starts from the import request the catalog builder derives from the source descriptor, then
    /// overwrites the listed identity, source, transition and player-start fields with the
    /// effective descriptor's values; any field not listed keeps the derived value.
    /// DistantLandProfile comes from the settlement plan and is null without one.
    /// </summary>
    private static ArenaNormalizedMapImportRequestV02 BuildImportRequest(
        ArenaWorldMapSourceCatalogV01 catalog,
        ArenaWorldMapSourceRecordV01 sourceDescriptor,
        ArenaWorldMapSourceRecordV01 effectiveDescriptor,
        string sourceRoot,
        ArenaSettlementLocationPlanV01? settlementPlan) =>
        ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, sourceDescriptor, sourceRoot) with
        {
            MapId = effectiveDescriptor.MapId,
            DisplayName = effectiveDescriptor.DisplayName,
            PackageVersion = effectiveDescriptor.PackageVersion,
            InfSources = effectiveDescriptor.InfSources,
            EntityClassification = effectiveDescriptor.EntityClassification,
            TransitionRules = effectiveDescriptor.TransitionRules,
            SourceKind = effectiveDescriptor.SourceKind,
            MapFamily = effectiveDescriptor.MapFamily,
            LootTableReference = effectiveDescriptor.LootTableReference,
            EncounterEnvironmentProfile = effectiveDescriptor.EncounterEnvironmentProfile,
            DistantLandProfile = settlementPlan?.DistantLand,
            RequirePlayerStart = effectiveDescriptor.RequirePlayerStart,
            RequiredTransitionKinds = effectiveDescriptor.RequiredTransitionKinds,
            PlayerStartAnchorId = effectiveDescriptor.PlayerStartAnchorId,
            PreservePlayerStartSubcell = effectiveDescriptor.PreservePlayerStartSubcell,
            PlayerStartFacingAuthority = effectiveDescriptor.PlayerStartFacingAuthority,
            PlayerStartFacingCertification = effectiveDescriptor.PlayerStartFacingCertification,
            AllowImplicitSingleLevelAsConcreteLocation = effectiveDescriptor.AllowImplicitSingleLevelAsConcreteLocation,
            AdditionalUnresolvedFields = effectiveDescriptor.AdditionalUnresolvedFields,
            TransitionCertification = effectiveDescriptor.TransitionCertification
        };

    /// <summary>
    /// Derives the descriptor for one generated dungeon from the base source record: identity comes
    /// from the request, the level list and sizes from the composite manifest, and the player start
    /// from the request's arrival anchor, kept at its exact subcell.
    /// </summary>
    private static ArenaWorldMapSourceRecordV01 BuildRandomDungeonDescriptor(
        ArenaWorldMapSourceRecordV01 sourceDescriptor,
        ArenaRandomDungeonCompositionRequestV01 request,
        ArenaRandomDungeonCompositeManifestV01 manifest)
    {
        // Source record id 'SRC' and request map id 'rd 01' give 'SRC:GENERATED:RD-01'.
        string sourceRecordId = sourceDescriptor.SourceRecordId + ":GENERATED:" + Safe(request.MapId);
        // Connectors are required only for multi-level dungeons: a manifest with 3 levels requires
        // LEVEL_UP and LEVEL_DOWN transitions and is certified as having generated connectors,
        // while one level requires none and reports NOT_PRESENT.
        string[] requiredTransitions = manifest.LevelCount > 1
            ? ["LEVEL_UP", "LEVEL_DOWN"]
            : Array.Empty<string>();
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
            InfSources = new ArenaNormalizedSourceExpectation[] { new(request.InfoName.ToUpperInvariant(), request.InfoSha256.ToLowerInvariant(), "SUPPORTING_TABLE") },
            Levels = manifest.Levels
                .OrderBy(value => value.LevelIndex)
                .Select(value => new ArenaWorldMapSourceLevelV01(
                    value.LevelIndex, manifest.Width, manifest.Height,
                    new[] { request.InfoName.ToUpperInvariant() })).ToArray(),
            TransitionRules = Array.Empty<ArenaNormalizedTransitionRule>(),
            AdditionalUnresolvedFields = sourceDescriptor.AdditionalUnresolvedFields,
            RequirePlayerStart = true,
            RequiredTransitionKinds = requiredTransitions,
            TransitionCertification = manifest.LevelCount > 1
                ? "PASS_SOURCE_GENERATED_LEVEL_CONNECTORS"
                : "NOT_PRESENT",
            PlayerStartAnchorId = request.ArrivalAnchorId,
            PreservePlayerStartSubcell = true,
            PlayerStartFacingAuthority = "ACD.UNPACKED.EXE:FUN_317B_04DC DS:C3DA_TO_DS:0614;FUN_317B_0084 DS:0614_TO_DS:C3DA;FUN_1000_28BC_NO_HEADING_WRITE",
            PlayerStartFacingCertification = "PASS_POSITION_SESSION_HEADING_CAPTURE_RESTORE",
            AllowImplicitSingleLevelAsConcreteLocation = false
        };
    }

    /// <summary>
    /// Compiles catalog records one by one into a shared run, counting successes, resumed ones
    /// included, and failures, and writes a summary whose result is PASS only when no map failed.
    /// </summary>
    public static ArenaMapAtlasBuildSummaryV01 CompileAtlas(
        ArenaWorldMapSourceCatalogV01 catalog,
        ArenaMapBuildOptionsV01 options,
        IReadOnlyCollection<string>? selectedMapIds = null)
    {
        ValidateOptions(options);
        catalog.Validate();
        ArenaWorldMapSourceRecordV01[] records;
        // A null or empty selection means every record; selected ids absent from the catalog are
        // dropped, and records compile in ordinal map-id order so journal and failure lists keep a
        // stable order between runs.
        records = (selectedMapIds is not null && selectedMapIds.Count > 0
            ? catalog.Records.Where(record => selectedMapIds.Contains(record.MapId, StringComparer.Ordinal))
            : catalog.Records)
            .OrderBy(record => record.MapId, StringComparer.Ordinal).ToArray();
        // Throws rather than writing an empty PASS summary, e.g. when every selected id is
        // unknown.
        if (records.Length == 0) throw new InvalidDataException("Atlas selection contains no source records.");
        int succeeded = 0, resumed = 0;
        var failed = new List<string>();
        string runRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        Directory.CreateDirectory(runRoot);
        foreach (ArenaWorldMapSourceRecordV01 record in records)
        {
            try
            {
                // A failing map is journaled and skipped, so one bad record turns the summary into
                // PARTIAL rather than stopping the atlas run; only IO and access failures stop it.
                ArenaMapBuildResultV01 result = CompileOne(catalog, record, options);
                succeeded++;
                if (result.Resumed) resumed++;
            }
            catch (Exception exception) when (IsInfrastructureFailure(exception))
            {
                TryAppendInfrastructureAbort(runRoot, new { timestamp_utc = DateTimeOffset.UtcNow, outcome = "MAP_COMPILE_ABORTED_INFRASTRUCTURE_FAILURE", record.MapId, failure = exception.GetType().Name, detail = exception.Message });
                throw;
            }
            catch (Exception exception)
            {
                failed.Add(record.MapId);
                AppendJournal(runRoot, new { timestamp_utc = DateTimeOffset.UtcNow, outcome = "MAP_COMPILE_FAIL", record.MapId, failure = exception.GetType().Name, detail = exception.Message });
            }
        }

        // Resumed maps are also counted as succeeded, so succeeded plus failed equals the record
        // count whenever the loop finishes.
        var summary = new ArenaMapAtlasBuildSummaryV01(
            "ARENA_MAP_ATLAS_BUILD_SUMMARY_V01", failed.Count == 0 ? "PASS" : "PARTIAL", CompilerId,
            options.RunId, records.Length, succeeded, resumed, failed.Count, failed,
            Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"), 0);
        WriteJson(Path.Combine(runRoot, "ARENA_MAP_ATLAS_BUILD_SUMMARY_V01.json"), summary);
        return summary;
    }

    /// <summary>
    /// Compiles settlement maps, pairing each production record with its location plan; both
    /// catalogs, and the interior catalog when given, are validated and cross-checked before any
    /// map is compiled.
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
        // An interior catalog must share the production catalog's GlobalBsaSha256 and count as
        // many plans as are active.
        if (settlementInteriorCatalog is not null
            && (!string.Equals(settlementInteriorCatalog.GlobalBsaSha256,
                    productionCatalog.GlobalBsaSha256, StringComparison.Ordinal)
                || settlementInteriorCatalog.SettlementPlanCount != settlementCatalog.ActivePlanCount))
        {
            throw new InvalidDataException("Settlement interior catalog does not own the selected location atlas.");
        }
        // Needs equal counts and a plan with the same map and location id for every record; 10
        // records and 10 active plans still fail if one record's location id differs from its
        // plan's.
        if (productionCatalog.SourceRecordCount != settlementCatalog.ActivePlanCount
            || productionCatalog.Records.Any(record => !settlementCatalog.Plans.Any(
                plan => plan.MapId == record.MapId && plan.LocationId == record.LocationId)))
        {
            throw new InvalidDataException("Settlement production catalog and location-plan catalog are not one-to-one.");
        }

        ArenaWorldMapSourceRecordV01[] records;
        records = (selectedMapIds is not null && selectedMapIds.Count > 0
            ? productionCatalog.Records.Where(record => selectedMapIds.Contains(record.MapId, StringComparer.Ordinal))
            : productionCatalog.Records)
            .OrderBy(record => record.MapId, StringComparer.Ordinal).ToArray();
        if (records.Length == 0) throw new InvalidDataException("Settlement atlas selection contains no active location records.");

        int succeeded = 0, resumed = 0;
        var failed = new List<string>();
        string runRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        Directory.CreateDirectory(runRoot);
        foreach (ArenaWorldMapSourceRecordV01 record in records)
        {
            try
            {
                // Single runs inside the try, so a map with duplicate plans is journaled as a
                // failed map rather than stopping the atlas.
                var plan = settlementCatalog.Plans.Single(value => value.MapId == record.MapId);
                ArenaMapBuildResultV01 result = CompileOne(
                    productionCatalog, record, options, plan, settlementInteriorCatalog: settlementInteriorCatalog);
                succeeded++;
                if (result.Resumed) resumed++;
            }
            catch (Exception exception) when (IsInfrastructureFailure(exception))
            {
                TryAppendInfrastructureAbort(runRoot, new { timestamp_utc = DateTimeOffset.UtcNow, outcome = "SETTLEMENT_MAP_COMPILE_ABORTED_INFRASTRUCTURE_FAILURE", record.MapId, failure = exception.GetType().Name, detail = exception.Message });
                throw;
            }
            catch (Exception exception)
            {
                failed.Add(record.MapId);
                AppendJournal(runRoot, new { timestamp_utc = DateTimeOffset.UtcNow, outcome = "SETTLEMENT_MAP_COMPILE_FAIL", record.MapId, failure = exception.GetType().Name, detail = exception.Message });
            }
        }

        // The summary counts only the selected records, not the whole catalog.
        var summary = new ArenaMapAtlasBuildSummaryV01(
            "ARENA_SETTLEMENT_MAP_ATLAS_BUILD_SUMMARY_V01", failed.Count == 0 ? "PASS" : "PARTIAL", CompilerId,
            options.RunId, records.Length, succeeded, resumed, failed.Count, failed,
            Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"), succeeded);
        WriteJson(Path.Combine(runRoot, "ARENA_SETTLEMENT_MAP_ATLAS_BUILD_SUMMARY_V01.json"), summary);
        return summary;
    }

    /// <summary>
    /// Builds the procedural dungeon atlas. Every bound dungeon location is
    /// composed from source at compile time.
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
        // A missing override state is replaced by the Empty instance and validated like any
        // supplied one.
        ArenaProceduralDungeonFourLevelOverrideStateV01 resolvedOverrideState = overrideState ?? ArenaProceduralDungeonFourLevelOverrideStateV01.Empty;
        resolvedOverrideState.Validate();
        // This production catalog is used only for the one-to-one check below; each map compiles
        // against the source catalog and the BLANK.MIF base record.
        ArenaWorldMapSourceCatalogV01 productionCatalog =
            ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonProductionCatalog(
                bindingRegistry,
                sourceCatalog,
                resolvedOverrideState);
        ArenaProceduralDungeonLocationBindingV01[] bindings;
        // Selection matches binding destination map ids; unknown ids are dropped and bindings
        // compile in ordinal destination-id order.
        bindings = (selectedMapIds is not null && selectedMapIds.Count > 0
            ? bindingRegistry.Bindings.Where(value => selectedMapIds.Contains(value.DestinationMapId, StringComparer.Ordinal))
            : bindingRegistry.Bindings)
            .OrderBy(value => value.DestinationMapId, StringComparer.Ordinal).ToArray();
        if (bindings.Length == 0) throw new InvalidDataException("Procedural-dungeon atlas selection contains no active world-location records.");
        // Every selected binding needs a production record with the same map and location id,
        // otherwise the whole call throws before compiling anything.
        if (bindings.Any(binding => !productionCatalog.Records.Any(
            record => record.MapId == binding.DestinationMapId && record.LocationId == binding.LocationId)))
            throw new InvalidDataException("Procedural-dungeon production catalog and binding registry are not one-to-one.");
        // Exactly one source record must use BLANK.MIF, compared ignoring case; zero or several
        // make Single throw before the loop, so no map is compiled.
        ArenaWorldMapSourceRecordV01 blankDescriptor = sourceCatalog.Records.Single(
            value => string.Equals(value.MifName, "BLANK.MIF", StringComparison.OrdinalIgnoreCase));
        int succeeded = 0, resumed = 0;
        var failed = new List<string>();
        string runRoot = Path.Combine(Path.GetFullPath(options.OutputRoot), "runs", Safe(options.RunId));
        Directory.CreateDirectory(runRoot);
        foreach (ArenaProceduralDungeonLocationBindingV01 binding in bindings)
        {
            try
            {
                // Building the request inside the try means a binding whose request cannot be
                // built is journaled with its location id as a failed map instead of ending the
                // run.
                ArenaRandomDungeonCompositionRequestV01 request =
                    ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonCompositionRequest(
                        binding,
                        bindingRegistry,
                        sourceCatalog,
                        resolvedOverrideState);
                // Every dungeon compiles from the same base descriptor; the request supplies the
                // output map id, so each gets its own results and artifact folders.
                ArenaMapBuildResultV01 result = CompileOne(
                    sourceCatalog,
                    blankDescriptor,
                    options,
                    randomDungeonRequest: request);
                succeeded++;
                if (result.Resumed) resumed++;
            }
            catch (Exception exception) when (IsInfrastructureFailure(exception))
            {
                TryAppendInfrastructureAbort(runRoot, new { timestamp_utc = DateTimeOffset.UtcNow, outcome = "PROCEDURAL_DUNGEON_MAP_COMPILE_ABORTED_INFRASTRUCTURE_FAILURE", binding.DestinationMapId, binding.LocationId, failure = exception.GetType().Name, detail = exception.Message });
                throw;
            }
            catch (Exception exception)
            {
                failed.Add(binding.DestinationMapId);
                AppendJournal(runRoot, new
                {
                    timestamp_utc = DateTimeOffset.UtcNow,
                    outcome = "PROCEDURAL_DUNGEON_MAP_COMPILE_FAIL",
                    binding.DestinationMapId,
                    binding.LocationId,
                    failure = exception.GetType().Name,
                    detail = exception.Message
                });
            }
        }
        var summary = new ArenaMapAtlasBuildSummaryV01(
            "ARENA_PROCEDURAL_DUNGEON_MAP_ATLAS_BUILD_SUMMARY_V01",
            failed.Count == 0 ? "PASS" : "PARTIAL",
            CompilerId,
            options.RunId,
            bindings.Length,
            succeeded,
            resumed,
            failed.Count,
            failed,
            Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"),
            succeeded);
        WriteJson(Path.Combine(runRoot, "ARENA_PROCEDURAL_DUNGEON_MAP_ATLAS_BUILD_SUMMARY_V01.json"), summary);
        return summary;
    }

    /// <summary>
    /// Phase names match ignoring case; each unknown name is reported once, in case-insensitive
    /// order, so ['loot', 'Foo', 'FOO', 'bar'] fails listing 'bar, Foo'. An empty sequence passes.
    /// </summary>
    public static void RequireSupportedPhaseFlags(IEnumerable<string> requestedPhases)
    {
        HashSet<string> supported = new(StringComparer.OrdinalIgnoreCase)
            { "PRESENTATION", "POPULATION", "LOOT", "AUTOMAP", "TRANSITIONS" };
        string[] unsupported = requestedPhases.Where(phase => !supported.Contains(phase))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        if (unsupported.Length > 0)
        {
            throw new NotSupportedException("Requested atlas phases are not connected at the current world-build stage and fail closed: "
                + string.Join(", ", unsupported));
        }
    }

    /// <summary>
    /// Turns each normalized transition, in transition-id order, into a runtime binding validated
    /// by kind and activation policy, throwing InvalidDataException on the first violation; a
    /// second pass checks that cell-to-cell transitions are paired or are permitted one-way walls
    /// and counts both.
    /// </summary>
    private static ArenaMapTransitionBindingPackageV01 BuildTransitionBindings(ArenaNormalizedMapPackage package)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        // ToDictionary throws ArgumentException on a duplicate level or cell id; that is not an IO
        // failure, so an atlas records the map as failed.
        var levels = package.Levels.ToDictionary(value => value.LevelId, StringComparer.Ordinal);
        var cells = package.CellRegistry.ToDictionary(value => value.CellId, StringComparer.Ordinal);
        var bindings = new List<ArenaMapTransitionBindingV01>(package.LevelTransitions.Count);
        foreach (ArenaNormalizedTransition transition in package.LevelTransitions.OrderBy(value => value.TransitionId, StringComparer.Ordinal))
        {
            // Checks for every kind: known level, non-negative coordinates, non-blank source asset
            // and authority, and an id prefixed by the map id and a colon, so map 'M1' accepts
            // 'M1:L000:x' but not 'M10:L000:x'.
            if (!levels.ContainsKey(transition.LevelId) || transition.X < 0 || transition.Y < 0
                || string.IsNullOrWhiteSpace(transition.SourceAssetId) || string.IsNullOrWhiteSpace(transition.Authority)
                || !transition.TransitionId.StartsWith(package.Identity.MapId + ":", StringComparison.Ordinal))
            {
                throw new InvalidDataException("TRANSITION_SOURCE_BINDING_INVALID:" + transition.TransitionId);
            }
            string destinationKind;
            string destinationMapId;
            string destinationLevelId;
            string destinationArrivalId;
            string arrivalResolution;
            string activationPolicy = transition.ActivationPolicy;
            // Default runtime for gate and level transitions; both interior kinds replace it with
            // the navigation runtime.
            string activationRuntime = "ArenaMapTransitionRuntimeV01->ArenaGameStartShellV01";
            // Only this exact transition id takes the gate branch; a DUNGEON_EXIT with any other
            // id reaches the unsupported-kind error.
            if (string.Equals(transition.TransitionId, "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48", StringComparison.Ordinal))
            {
                // Homeland selection is deliberately session-preselected, never cell-derived.
                if (!string.Equals(package.Identity.MapId, "ARENA-MAP-STARTING-DUNGEON-0001", StringComparison.Ordinal)
                    || !string.Equals(transition.Kind, "DUNGEON_EXIT", StringComparison.Ordinal)
                    || !string.Equals(transition.DestinationId, "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01", StringComparison.Ordinal)
                    || !string.Equals(transition.SourceAssetId, "GATE.IMG", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHIFT_GATE_TRANSITION_BINDING_INVALID");
                destinationKind = "RUNTIME_HOMELAND_LOCATION_SELECTION";
                destinationMapId = "SESSION_PRESELECTED_DESTINATION_MAP";
                destinationLevelId = "DESTINATION_STARTING_LEVEL";
                destinationArrivalId = "SESSION_PRESELECTED_WORLD_ARRIVAL_ANCHOR";
                arrivalResolution = "SESSION_PRESELECTED_SOURCE_WORLD_ARRIVAL";
                if (activationPolicy != "CONTACT_TRIGGER_ON_ENTER")
                    throw new InvalidDataException("SHIFT_GATE_ACTIVATION_POLICY_INVALID");
            }
            else if (transition.Kind is "LEVEL_UP" or "LEVEL_DOWN")
            {
                var destination = ArenaMapTransitionDestinationRuntimeV01.ParseCell(transition.DestinationId);
                var arrival = ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(package, destination);
                if (!string.Equals(destination.MapId, package.Identity.MapId, StringComparison.Ordinal)
                    || !levels.ContainsKey(destination.LevelId) || !cells.ContainsKey(destination.CellId))
                    throw new InvalidDataException("LEVEL_TRANSITION_DESTINATION_INVALID:" + transition.TransitionId);
                destinationKind = "MAP_LEVEL_CELL";
                destinationMapId = destination.MapId;
                destinationLevelId = destination.LevelId;
                destinationArrivalId = arrival.ArrivalCellId;
                arrivalResolution = arrival.Resolution;
                // A wall transition needs an approach cell one orthogonal step from the transition
                // cell with a compass direction: for a transition at (10,5), approach (10,6) gives
                // 0 + 1 = 1 and passes, (11,6) gives 2 and fails. The heading delta must equal the
                // fixed-level compiler's constant.
                if (activationPolicy == "FORWARD_COLLISION_SPECIAL_WALL")
                {
                    if (transition.SourceApproachX is null || transition.SourceApproachY is null
                        || transition.SourceApproachDirection is not ("N" or "E" or "S" or "W")
                        || Math.Abs(transition.SourceApproachX.Value - transition.X)
                            + Math.Abs(transition.SourceApproachY.Value - transition.Y) != 1
                        || transition.HeadingDelta512 != ArenaFixedMapLevelTransitionCompilerV01.SourceHeadingDelta512
                        || transition.ReciprocityPolicy is not ("RECIPROCAL_MARKER_REQUIRED" or "SOURCE_VALID_ONE_WAY"))
                        throw new InvalidDataException("LEVEL_TRANSITION_SOURCE_WALL_METADATA_INVALID:" + transition.TransitionId);
                }
                else if (activationPolicy == "CONTACT_TRIGGER_ON_ENTER")
                {
                    if (transition.ReciprocityPolicy != "RECIPROCAL_MARKER_REQUIRED")
                        throw new InvalidDataException("LEVEL_TRANSITION_TRIGGER_RECIPROCITY_INVALID:" + transition.TransitionId);
                }
                else
                    throw new InvalidDataException("LEVEL_TRANSITION_ACTIVATION_POLICY_INVALID:" + transition.TransitionId);
            }
            else if (transition.Kind == "INTERIOR_ENTER")
            {
                // The destination must contain ':arrival:' after at least one character and end in
                // ':arrival:INTERIOR_ENTRY'; the target map id is everything before the first
                // ':arrival:', so 'INT-4:arrival:INTERIOR_ENTRY' gives map 'INT-4'.
                const string suffix = ":arrival:";
                int separator = transition.DestinationId.IndexOf(suffix, StringComparison.Ordinal);
                if (separator <= 0
                    || !transition.DestinationId.EndsWith(":arrival:INTERIOR_ENTRY", StringComparison.Ordinal))
                    throw new InvalidDataException("INTERIOR_ENTER_DESTINATION_INVALID:" + transition.TransitionId);
                destinationKind = "MAP_ARRIVAL_ANCHOR";
                destinationMapId = transition.DestinationId[..separator];
                destinationLevelId = "DESTINATION_STARTING_LEVEL";
                destinationArrivalId = transition.DestinationId;
                arrivalResolution = "TARGET_PACKAGE_EXACT_ARRIVAL_ANCHOR";
                if (activationPolicy != "CONTACT_INTERACT") throw new InvalidDataException("INTERIOR_ENTER_ACTIVATION_POLICY_INVALID:" + transition.TransitionId);
                activationRuntime = "ArenaWorldMapNavigationRuntimeV01->ArenaGameStartShellV01";
            }
            else if (transition.Kind == "INTERIOR_EXIT")
            {
                // The destination has the form target:runtime-return:parent, and the parent must
                // be this map: in map 'P1', 'Q1:runtime-return:P1' yields destination map 'Q1'. A
                // missing separator, or one at index 0, is rejected.
                const string returnSuffix = ":runtime-return:";
                int returnSeparator = transition.DestinationId.IndexOf(returnSuffix, StringComparison.Ordinal);
                string parent = returnSeparator < 0
                    ? string.Empty
                    : transition.DestinationId[(returnSeparator + returnSuffix.Length)..];
                if (returnSeparator <= 0 || !string.Equals(parent, package.Identity.MapId, StringComparison.Ordinal))
                    throw new InvalidDataException("INTERIOR_EXIT_DESTINATION_INVALID:" + transition.TransitionId);
                destinationKind = "RUNTIME_PARENT_POSITION_RETURN";
                destinationMapId = transition.DestinationId[..returnSeparator];
                destinationLevelId = "RUNTIME_RECORDED_PARENT_LEVEL";
                destinationArrivalId = transition.DestinationId;
                arrivalResolution = "SESSION_MAP_NAVIGATION_STACK_EXACT_PARENT_POSITION";
                if (activationPolicy != "CONTACT_INTERACT") throw new InvalidDataException("INTERIOR_EXIT_ACTIVATION_POLICY_INVALID:" + transition.TransitionId);
                activationRuntime = "ArenaWorldMapNavigationRuntimeV01->ArenaGameStartShellV01";
            }
            else
            {
                // Any other kind fails the whole map rather than being skipped.
                throw new InvalidDataException("TRANSITION_KIND_UNSUPPORTED_FAIL_CLOSED:" + transition.Kind);
            }
            // Approach, heading, reciprocity and building-access values are carried over from the
            // transition for every kind, nulls included.
            bindings.Add(new ArenaMapTransitionBindingV01(transition.TransitionId,
                package.Identity.MapId, transition.LevelId,
                transition.X, transition.Y, transition.Kind, transition.DestinationId,
                destinationKind, destinationMapId, destinationLevelId,
                destinationArrivalId, arrivalResolution,
                transition.SourceAssetId, activationPolicy, activationRuntime,
                "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_TRANSITION_ID", transition.Authority)
            {
                SourceApproachX = transition.SourceApproachX,
                SourceApproachY = transition.SourceApproachY,
                SourceApproachDirection = transition.SourceApproachDirection,
                HeadingDelta512 = transition.HeadingDelta512,
                ReciprocityPolicy = transition.ReciprocityPolicy,
                BuildingAccess = transition.BuildingAccess
            });
        }
        // A cell-to-cell binding is reciprocal when some binding stands on its target level and
        // cell and targets its own level and cell back; comparing level ids and coordinates is
        // enough because the first pass required every such destination to be in this map.
        int reciprocalPairCount = 0, sourceValidOneWayCount = 0;
        foreach (ArenaMapTransitionBindingV01 binding in bindings.Where(value => value.DestinationKind == "MAP_LEVEL_CELL"))
        {
            ArenaMapCellDestinationV01 forwardTarget =
                ArenaMapTransitionDestinationRuntimeV01.ParseCell(binding.DestinationId);
            bool reciprocal = bindings.Any(candidate =>
            {
                if (candidate.DestinationKind != "MAP_LEVEL_CELL"
                    || !string.Equals(candidate.LevelId, forwardTarget.LevelId, StringComparison.Ordinal)
                    || candidate.X != forwardTarget.CellX || candidate.Y != forwardTarget.CellY)
                    return false;
                ArenaMapCellDestinationV01 target =
                    ArenaMapTransitionDestinationRuntimeV01.ParseCell(candidate.DestinationId);
                return string.Equals(target.LevelId, binding.LevelId, StringComparison.Ordinal)
                    && target.CellX == binding.X && target.CellY == binding.Y;
            });
            // Each side of a pair is counted, so stairs A to B and B to A add 2, halved to 1 pair
            // in the package.
            if (reciprocal)
            {
                if (binding.ReciprocityPolicy != "RECIPROCAL_MARKER_REQUIRED")
                    throw new InvalidDataException("LEVEL_TRANSITION_ONE_WAY_POLICY_HAS_RECIPROCAL:" + binding.TransitionId);
                reciprocalPairCount++;
            }
            else
            {
                if (binding.ReciprocityPolicy != "SOURCE_VALID_ONE_WAY"
                    || binding.ActivationPolicy != "FORWARD_COLLISION_SPECIAL_WALL")
                    throw new InvalidDataException("LEVEL_TRANSITION_RECIPROCAL_BINDING_MISSING:" + binding.TransitionId);
                sourceValidOneWayCount++;
            }
        }
        // The halved pair count goes in positionally, and the one-way count is set through its
        // init property.
        return new ArenaMapTransitionBindingPackageV01("ARENA_TRANSITION_PACKAGE_V01", TransitionCompilerId,
            package.Identity.MapId, package.Identity.MapFamily, bindings,
            reciprocalPairCount / 2, 0, "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_TRANSITION_ID",
            "RECONSTRUCT_FROM_SOURCE_PACKAGE_FOR_NEW_SESSION", 0)
        { SourceValidOneWayTransitionCount = sourceValidOneWayCount };
    }

    /// <summary>
    /// Binds each population container, in stable-id order, to its loot table and requires every
    /// container to resolve to the same table as the map; a container without a table reference
    /// throws, and a map with no containers yields an empty list.
    /// </summary>
    private static ArenaMapLootBindingPackageV02 BuildLootBindings(
        ArenaWorldMapSourceRecordV01 descriptor,
        ArenaPopulationCompilationPlanV01 population)
    {
        // Both sides go through Require, so the check below compares the values Require returns
        // rather than the raw references.
        string table = ArenaLootTableIdentityV02.Require(descriptor.LootTableReference);
        var containers = population.Containers.OrderBy(value => value.StableInstanceId, StringComparer.Ordinal)
            .Select(value => new ArenaMapLootBindingV02(
                value.StableInstanceId, value.SourceRecordId, value.MapId, value.Level, value.ContainerFamilyId,
                ArenaLootTableIdentityV02.Require(value.LootTableReference ?? throw new InvalidDataException("Container loot table reference is missing.")),
                value.LootAuthorityStatus, "DETERMINISTIC_LAZY_FIRST_INTERACTION_NO_REROLL",
                value.PersistenceProfileId))
            .ToArray();
        if (containers.Any(value => !string.Equals(value.LootTableReference, table, StringComparison.Ordinal)))
            throw new InvalidDataException("Container loot table does not match normalized map authority.");
        return new ArenaMapLootBindingPackageV02(
            "ARENA_LOOT_BINDING_PACKAGE_V02", "ARENA_LOOT_COMPILER_V02", descriptor.MapId,
            descriptor.MapFamily, table, "ENCOUNTER_POPULATION_AUTHORITY_NOT_ITEM_LOOT",
            containers, PersistenceScope: "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_STABLE_CONTAINER_ID",
            ReconstructionAction: "RECONSTRUCT_FROM_SOURCE_PACKAGE_AND_NEW_SESSION_RNG", FailureCount: 0);
    }

    /// <summary>
    /// Builds the manifest from descriptor identity and package contents: per-kind counts, sorted
    /// source-record-id lists for monster and NPC, loot and item anchors, and sorted anchor,
    /// transition and unresolved-field id lists.
    /// </summary>
    private static ArenaMapPackageManifestV01 BuildManifest(
        ArenaWorldMapSourceRecordV01 descriptor,
        ArenaNormalizedMapPackage package)
    {
        // The population total adds monster spawn and NPC anchors, the same figure CompileOne
        // stores in its result.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal)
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
        // Source ids are de-duplicated ordinally and sorted, so the lists do not depend on anchor
        // order; quest, NPC and transition id lists are sorted but not de-duplicated.
        string[] spriteFamilies = package.MonsterSpawnAnchors.Concat(package.NpcAnchors).Select(anchor => anchor.SourceRecordId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        string[] lootTables = package.LootAnchors.Select(anchor => anchor.SourceRecordId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        // The map's own loot table comes first, followed by the anchor loot ids, and stays in the
        // list even if it also appears among them.
        string[] dependencies = [descriptor.LootTableReference, .. lootTables];
        // The loot list passed after the sprite families keeps only ids containing CHEST or TREAS
        // in any case, e.g. 'chest01' and 'TREASURE_A' but not 'BARREL'; service NPCs are those
        // whose family contains SERVICE.
        return new ArenaMapPackageManifestV01(ManifestSchema, CompilerId, descriptor.MapId, descriptor.LocationId,
            descriptor.SourceRecordId, descriptor.SourceKind, descriptor.MapFamily, descriptor.PresentationProfile,
            descriptor.LocationBindingDisposition, package.SourceRecords, package.Levels, counts,
            spriteFamilies, lootTables.Where(value => value.Contains("CHEST", StringComparison.OrdinalIgnoreCase)
                || value.Contains("TREAS", StringComparison.OrdinalIgnoreCase)).ToArray(),
            package.ItemAnchors.Select(anchor => anchor.SourceRecordId).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            dependencies, package.QuestAnchors.Select(anchor => anchor.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            package.NpcAnchors.Where(anchor => anchor.Family.Contains("SERVICE", StringComparison.OrdinalIgnoreCase)).Select(anchor => anchor.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            package.NpcAnchors.Select(anchor => anchor.AnchorId).OrderBy(value => value, StringComparer.Ordinal).ToArray(), [],
            package.LevelTransitions.Select(transition => transition.TransitionId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            package.UnresolvedRawFieldDescriptors.Select(field => field.FieldId).OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_MAP_LEVEL_AND_STABLE_INSTANCE_ID", false);
    }

    /// <summary>
    /// Tries this map's result files newest first by descending ordinal name and returns the first
    /// that passed with the same fingerprint and whose every recorded artifact still exists with
    /// the same hash. A file that is not valid JSON makes Deserialize throw, which ends the search
    /// for that map.
    /// </summary>
    private static bool TryResume(string resultsRoot, string mapId, string fingerprint, out ArenaMapBuildResultV01 result)
    {
        result = null!;
        foreach (string path in Directory.EnumerateFiles(resultsRoot, Safe(mapId) + "--attempt-*.json", SearchOption.TopDirectoryOnly).OrderByDescending(value => value, StringComparer.Ordinal))
        {
            ArenaMapBuildResultV01? candidate = JsonSerializer.Deserialize<ArenaMapBuildResultV01>(File.ReadAllText(path), ReadOptions);
            // A result with an empty hash map passes the artifact check once its folder exists,
            // since All is true on an empty set.
            if (candidate is null || candidate.Result != "PASS" || candidate.InputFingerprint != fingerprint
                || !Directory.Exists(candidate.ArtifactDirectory) || !candidate.ArtifactHashes.All(pair =>
                    File.Exists(Path.Combine(candidate.ArtifactDirectory, pair.Key))
                    && string.Equals(Sha256File(Path.Combine(candidate.ArtifactDirectory, pair.Key)), pair.Value, StringComparison.Ordinal)))
            {
                continue;
            }
            result = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Creates the run folder if needed and appends one compact JSON object per line, UTF-8 without
    /// a byte-order mark; these options are not indented, which keeps each entry on a single line.
    /// </summary>
    private static void AppendJournal(string runRoot, object value)
    {
        Directory.CreateDirectory(runRoot);
        string line = JsonSerializer.Serialize(value, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        File.AppendAllText(Path.Combine(runRoot, "ARENA_MAP_ATLAS_PROGRESS_V01.jsonl"), line + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Requires an existing source root, the one accepted profile exactly, and non-blank run id,
    /// normalized root and output root; a missing source root throws DirectoryNotFoundException
    /// naming its full path.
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

    /// <summary>IO and access errors abort an atlas run; any other failure is recorded per map.</summary>
    private static bool IsInfrastructureFailure(Exception exception)
        => exception is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Swallows any error from the journal write so the caller's rethrow reports the IO failure
    /// that stopped the run, not a second one from the journal.
    /// </summary>
    private static void TryAppendInfrastructureAbort(string runRoot, object value)
    {
        try { AppendJournal(runRoot, value); } catch { }
    }

    /// <summary>
    /// Creates the parent folder, turns CRLF into LF and ends the text with one newline, written as
    /// UTF-8 without a byte-order mark, so the same value gives the same bytes and hash on any
    /// platform.
    /// </summary>
    private static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Upper-cases, replaces each run of characters outside A-Z, 0-9, dot, underscore and hyphen
    /// with one hyphen, and trims hyphens from both ends: 'run 7/a' becomes 'RUN-7-A', and a blank
    /// value such as two spaces ends up empty and becomes 'UNNAMED'.
    /// </summary>
    private static string Safe(string value)
    {
        string safe = Regex.Replace(value.ToUpperInvariant(), "[^A-Z0-9._-]+", "-").Trim('-');
        return safe.Length == 0 ? "UNNAMED" : safe;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns 64 lower-case hex characters, the same case
    /// Sha256File returns, so ordinal comparisons between the two hold.
    /// </summary>
    private static string Sha256Text(string value)
    {
        using SHA256 sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Lower-cases the file hash so it compares ordinally with stored result hashes and with
    /// Sha256Text output.
    /// </summary>
    private static string Sha256File(string path) => Hashing.Sha256File(path).ToLowerInvariant();
}
