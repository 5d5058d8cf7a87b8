/*
 * Compiles the level-change markers (LevelUp and LevelDown) of fixed story maps into a
 * hash-checked source audit and a runtime registry, each written as snake_case JSON. BuildAudit
 * reads each bound MIF and its INF files through the file provider and checks their SHA-256
 * hashes. It then parses them, builds level structures and navigation plans, and turns each
 * transition marker into a source-marker record tied to an INF directive and a voxel texture.
 * BuildRuntimeRegistry runs BuildAudit first, then imports a normalized map package for each
 * binding to find each marker's one walkable approach cell, its target level and any reciprocal
 * marker. BuildSingleMapRuntimeMarkers does both stages for one catalog record and also accepts
 * partners offset by one cell. Each builder validates its result before returning it, and each
 * writer validates again before writing.
 */
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public static class ArenaFixedMapLevelTransitionCompilerV01
{
    /// <summary>
    /// Stamped into both registries as their CompilerId.
    /// </summary>
    public const string CompilerId =
        "ARENA_FIXED_MAP_LEVEL_TRANSITION_COMPILER_V01";
    public const string AuditSchema =
        "ARENA_FIXED_MAP_LEVEL_TRANSITION_SOURCE_AUDIT_V01";
    public const string RuntimeSchema =
        "ARENA_FIXED_MAP_LEVEL_TRANSITION_RUNTIME_REGISTRY_V01";
    /// <summary>
    /// Written as the pairing disposition of every audit map and of the audit registry, because the
    /// audit only lists markers; pairing them with destinations happens in the runtime builders.
    /// </summary>
    public const string PairingPending =
        "SOURCE_MARKERS_ENUMERATED_DESTINATION_PAIRING_PENDING";

    /// <summary>
    /// These values are copied verbatim into runtime registry fields and appended to every runtime
    /// marker's Authority string.
    /// </summary>
    public const string OriginalExecutableSha256 =
        "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const string SpecialWallConsumerPhysicalOffset = "0x1F76F";
    public const string ForwardWallLookupPhysicalOffset = "0x0FDAA";
    public const string SourceActivationContract =
        "ATTEMPT_FORWARD_MOVEMENT_INTO_FACED_SPECIAL_MAP1_WALL";
    /// <summary>
    /// Copied into HeadingDelta512 for each valid runtime marker and into the runtime registry;
    /// boundary-blocked markers carry 0 instead.
    /// </summary>
    public const int SourceHeadingDelta512 = 256;

    public const int ExpectedMapCount = 16;
    public const int ExpectedLevelCount = 39;
    public const int ExpectedSourceMarkerCount = 75;
    public const int ExpectedValidTransitionCount = 59;
    public const int ExpectedBoundaryBlockedCount = 16;
    public const int ExpectedReciprocalPairCount = 29;
    public const int ExpectedSourceValidOneWayCount = 1;

    /// <summary>
    /// Set when the target level index falls inside the map's level range. The boundary value
    /// covers a LevelUp on level 0 (target -1) or a LevelDown on the last level (target equals the
    /// level count).
    /// </summary>
    public const string ValidDisposition = "VALID_LEVEL_CHANGE";
    public const string BoundaryBlockedDisposition =
        "BOUNDARY_BLOCKED_BY_EXECUTABLE_RANGE_CHECK";

    /// <summary>
    /// Shared by both writers: indented output with snake_case lower names, so a property such as
    /// MarkerCount is written as marker_count.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Builds the audit by walking the bindings in province and slot order. For each binding it
    /// verifies and parses the MIF and its INF files, then collects every LevelUp and LevelDown
    /// marker with the INF directive and texture that back it. Any hash mismatch, count mismatch,
    /// out-of-level coordinate or missing directive throws InvalidDataException, so a returned
    /// audit has passed every check and its own Validate.
    /// </summary>
    public static ArenaFixedMapLevelTransitionAuditRegistryV01 BuildAudit(
        string arenaDirectory,
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        ArenaFixedStoryLocationBindingRegistryV01 bindings)
    {
        // Whitespace-only input is rejected as well as null or empty input.
        if (string.IsNullOrWhiteSpace(arenaDirectory))
            throw new ArgumentException(
                "Arena directory is required.", nameof(arenaDirectory));
        // Both inputs are validated before any file is read. They must also agree on the
        // GLOBAL.BSA hash, because each binding is resolved against this catalog's records below.
        sourceCatalog.Validate();
        bindings.Validate();
        if (bindings.GlobalBsaSha256 != sourceCatalog.GlobalBsaSha256)
            throw new InvalidDataException(
                "Fixed-story bindings and source catalog do not share one "
                + "GLOBAL.BSA identity.");

        // The path is made absolute once, and every MIF and INF read below goes through this one
        // provider.
        var root = Path.GetFullPath(arenaDirectory);
        var provider = ArenaFileProvider.Open(root);
        var mapAudits = new List<ArenaFixedMapLevelTransitionMapAuditV01>(
            bindings.BindingCount);
        var markers = new List<ArenaFixedMapLevelTransitionSourceMarkerV01>();

        // Ordering by province and then slot makes the order of map audits and of collected
        // markers the same on every run, whatever order the bindings arrive in.
        foreach (var binding in bindings.Bindings
            .OrderBy(value => value.ProvinceIndex)
            .ThenBy(value => value.SourceSlot))
        {
            // Single throws when no catalog record, or more than one, matches both the source
            // record id and the MIF name (case-insensitive).
            var source = sourceCatalog.Records.Single(value =>
                value.SourceRecordId == binding.SourceRecordId
                && string.Equals(
                    value.MifName,
                    binding.NumericMifName,
                    StringComparison.OrdinalIgnoreCase));
            var mif = provider.ReadAllBytes(binding.NumericMifName);
            // The hash is checked before parsing, so parsed data always comes from the exact bytes
            // the binding names.
            RequireHash(mif.Bytes, binding.NumericMifSha256,
                binding.NumericMifName);
            var parsed = MifParser.Parse(binding.NumericMifName, mif.Bytes);
            // A parse with any error, or one that yields a level count different from the
            // catalog's, stops the whole audit.
            if (parsed.Errors.Count != 0
                || parsed.ParsedLevelCount != source.Levels.Count)
            {
                throw new InvalidDataException(
                    "Fixed-story MIF parse/level denominator failed: "
                    + binding.NumericMifName + ".");
            }

            // Keys are normalized so that "town.inf" and "TOWN" land on the same key. ToDictionary
            // throws if two catalog INF entries normalize to the same name.
            var expectedInfos = source.InfSources.ToDictionary(
                value => NormalizeInfoName(value.Filename),
                StringComparer.OrdinalIgnoreCase);
            var infos = new Dictionary<string, InfMetadata>(
                StringComparer.OrdinalIgnoreCase);
            // INF files are read in ordinal filename order and hash-checked one by one. They are
            // stored under normalized keys so that ResolveLevelInfo finds them whatever case or
            // extension the level references use.
            foreach (var expected in expectedInfos.Values
                .OrderBy(value => value.Filename, StringComparer.Ordinal))
            {
                var info = provider.ReadAllBytes(expected.Filename);
                RequireHash(info.Bytes, expected.Sha256,
                    expected.Filename);
                infos[NormalizeInfoName(expected.Filename)] =
                    InfParser.Parse(expected.Filename, info);
            }
            // The layer grids come from the raw MIF bytes. Together with the parsed metadata and
            // the INF list in ordinal order, they feed the structure builder, whose output the
            // navigation planner then uses.
            var layers = MifLayerGridExtractor.Extract(mif.Bytes);
            var infMetadata = infos.Values
                .OrderBy(value => value.Filename, StringComparer.Ordinal)
                .ToArray();
            var structures = ArenaLevelStructureBuilder.Build(
                parsed, layers, infMetadata);
            var navigation = ArenaNavigationPlanner.Build(
                parsed, structures, infMetadata);
            // Each catalog level needs exactly one structure and one navigation plan, because the
            // loop below pairs them by level index with Single.
            if (structures.Count != source.Levels.Count
                || navigation.Count != structures.Count)
            {
                throw new InvalidDataException(
                    "Fixed-story structure/navigation denominator failed: "
                    + binding.NumericMifName + ".");
            }

            // Records where this map's markers start in the shared list, so Skip can take out just
            // this map's markers for its audit entry.
            var mapFirstMarker = markers.Count;
            foreach (var plan in navigation.OrderBy(value => value.LevelIndex))
            {
                var structure = structures.Single(value =>
                    value.LevelIndex == plan.LevelIndex);
                // Finds the INF that owns this level, then the catalog entry for that INF so its
                // expected hash can be copied into each marker.
                var levelInfo = ResolveLevelInfo(
                    parsed, plan.LevelIndex, infos);
                var expectedInfo = expectedInfos[
                    NormalizeInfoName(levelInfo.Filename)];
                // Only the two level-change kinds are kept. They are sorted by Y, then X, then
                // kind in ordinal order, so on a shared cell "LevelDown" comes before "LevelUp".
                foreach (var marker in plan.TransitionMarkers
                    .Where(value =>
                        value.Kind is "LevelUp" or "LevelDown")
                    .OrderBy(value => value.Y)
                    .ThenBy(value => value.X)
                    .ThenBy(value => value.Kind, StringComparer.Ordinal))
                {
                    // A marker must fall inside the level's Width by Height grid. The error text
                    // names the MIF, the zero-padded level and the coordinates.
                    if (marker.X >= structure.Width
                        || marker.Y >= structure.Height)
                        throw new InvalidDataException(
                            "Fixed-story transition marker is outside the "
                            + "source level: " + binding.NumericMifName + ":L"
                            + plan.LevelIndex.ToString("D3") + ":" + marker.X
                            + ":" + marker.Y + ".");

                    // LevelUp maps to the *LEVELUP directive and LevelDown to *LEVELDOWN. The
                    // owning INF must declare a special texture id for that directive, or the
                    // marker has no source backing.
                    var directive = marker.Kind == "LevelUp"
                        ? "*LEVELUP"
                        : "*LEVELDOWN";
                    if (!levelInfo.SpecialTextureIds.TryGetValue(
                            directive,
                            out var textureIndex))
                        throw new InvalidDataException(
                            "Transition marker has no owning INF directive: "
                            + levelInfo.Filename + ":" + directive + ".");
                    // The texture id must match exactly one voxel table entry. No match throws
                    // InvalidDataException, and SingleOrDefault throws if more than one entry
                    // shares the index.
                    var texture = levelInfo.VoxelTextureEntries
                        .SingleOrDefault(value => value.Index == textureIndex)
                        ?? throw new InvalidDataException(
                            "Transition directive resolves outside the INF "
                            + "voxel table: " + levelInfo.Filename + ":"
                            + directive + ":" + textureIndex + ".");
                    // For example, map id "m1", level 2 and a LevelUp at (7,13) give
                    // "m1:L002:source-marker:levelup:07:13". D2 only pads to two digits, so a
                    // coordinate of 100 or more prints in full.
                    var markerId = binding.DestinationMapId + ":L"
                        + plan.LevelIndex.ToString("D3")
                        + ":source-marker:" + marker.Kind.ToLowerInvariant()
                        + ":" + marker.X.ToString("D2") + ":"
                        + marker.Y.ToString("D2");
                    // Hashes are lowercased, so the output does not depend on the case used in the
                    // catalog. Authority joins the MIF cell ("NAME:MAP1:L002:07:13") with the INF
                    // directive, texture index and texture filename, separated by a semicolon.
                    markers.Add(new ArenaFixedMapLevelTransitionSourceMarkerV01(
                        MarkerId: markerId,
                        MapId: binding.DestinationMapId,
                        LocationId: binding.LocationId,
                        SourceRecordId: binding.SourceRecordId,
                        NumericMifName: binding.NumericMifName,
                        NumericMifSha256:
                            binding.NumericMifSha256.ToLowerInvariant(),
                        SemanticMifName: binding.SemanticMifName,
                        LevelIndex: plan.LevelIndex,
                        InfFilename: NormalizeInfoName(levelInfo.Filename),
                        InfSha256: expectedInfo.Sha256.ToLowerInvariant(),
                        Kind: marker.Kind,
                        Directive: directive,
                        VoxelTextureIndex: textureIndex,
                        SourceAssetId: texture.Filename,
                        X: marker.X,
                        Y: marker.Y,
                        SourceLayer: marker.SourceLayer,
                        SourceKind: marker.SourceKind,
                        SourceValue: marker.SourceValue,
                        SourceHexValue: marker.SourceHexValue,
                        Authority:
                            binding.NumericMifName + ":MAP1:L"
                            + plan.LevelIndex.ToString("D3") + ":"
                            + marker.X.ToString("D2") + ":"
                            + marker.Y.ToString("D2") + ";"
                            + NormalizeInfoName(levelInfo.Filename) + ":"
                            + directive + ":" + textureIndex + ":"
                            + texture.Filename));
                }
            }
            // Takes only the markers added for this binding, counting from the index saved before
            // its level loop.
            var mapMarkers = markers.Skip(mapFirstMarker).ToArray();
            // Each map entry records level and marker counts and stays marked as pairing pending.
            mapAudits.Add(new ArenaFixedMapLevelTransitionMapAuditV01(
                MapId: binding.DestinationMapId,
                LocationId: binding.LocationId,
                NumericMifName: binding.NumericMifName,
                SemanticMifName: binding.SemanticMifName,
                LevelCount: structures.Count,
                LevelUpMarkerCount: mapMarkers.Count(value =>
                    value.Kind == "LevelUp"),
                LevelDownMarkerCount: mapMarkers.Count(value =>
                    value.Kind == "LevelDown"),
                MarkerCount: mapMarkers.Length,
                PairingDisposition: PairingPending));
        }

        // Totals are summed over all maps. The markers are sorted again by map id (ordinal),
        // level, Y, X and kind, so the saved order does not depend on the province and slot order
        // used while collecting them.
        var audit = new ArenaFixedMapLevelTransitionAuditRegistryV01(
            Schema: AuditSchema,
            Result: "PASS",
            CompilerId: CompilerId,
            GlobalBsaSha256: sourceCatalog.GlobalBsaSha256,
            BindingCount: bindings.BindingCount,
            MapCount: mapAudits.Count,
            LevelCount: mapAudits.Sum(value => value.LevelCount),
            LevelUpMarkerCount: markers.Count(value =>
                value.Kind == "LevelUp"),
            LevelDownMarkerCount: markers.Count(value =>
                value.Kind == "LevelDown"),
            MarkerCount: markers.Count,
            PairingDisposition: PairingPending,
            Maps: mapAudits,
            Markers: markers.OrderBy(value => value.MapId,
                    StringComparer.Ordinal)
                .ThenBy(value => value.LevelIndex)
                .ThenBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal)
                .ToArray());
        // The finished audit is validated before it is returned, so a caller never receives an
        // audit that fails Validate.
        audit.Validate();
        return audit;
    }

    /// <summary>
    /// Validates the audit again before writing, so an audit that fails Validate never reaches
    /// disk.
    /// </summary>
    public static void WriteAudit(
        ArenaFixedMapLevelTransitionAuditRegistryV01 registry,
        string path)
    {
        registry.Validate();
        var output = Path.GetFullPath(path);
        // Creates any missing parent folders of the resolved output path.
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Writes the JSON with one trailing newline, as UTF-8 without a byte-order mark.
        File.WriteAllText(output,
            JsonSerializer.Serialize(registry, JsonOptions) + "\n",
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Runs BuildAudit, so all sources are read and hash-checked again, and uses its markers as the
    /// only marker input. For each binding it imports the normalized package, finds each marker's
    /// single walkable neighbour, works out the target level and looks for an opposite-kind marker
    /// on the same cell of that level. It then counts valid, boundary-blocked, reciprocal and
    /// one-way transitions per map and in total.
    /// </summary>
    public static ArenaFixedMapLevelTransitionRuntimeRegistryV01
        BuildRuntimeRegistry(
            string arenaDirectory,
            ArenaWorldMapSourceCatalogV01 sourceCatalog,
            ArenaFixedStoryLocationBindingRegistryV01 bindings)
    {
        var audit = BuildAudit(arenaDirectory, sourceCatalog, bindings);
        var maps = new List<ArenaFixedMapLevelTransitionRuntimeMapV01>(
            bindings.BindingCount);
        var markers = new List<ArenaFixedMapLevelTransitionRuntimeMarkerV01>(
            audit.MarkerCount);
        foreach (var binding in bindings.Bindings
            .OrderBy(value => value.ProvinceIndex)
            .ThenBy(value => value.SourceSlot))
        {
            // Resolves the same catalog record as BuildAudit, with the same exactly-one-match
            // rule.
            var source = sourceCatalog.Records.Single(value =>
                value.SourceRecordId == binding.SourceRecordId
                && string.Equals(
                    value.MifName,
                    binding.NumericMifName,
                    StringComparison.OrdinalIgnoreCase));
            // The import request is taken from the catalog, with a with-expression that clears the
            // transition rules and required kinds and marks transition certification as
            // NOT_PRESENT.
            var package = ArenaNormalizedMapImporterV02.Import(
                ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                    sourceCatalog, source, arenaDirectory) with
                {
                    TransitionRules = [],
                    RequiredTransitionKinds = [],
                    TransitionCertification = "NOT_PRESENT"
                });
            // Takes this binding's audit markers in level, Y, X and kind order.
            var sourceMarkers = audit.Markers
                .Where(value => value.MapId == binding.DestinationMapId)
                .OrderBy(value => value.LevelIndex)
                .ThenBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal)
                .ToArray();
            // Saved so that Skip can take out this map's runtime markers for its per-map counts.
            var firstMarker = markers.Count;
            foreach (var marker in sourceMarkers)
            {
                // Package cell ids use the catalog record's MapId, while marker ids use the
                // binding's destination map id, so the level id is built from source.MapId here.
                var sourceLevelId = source.MapId + ":L"
                    + marker.LevelIndex.ToString("D3");
                // Candidates are the four orthogonal neighbours (Manhattan distance 1) on the
                // marker's level that are not solid and can be walked, with or without an open
                // door. Sorting fixes their order.
                var approaches = package.CellRegistry
                    .Where(value =>
                        value.LevelId == sourceLevelId
                        && Math.Abs(value.X - marker.X)
                            + Math.Abs(value.Y - marker.Y) == 1
                        && !value.Solid
                        && (value.WalkableWithoutDoors
                            || value.WalkableWhenDoorOpen))
                    .OrderBy(value => value.Y)
                    .ThenBy(value => value.X)
                    .ToArray();
                // Exactly one approach is required. This check covers every marker here,
                // boundary-blocked ones included.
                if (approaches.Length != 1)
                    throw new InvalidDataException(
                        "Fixed-map special wall requires one exact source "
                        + "approach: " + marker.MarkerId + ":"
                        + approaches.Length + ".");
                var approach = approaches[0];
                // The direction runs from the marker to its approach. For example, a marker at
                // (10,5) with approach (10,4) gives deltas (0,-1), which is "N".
                var forwardDirection = CardinalDirection(
                    approach.X - marker.X, approach.Y - marker.Y);
                // LevelUp targets the level index minus one and LevelDown the index plus one. For
                // example, a LevelUp on level 0 targets -1.
                var targetLevel = marker.Kind == "LevelUp"
                    ? marker.LevelIndex - 1
                    : marker.LevelIndex + 1;
                // The target must lie in 0 to the level count minus one. With 3 levels, a
                // LevelDown on level 2 targets 3 and is boundary-blocked.
                var valid = targetLevel >= 0
                    && targetLevel < package.Levels.Count;
                var transitionKind = marker.Kind == "LevelUp"
                    ? "LEVEL_UP"
                    : "LEVEL_DOWN";
                // For example, a valid LevelUp on level 2 at (7,13) of map "m1" gives
                // "m1:L002:transition:level-up:07:13". A blocked marker gets an empty id.
                var transitionId = valid
                    ? marker.MapId + ":L" + marker.LevelIndex.ToString("D3")
                        + ":transition:" + transitionKind.ToLowerInvariant()
                            .Replace('_', '-') + ":"
                        + marker.X.ToString("D2") + ":"
                        + marker.Y.ToString("D2")
                    : "";
                // The destination is the same X and Y on the target level, such as
                // "m1:L001:cell:07:13".
                var destinationCellId = valid
                    ? marker.MapId + ":L" + targetLevel.ToString("D3")
                        + ":cell:" + marker.X.ToString("D2") + ":"
                        + marker.Y.ToString("D2")
                    : "";
                // The reciprocal is an opposite-kind marker of the same map at the same cell on
                // the target level. A blocked marker never looks for one.
                var destinationRecord = valid
                    ? audit.Markers.SingleOrDefault(value =>
                        value.MapId == marker.MapId
                        && value.LevelIndex == targetLevel
                        && value.X == marker.X
                        && value.Y == marker.Y
                        && value.Kind == (marker.Kind == "LevelUp"
                            ? "LevelDown"
                            : "LevelUp"))
                    : null;
                // There are three outcomes: blocked, valid with no matching marker (one-way), or
                // valid with a matching marker (reciprocal).
                var policy = !valid
                    ? "NOT_APPLICABLE_BOUNDARY_BLOCKED"
                    : destinationRecord == null
                        ? "SOURCE_VALID_ONE_WAY"
                        : "RECIPROCAL_MARKER_REQUIRED";
                // Blocked markers keep their approach cell and direction but get no transition or
                // destination id, activation NOT_RUNTIME_BOUND and a heading delta of 0.
                markers.Add(new ArenaFixedMapLevelTransitionRuntimeMarkerV01(
                    SourceMarkerId: marker.MarkerId,
                    TransitionId: transitionId,
                    MapId: marker.MapId,
                    LocationId: marker.LocationId,
                    SourceRecordId: marker.SourceRecordId,
                    NumericMifName: marker.NumericMifName,
                    NumericMifSha256: marker.NumericMifSha256,
                    SemanticMifName: marker.SemanticMifName,
                    LevelIndex: marker.LevelIndex,
                    Kind: marker.Kind,
                    Directive: marker.Directive,
                    SourceAssetId: marker.SourceAssetId,
                    X: marker.X,
                    Y: marker.Y,
                    TargetLevelIndex: targetLevel,
                    Disposition: valid
                        ? ValidDisposition
                        : BoundaryBlockedDisposition,
                    DestinationId: destinationCellId,
                    SourceApproachX: approach.X,
                    SourceApproachY: approach.Y,
                    SourceApproachDirection: forwardDirection,
                    ActivationPolicy: valid
                        ? "FORWARD_COLLISION_SPECIAL_WALL"
                        : "NOT_RUNTIME_BOUND",
                    HeadingDelta512: valid
                        ? SourceHeadingDelta512
                        : 0,
                    ReciprocityPolicy: policy,
                    ReciprocalSourceMarkerId:
                        destinationRecord?.MarkerId ?? "",
                    Authority:
                        marker.Authority
                        + ";ARENA.EXE:" + OriginalExecutableSha256
                        + ":consumer@" + SpecialWallConsumerPhysicalOffset
                        + ":forward-wall@"
                        + ForwardWallLookupPhysicalOffset));
            }
            // Per-map counts are taken from the markers added since firstMarker.
            var mapRecords = markers.Skip(firstMarker).ToArray();
            maps.Add(new ArenaFixedMapLevelTransitionRuntimeMapV01(
                MapId: binding.DestinationMapId,
                LocationId: binding.LocationId,
                NumericMifName: binding.NumericMifName,
                SemanticMifName: binding.SemanticMifName,
                LevelCount: package.Levels.Count,
                SourceMarkerCount: mapRecords.Length,
                ValidTransitionCount: mapRecords.Count(value =>
                    value.Disposition == ValidDisposition),
                BoundaryBlockedCount: mapRecords.Count(value =>
                    value.Disposition == BoundaryBlockedDisposition),
                ReciprocalTransitionCount: mapRecords.Count(value =>
                    value.ReciprocityPolicy
                        == "RECIPROCAL_MARKER_REQUIRED"),
                SourceValidOneWayCount: mapRecords.Count(value =>
                    value.ReciprocityPolicy
                        == "SOURCE_VALID_ONE_WAY")));
        }
        // The registry copies the executable identity and activation constants and sums per-map
        // level counts.
        var registry = new ArenaFixedMapLevelTransitionRuntimeRegistryV01(
            Schema: RuntimeSchema,
            Result: "PASS",
            CompilerId: CompilerId,
            GlobalBsaSha256: sourceCatalog.GlobalBsaSha256,
            OriginalExecutableSha256: OriginalExecutableSha256,
            SpecialWallConsumerPhysicalOffset:
                SpecialWallConsumerPhysicalOffset,
            ForwardWallLookupPhysicalOffset: ForwardWallLookupPhysicalOffset,
            ActivationContract: SourceActivationContract,
            HeadingDelta512: SourceHeadingDelta512,
            BindingCount: bindings.BindingCount,
            MapCount: maps.Count,
            LevelCount: maps.Sum(value => value.LevelCount),
            SourceMarkerCount: markers.Count,
            ValidTransitionCount: markers.Count(value =>
                value.Disposition == ValidDisposition),
            BoundaryBlockedCount: markers.Count(value =>
                value.Disposition == BoundaryBlockedDisposition),
            ReciprocalPairCount: markers.Count(value =>
                value.ReciprocityPolicy == "RECIPROCAL_MARKER_REQUIRED") / 2,
            SourceValidOneWayCount: markers.Count(value =>
                value.ReciprocityPolicy == "SOURCE_VALID_ONE_WAY"),
            Maps: maps,
            Markers: markers.OrderBy(value => value.MapId,
                    StringComparer.Ordinal)
                .ThenBy(value => value.LevelIndex)
                .ThenBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal)
                .ToArray());
        // Validated before returning, just like the audit.
        registry.Validate();
        return registry;
    }

    /// <summary>
    /// Validates before writing, then writes the same indented snake_case JSON, trailing newline
    /// and BOM-free UTF-8 as WriteAudit.
    /// </summary>
    public static void WriteRuntimeRegistry(
        ArenaFixedMapLevelTransitionRuntimeRegistryV01 registry,
        string path)
    {
        registry.Validate();
        var output = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        File.WriteAllText(output,
            JsonSerializer.Serialize(registry, JsonOptions) + "\n",
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Does the audit and runtime steps for one catalog record under the caller's destination map
    /// id, location id and semantic MIF name. It differs from BuildRuntimeRegistry in two ways.
    /// Approach cells are only required for markers whose target level exists. A marker with no
    /// reciprocal on the same cell may also pair with an opposite-kind marker one cell away, when
    /// their approach cells point at each other. The markers are returned sorted rather than
    /// wrapped in a registry.
    /// </summary>
    public static IReadOnlyList<
        ArenaFixedMapLevelTransitionRuntimeMarkerV01>
        BuildSingleMapRuntimeMarkers(
            string arenaDirectory,
            ArenaWorldMapSourceCatalogV01 sourceCatalog,
            ArenaWorldMapSourceRecordV01 source,
            string destinationMapId,
            string destinationLocationId,
            string semanticMifName)
    {
        // All four identity strings must be non-blank, because they make up every marker and
        // transition id below.
        if (string.IsNullOrWhiteSpace(arenaDirectory)
            || string.IsNullOrWhiteSpace(destinationMapId)
            || string.IsNullOrWhiteSpace(destinationLocationId)
            || string.IsNullOrWhiteSpace(semanticMifName))
            throw new ArgumentException(
                "Single fixed-map transition identity is incomplete.");
        sourceCatalog.Validate();
        // The catalog must hold exactly one record with the same source id, map id and MIF name,
        // and that record must compare equal to the supplied source.
        if (sourceCatalog.Records.Single(value =>
                value.SourceRecordId == source.SourceRecordId
                && value.MapId == source.MapId
                && string.Equals(
                    value.MifName,
                    source.MifName,
                    StringComparison.OrdinalIgnoreCase)) != source)
            throw new InvalidDataException(
                "Single fixed-map source is not byte-for-byte owned by the "
                + "catalog.");

        // Reading and checking follow BuildAudit, but against the record's own MifSha256 rather
        // than a binding's hash.
        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        var mif = provider.ReadAllBytes(source.MifName);
        RequireHash(mif.Bytes, source.MifSha256, source.MifName);
        var parsed = MifParser.Parse(source.MifName, mif.Bytes);
        if (parsed.Errors.Count != 0
            || parsed.ParsedLevelCount != source.Levels.Count)
            throw new InvalidDataException(
                "Single fixed-map MIF parse/level denominator failed: "
                + source.MifName);

        // Keys are normalized INF names, so ResolveLevelInfo can match level references
        // case-insensitively, with or without the .INF extension.
        var expectedInfos = source.InfSources.ToDictionary(
            value => NormalizeInfoName(value.Filename),
            StringComparer.OrdinalIgnoreCase);
        var infos = new Dictionary<string, InfMetadata>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var expected in expectedInfos.Values
            .OrderBy(value => value.Filename, StringComparer.Ordinal))
        {
            var info = provider.ReadAllBytes(expected.Filename);
            RequireHash(info.Bytes, expected.Sha256, expected.Filename);
            infos[NormalizeInfoName(expected.Filename)] =
                InfParser.Parse(expected.Filename, info);
        }
        var layers = MifLayerGridExtractor.Extract(mif.Bytes);
        var infMetadata = infos.Values
            .OrderBy(value => value.Filename, StringComparer.Ordinal)
            .ToArray();
        var structures = ArenaLevelStructureBuilder.Build(
            parsed, layers, infMetadata);
        var navigation = ArenaNavigationPlanner.Build(
            parsed, structures, infMetadata);
        // Each catalog level needs exactly one structure and one plan, because the marker loop
        // pairs them by level index with Single.
        if (structures.Count != source.Levels.Count
            || navigation.Count != structures.Count)
            throw new InvalidDataException(
                "Single fixed-map structure/navigation denominator failed: "
                + source.MifName);

        var sourceMarkers =
            new List<ArenaFixedMapLevelTransitionSourceMarkerV01>();
        foreach (var plan in navigation.OrderBy(value => value.LevelIndex))
        {
            var structure = structures.Single(value =>
                value.LevelIndex == plan.LevelIndex);
            var levelInfo = ResolveLevelInfo(
                parsed, plan.LevelIndex, infos);
            var expectedInfo = expectedInfos[
                NormalizeInfoName(levelInfo.Filename)];
            // Kinds are filtered and sorted as in BuildAudit, so marker ids and order match what
            // the audit would produce for this record.
            foreach (var marker in plan.TransitionMarkers
                .Where(value =>
                    value.Kind is "LevelUp" or "LevelDown")
                .OrderBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal))
            {
                if (marker.X >= structure.Width
                    || marker.Y >= structure.Height)
                    throw new InvalidDataException(
                        "Single fixed-map transition marker is outside the "
                        + "source level.");

                var directive = marker.Kind == "LevelUp"
                    ? "*LEVELUP"
                    : "*LEVELDOWN";
                if (!levelInfo.SpecialTextureIds.TryGetValue(
                        directive,
                        out var textureIndex))
                    throw new InvalidDataException(
                        "Single fixed-map transition has no owning INF "
                        + "directive.");
                var texture = levelInfo.VoxelTextureEntries
                    .SingleOrDefault(value => value.Index == textureIndex)
                    ?? throw new InvalidDataException(
                        "Single fixed-map transition resolves outside the "
                        + "INF voxel table.");
                // Ids are built from the caller's destinationMapId rather than from a binding.
                var markerId = destinationMapId + ":L"
                    + plan.LevelIndex.ToString("D3")
                    + ":source-marker:" + marker.Kind.ToLowerInvariant()
                    + ":" + marker.X.ToString("D2") + ":"
                    + marker.Y.ToString("D2");
                sourceMarkers.Add(
                    new ArenaFixedMapLevelTransitionSourceMarkerV01(
                        MarkerId: markerId,
                        MapId: destinationMapId,
                        LocationId: destinationLocationId,
                        SourceRecordId: source.SourceRecordId,
                        NumericMifName: source.MifName,
                        NumericMifSha256: source.MifSha256.ToLowerInvariant(),
                        SemanticMifName: semanticMifName,
                        LevelIndex: plan.LevelIndex,
                        InfFilename: NormalizeInfoName(
                            levelInfo.Filename),
                        InfSha256: expectedInfo.Sha256.ToLowerInvariant(),
                        Kind: marker.Kind,
                        Directive: directive,
                        VoxelTextureIndex: textureIndex,
                        SourceAssetId: texture.Filename,
                        X: marker.X,
                        Y: marker.Y,
                        SourceLayer: marker.SourceLayer,
                        SourceKind: marker.SourceKind,
                        SourceValue: marker.SourceValue,
                        SourceHexValue: marker.SourceHexValue,
                        Authority:
                            source.MifName + ":MAP1:L"
                            + plan.LevelIndex.ToString("D3") + ":"
                            + marker.X.ToString("D2") + ":"
                            + marker.Y.ToString("D2") + ";"
                            + NormalizeInfoName(levelInfo.Filename) + ":"
                            + directive + ":" + textureIndex + ":"
                            + texture.Filename));
            }
        }

        // The package is imported with transition rules and required kinds cleared, as in
        // BuildRuntimeRegistry.
        var package = ArenaNormalizedMapImporterV02.Import(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                sourceCatalog, source, arenaDirectory) with
            {
                TransitionRules = [],
                RequiredTransitionKinds = [],
                TransitionCertification = "NOT_PRESENT"
            });
        // Approaches are only found for markers whose target exists: a LevelUp above level 0, or a
        // LevelDown when the index plus one is below the level count. So a blocked marker is never
        // required to have one.
        var sourceApproaches = sourceMarkers
            .Where(marker => marker.Kind == "LevelUp"
                ? marker.LevelIndex > 0
                : marker.LevelIndex + 1 < package.Levels.Count)
            .ToDictionary(marker => marker.MarkerId, marker =>
            {
                var sourceLevelId = source.MapId + ":L"
                    + marker.LevelIndex.ToString("D3");
                // The neighbour rule is the same as in BuildRuntimeRegistry: orthogonally
                // adjacent, not solid, and walkable with or without an open door.
                var approaches = package.CellRegistry
                    .Where(value =>
                        value.LevelId == sourceLevelId
                        && Math.Abs(value.X - marker.X)
                            + Math.Abs(value.Y - marker.Y) == 1
                        && !value.Solid
                        && (value.WalkableWithoutDoors
                            || value.WalkableWhenDoorOpen))
                    .OrderBy(value => value.Y)
                    .ThenBy(value => value.X)
                    .ToArray();
                // Exactly one approach is required, and the error names the marker and how many
                // candidates were found.
                if (approaches.Length != 1)
                    throw new InvalidDataException(
                        "Single fixed-map runtime special wall requires one "
                        + "exact approach: " + marker.MarkerId + ":"
                        + approaches.Length + ".");
                return approaches[0];
            }, StringComparer.Ordinal);
        var runtimeMarkers = new List<
            ArenaFixedMapLevelTransitionRuntimeMarkerV01>(sourceMarkers.Count);
        foreach (var marker in sourceMarkers)
        {
            var targetLevel = marker.Kind == "LevelUp"
                ? marker.LevelIndex - 1
                : marker.LevelIndex + 1;
            var valid = targetLevel >= 0
                && targetLevel < package.Levels.Count;
            // Only valid markers have an entry in sourceApproaches, so the lookup runs only when
            // valid.
            var approach = valid
                ? sourceApproaches[marker.MarkerId]
                : null;
            var transitionKind = marker.Kind == "LevelUp"
                ? "LEVEL_UP"
                : "LEVEL_DOWN";
            // The first choice is an opposite-kind marker at the same cell on the target level.
            var destination = valid
                ? sourceMarkers.SingleOrDefault(value =>
                    value.LevelIndex == targetLevel
                    && value.X == marker.X
                    && value.Y == marker.Y
                    && value.Kind == (marker.Kind == "LevelUp"
                        ? "LevelDown"
                        : "LevelUp"))
                : null;
            // With no same-cell partner, a valid marker may pair with an opposite-kind marker on
            // the target level that is one cell away.
            if (valid && destination == null)
            {
                var offsetPartners = sourceMarkers.Where(value =>
                    value.LevelIndex == targetLevel
                    && value.Kind == (marker.Kind == "LevelUp"
                        ? "LevelDown"
                        : "LevelUp")
                    && Math.Abs(value.X - marker.X)
                        + Math.Abs(value.Y - marker.Y) == 1)
                    .Where(value =>
                    {
                        // This lookup always finds an entry: a candidate's own target is this
                        // marker's level, which exists, so its approach was computed.
                        var candidateApproach = sourceApproaches[
                            value.MarkerId];
                        // Either approach must point at the other marker. For example, a LevelDown
                        // at (5,5) on level 1 with approach (5,6) pairs with a LevelUp at (5,6) on
                        // level 2.
                        return (candidateApproach.X == marker.X
                                && candidateApproach.Y == marker.Y)
                            || (approach!.X == value.X
                                && approach.Y == value.Y);
                    })
                    .ToArray();
                // More than one offset candidate throws. No candidate leaves the marker one-way.
                if (offsetPartners.Length > 1)
                    throw new InvalidDataException(
                        "Single fixed-map offset transition pairing is "
                        + "ambiguous: " + marker.MarkerId);
                destination = offsetPartners.SingleOrDefault();
            }
            // The destination cell uses the partner's coordinates when there is a partner, and
            // otherwise the marker's own.
            var destinationX = destination?.X ?? marker.X;
            var destinationY = destination?.Y ?? marker.Y;
            // Blocked markers get approach (-1,-1), an empty direction, empty transition and
            // destination ids, and a heading delta of 0.
            runtimeMarkers.Add(
                new ArenaFixedMapLevelTransitionRuntimeMarkerV01(
                    SourceMarkerId: marker.MarkerId,
                    TransitionId: valid
                        ? destinationMapId + ":L"
                            + marker.LevelIndex.ToString("D3")
                            + ":transition:" + transitionKind.ToLowerInvariant()
                                .Replace('_', '-') + ":"
                            + marker.X.ToString("D2") + ":"
                            + marker.Y.ToString("D2")
                        : "",
                    MapId: destinationMapId,
                    LocationId: destinationLocationId,
                    SourceRecordId: marker.SourceRecordId,
                    NumericMifName: marker.NumericMifName,
                    NumericMifSha256: marker.NumericMifSha256,
                    SemanticMifName: marker.SemanticMifName,
                    LevelIndex: marker.LevelIndex,
                    Kind: marker.Kind,
                    Directive: marker.Directive,
                    SourceAssetId: marker.SourceAssetId,
                    X: marker.X,
                    Y: marker.Y,
                    TargetLevelIndex: targetLevel,
                    Disposition: valid
                        ? ValidDisposition
                        : BoundaryBlockedDisposition,
                    DestinationId: valid
                        ? destinationMapId + ":L"
                            + targetLevel.ToString("D3") + ":cell:"
                            + destinationX.ToString("D2") + ":"
                            + destinationY.ToString("D2")
                        : "",
                    SourceApproachX: valid ? approach!.X : -1,
                    SourceApproachY: valid ? approach!.Y : -1,
                    SourceApproachDirection: valid
                        ? CardinalDirection(
                            approach!.X - marker.X,
                            approach.Y - marker.Y)
                        : "",
                    ActivationPolicy: valid
                        ? "FORWARD_COLLISION_SPECIAL_WALL"
                        : "NOT_RUNTIME_BOUND",
                    HeadingDelta512: valid
                        ? SourceHeadingDelta512
                        : 0,
                    ReciprocityPolicy: !valid
                        ? "NOT_APPLICABLE_BOUNDARY_BLOCKED"
                        : destination == null
                            ? "SOURCE_VALID_ONE_WAY"
                            : "RECIPROCAL_MARKER_REQUIRED",
                    ReciprocalSourceMarkerId:
                        destination?.MarkerId ?? "",
                    Authority:
                        marker.Authority
                        + ";ARENA.EXE:" + OriginalExecutableSha256
                        + ":consumer@" + SpecialWallConsumerPhysicalOffset
                        + ":forward-wall@"
                        + ForwardWallLookupPhysicalOffset));
        }
        // Every source marker id must occur only once, compared ordinally.
        if (runtimeMarkers.Select(value => value.SourceMarkerId)
            .Distinct(StringComparer.Ordinal).Count()
            != runtimeMarkers.Count)
            throw new InvalidDataException(
                "Single fixed-map transition marker identities are not "
                + "unique.");
        // Returned in level, Y, X and kind order, matching the sort used in the registries apart
        // from map id.
        return runtimeMarkers.OrderBy(value => value.LevelIndex)
            .ThenBy(value => value.Y)
            .ThenBy(value => value.X)
            .ThenBy(value => value.Kind, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Maps a step from a marker to its neighbour onto a compass letter, with N for a Y of -1 and S
    /// for a Y of +1. Any step that is not exactly one orthogonal cell, including (0,0) or a
    /// diagonal, throws.
    /// </summary>
    internal static string CardinalDirection(int deltaX, int deltaY) =>
        deltaX switch
        {
            0 when deltaY == -1 => "N",
            1 when deltaY == 0 => "E",
            0 when deltaY == 1 => "S",
            -1 when deltaY == 0 => "W",
            _ => throw new InvalidDataException(
                "Transition approach is not one cardinal cell.")
        };

    /// <summary>
    /// Returns the first INF named by the level's info references that was loaded. If none matches
    /// and exactly one INF was loaded, that one is used. Otherwise the owner is ambiguous and the
    /// method throws. Single also throws if the MIF does not have exactly one level with this
    /// index.
    /// </summary>
    private static InfMetadata ResolveLevelInfo(
        MifMetadata mif,
        int levelIndex,
        IReadOnlyDictionary<string, InfMetadata> infos)
    {
        var level = mif.Levels.Single(value => value.Index == levelIndex);
        foreach (var reference in level.InfoReferences)
            if (infos.TryGetValue(NormalizeInfoName(reference), out var info))
                return info;
        if (infos.Count == 1)
            return infos.Values.Single();
        throw new InvalidDataException(
            "Fixed-story level has no unambiguous INF owner: "
            + mif.Filename + ":L" + levelIndex.ToString("D3") + ".");
    }

    /// <summary>
    /// Hashes the bytes and compares them with the expected value, ignoring case. A mismatch throws
    /// with the actual lowercase hash in the message.
    /// </summary>
    private static void RequireHash(
        byte[] bytes,
        string expected,
        string name)
    {
        var actual = Hashing.Sha256Hex(bytes).ToLowerInvariant();
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "Source identity mismatch for " + name + ": " + actual + ".");
    }

    /// <summary>
    /// Upper-cases the name and adds ".INF" when it is missing. For example, "town.inf" gives
    /// "TOWN.INF" and "crypt" gives "CRYPT.INF".
    /// </summary>
    private static string NormalizeInfoName(string filename) =>
        filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase)
            ? filename.ToUpperInvariant()
            : filename.ToUpperInvariant() + ".INF";
}
