/*
 * Builds two registries of level-change markers for fixed story maps from hash-checked MIF and INF
 * files. BuildAudit walks every binding, parses its MIF, INF files, layer grids, level structures
 * and navigation plans, and records each LevelUp or LevelDown marker with the INF directive and
 * texture that own it, leaving destination pairing pending. BuildRuntimeRegistry rebuilds that
 * audit, imports each map's normalized package, finds the single walkable cell in front of each
 * marker, and works out the target level, boundary blocking and reciprocal marker. Both registries
 * run Validate before being returned or written, and the writers serialize them as indented
 * snake_case JSON.
 */
using System.Security.Cryptography;
using System.Text;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Compiles fixed-map level vertices from original MIF transition markers without inventing destination reciprocity.
/// </summary>
public static class ArenaFixedMapLevelTransitionCompilerV01
{
    /// <summary>
    /// Shared by both writers; SnakeCaseLower turns a property such as MarkerId into marker_id in
    /// the output.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
    };

    public const string CompilerId = "ARENA_FIXED_MAP_LEVEL_TRANSITION_COMPILER_V01";
    public const string AuditSchema = "ARENA_FIXED_MAP_LEVEL_TRANSITION_SOURCE_AUDIT_V01";
    public const string RuntimeSchema = "ARENA_FIXED_MAP_LEVEL_TRANSITION_RUNTIME_REGISTRY_V01";
    /// <summary>
    /// Stamped on the audit registry and on every per-map audit row, because BuildAudit only lists
    /// markers; targets and reciprocity are settled later in BuildRuntimeRegistry.
    /// </summary>
    public const string PairingPending = "SOURCE_MARKERS_ENUMERATED_DESTINATION_PAIRING_PENDING";

    /// <summary>SHA-256 of the original Arena executable.</summary>
    public const string OriginalExecutableSha256 =
        "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";

    /// <summary>Physical offset of the special-wall consumer in the original executable.</summary>
    public const string SpecialWallConsumerPhysicalOffset = "0x1F76F";
    /// <summary>
    /// Copied into the runtime registry; the authority string built for each runtime marker repeats
    /// both offsets as literal text.
    /// </summary>
    public const string ForwardWallLookupPhysicalOffset = "0x0FDAA";
    public const string SourceActivationContract =
        "ATTEMPT_FORWARD_MOVEMENT_INTO_FACED_SPECIAL_MAP1_WALL";

    /// <summary>
    /// Written on runtime markers whose target level exists; boundary-blocked markers get 0
    /// instead.
    /// </summary>
    public const int SourceHeadingDelta512 = 256;

    /// <summary>
    /// The expected totals agree with each other: 59 valid plus 16 boundary-blocked gives 75
    /// markers, and 29 reciprocal pairs times 2 plus 1 one-way marker gives the 59 valid ones.
    /// </summary>
    public const int ExpectedMapCount = 16;
    public const int ExpectedLevelCount = 39;
    public const int ExpectedSourceMarkerCount = 75;
    public const int ExpectedValidTransitionCount = 59;
    public const int ExpectedBoundaryBlockedCount = 16;
    public const int ExpectedReciprocalPairCount = 29;
    public const int ExpectedSourceValidOneWayCount = 1;

    public const string ValidDisposition = "VALID_LEVEL_CHANGE";
    public const string BoundaryBlockedDisposition = "BOUNDARY_BLOCKED_BY_EXECUTABLE_RANGE_CHECK";

    /// <summary>
    /// Works binding by binding, so any hash mismatch, parse error, count mismatch or marker with
    /// no owning INF directive or texture throws and stops the whole build; no partial registry is
    /// returned.
    /// </summary>
    public static ArenaFixedMapLevelTransitionAuditRegistryV01 BuildAudit(
        string arenaDirectory,
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        ArenaFixedStoryLocationBindingRegistryV01 bindings)
    {
        // Rejects a missing path before any file is opened.
        if (string.IsNullOrWhiteSpace(arenaDirectory))
        {
            throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        }

        sourceCatalog.Validate();
        bindings.Validate();

        // Plain string inequality is ordinal and case-sensitive, so the two GLOBAL.BSA hashes must
        // match exactly, letter case included.
        if (bindings.GlobalBsaSha256 != sourceCatalog.GlobalBsaSha256)
        {
            throw new InvalidDataException("Fixed-story bindings and source catalog do not share one GLOBAL.BSA identity.");
        }

        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        var maps = new List<ArenaFixedMapLevelTransitionMapAuditV01>(bindings.BindingCount);
        var markers = new List<ArenaFixedMapLevelTransitionSourceMarkerV01>();

        // Province then slot order fixes the order of the maps list; markers are sorted again
        // before the registry is built.
        foreach (ArenaFixedStoryLocationBindingV01 binding in bindings.Bindings.OrderBy(value => value.ProvinceIndex).ThenBy(value => value.SourceSlot))
        {
            // Single throws if no record, or more than one, matches the binding's record id
            // together with its MIF name (the name is compared ignoring case).
            ArenaWorldMapSourceRecordV01 sourceRecord = sourceCatalog.Records.Single(value =>
                value.SourceRecordId == binding.SourceRecordId &&
                string.Equals(value.MifName, binding.NumericMifName, StringComparison.OrdinalIgnoreCase));

            ArenaFileBlob mifBlob = provider.ReadAllBytes(binding.NumericMifName);
            // The hash is checked before parsing, so every parsed value comes from the exact bytes
            // the binding names.
            RequireHash(mifBlob.Bytes, binding.NumericMifSha256, binding.NumericMifName);
            MifMetadata mif = MifParser.Parse(binding.NumericMifName, mifBlob.Bytes);
            // Both parser errors and a level count that differs from the source record stop the
            // build.
            if (mif.Errors.Count != 0 || mif.ParsedLevelCount != sourceRecord.Levels.Count)
            {
                throw new InvalidDataException(
                    $"Fixed-story MIF parse/level denominator failed: {binding.NumericMifName}.");
            }

            // ToDictionary throws on a duplicate normalized key; for example, "level1" and
            // "LEVEL1.INF" both become "LEVEL1.INF".
            Dictionary<string, ArenaNormalizedSourceExpectation> sourceByName = sourceRecord.InfSources
                .ToDictionary(value => NormalizeInfoName(value.Filename), StringComparer.OrdinalIgnoreCase);
            var infos = new Dictionary<string, InfMetadata>(StringComparer.OrdinalIgnoreCase);
            // Reading in ordinal filename order keeps file access and hash checks deterministic.
            foreach (ArenaNormalizedSourceExpectation source in sourceByName.Values.OrderBy(value => value.Filename, StringComparer.Ordinal))
            {
                ArenaFileBlob infBlob = provider.ReadAllBytes(source.Filename);
                RequireHash(infBlob.Bytes, source.Sha256, source.Filename);
                // Keyed by normalized name so ResolveLevelInfo can match a level's INF references
                // whatever their case or extension.
                infos[NormalizeInfoName(source.Filename)] = InfParser.Parse(source.Filename, infBlob);
            }

            IReadOnlyList<MifLayerGridMetadata> layers = MifLayerGridExtractor.Extract(mifBlob.Bytes);
            // The same ordinal-ordered INF array is passed to both the structure builder and the
            // navigation planner.
            InfMetadata[] orderedInfos = infos.Values.OrderBy(value => value.Filename, StringComparer.Ordinal).ToArray();
            IReadOnlyList<ArenaLevelStructureMetadata> structures = ArenaLevelStructureBuilder.Build(mif, layers, orderedInfos);
            IReadOnlyList<ArenaNavigationPlanMetadata> plans = ArenaNavigationPlanner.Build(mif, structures, orderedInfos);
            // Every level of the source record must have one structure and one navigation plan.
            if (structures.Count != sourceRecord.Levels.Count || plans.Count != structures.Count)
            {
                throw new InvalidDataException(
                    $"Fixed-story structure/navigation denominator failed: {binding.NumericMifName}.");
            }

            // Remembers where this map's markers begin in the shared list, so the Skip below
            // counts only this map's markers.
            int mapMarkerStart = markers.Count;
            foreach (ArenaNavigationPlanMetadata plan in plans.OrderBy(value => value.LevelIndex))
            {
                // Single throws if a plan's level has no structure, or more than one.
                ArenaLevelStructureMetadata structure = structures.Single(value => value.LevelIndex == plan.LevelIndex);
                InfMetadata inf = ResolveLevelInfo(mif, plan.LevelIndex, infos);
                ArenaNormalizedSourceExpectation source = sourceByName[NormalizeInfoName(inf.Filename)];

                // Only level-change markers are kept, ordered by row (Y), then column (X), then
                // kind.
                foreach (ArenaTransitionMarkerMetadata primitive in plan.TransitionMarkers
                    .Where(value => value.Kind == "LevelUp" || value.Kind == "LevelDown")
                    .OrderBy(value => value.Y)
                    .ThenBy(value => value.X)
                    .ThenBy(value => value.Kind, StringComparer.Ordinal))
                {
                    // A marker must lie inside its level's width and height; a marker in column 64
                    // of a level 64 wide is rejected.
                    if (primitive.X >= structure.Width || primitive.Y >= structure.Height)
                    {
                        throw new InvalidDataException(
                            $"Fixed-story transition marker is outside the source level: {binding.NumericMifName}:L{plan.LevelIndex:D3}:{primitive.X}:{primitive.Y}.");
                    }

                    // Each kind needs its own INF directive, and that directive's texture index
                    // must exist in the voxel table below.
                    string directive = primitive.Kind == "LevelUp" ? "*LEVELUP" : "*LEVELDOWN";
                    if (!inf.SpecialTextureIds.TryGetValue(directive, out int textureIndex))
                    {
                        throw new InvalidDataException(
                            $"Transition marker has no owning INF directive: {inf.Filename}:{directive}.");
                    }

                    // SingleOrDefault throws if two voxel entries share the index; no entry at all
                    // becomes the explicit error.
                    TextureEntryMetadata texture = inf.VoxelTextureEntries.SingleOrDefault(value => value.Index == textureIndex)
                        ?? throw new InvalidDataException(
                            $"Transition directive resolves outside the INF voxel table: {inf.Filename}:{directive}:{textureIndex}.");

                    // For map id m, level 3, LevelDown at X 5, Y 12 this gives
                    // "m:L003:source-marker:leveldown:05:12"; the zero padding keeps ids of equal
                    // width.
                    string markerId = binding.DestinationMapId +
                        ":L" + plan.LevelIndex.ToString("D3") +
                        ":source-marker:" + primitive.Kind.ToLowerInvariant() +
                        ":" + primitive.X.ToString("D2") +
                        ":" + primitive.Y.ToString("D2");
                    // The last argument is the authority string: MIF, layer, level and cell, then
                    // the INF directive, texture index and texture file that give the marker its
                    // meaning.
                    markers.Add(new ArenaFixedMapLevelTransitionSourceMarkerV01(
                        markerId,
                        binding.DestinationMapId,
                        binding.LocationId,
                        binding.SourceRecordId,
                        binding.NumericMifName,
                        binding.NumericMifSha256.ToLowerInvariant(),
                        binding.SemanticMifName,
                        plan.LevelIndex,
                        NormalizeInfoName(inf.Filename),
                        source.Sha256.ToLowerInvariant(),
                        primitive.Kind,
                        directive,
                        textureIndex,
                        texture.Filename,
                        primitive.X,
                        primitive.Y,
                        primitive.SourceLayer,
                        primitive.SourceKind,
                        primitive.SourceValue,
                        primitive.SourceHexValue,
                        $"{binding.NumericMifName}:MAP1:L{plan.LevelIndex:D3}:{primitive.X:D2}:{primitive.Y:D2}" +
                        $";{NormalizeInfoName(inf.Filename)}:{directive}:{textureIndex}:{texture.Filename}"));
                }
            }

            // Per-map counts come only from markers added for this binding.
            ArenaFixedMapLevelTransitionSourceMarkerV01[] mapMarkers = markers.Skip(mapMarkerStart).ToArray();
            maps.Add(new ArenaFixedMapLevelTransitionMapAuditV01(
                binding.DestinationMapId,
                binding.LocationId,
                binding.NumericMifName,
                binding.SemanticMifName,
                structures.Count,
                mapMarkers.Count(value => value.Kind == "LevelUp"),
                mapMarkers.Count(value => value.Kind == "LevelDown"),
                mapMarkers.Length,
                PairingPending));
        }

        // Totals are summed over all maps, and markers are sorted by map id (ordinal), level, Y, X
        // and kind, so their order does not depend on binding order.
        var registry = new ArenaFixedMapLevelTransitionAuditRegistryV01(
            AuditSchema,
            "PASS",
            CompilerId,
            sourceCatalog.GlobalBsaSha256,
            bindings.BindingCount,
            maps.Count,
            maps.Sum(value => value.LevelCount),
            markers.Count(value => value.Kind == "LevelUp"),
            markers.Count(value => value.Kind == "LevelDown"),
            markers.Count,
            PairingPending,
            maps,
            markers
                .OrderBy(value => value.MapId, StringComparer.Ordinal)
                .ThenBy(value => value.LevelIndex)
                .ThenBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal)
                .ToArray());
        registry.Validate();
        return registry;
    }

    /// <summary>
    /// Runs Validate before writing, creates missing parent folders, and writes UTF-8 without a
    /// byte-order mark plus a trailing newline.
    /// </summary>
    public static void WriteAudit(ArenaFixedMapLevelTransitionAuditRegistryV01 registry, string path)
    {
        registry.Validate();
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, System.Text.Json.JsonSerializer.Serialize(registry, JsonOptions) + "\n",
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Calls BuildAudit first, so every source file is read and hash-checked again, and then pairs
    /// each audited marker with the normalized package of its map.
    /// </summary>
    public static ArenaFixedMapLevelTransitionRuntimeRegistryV01 BuildRuntimeRegistry(
        string arenaDirectory,
        ArenaWorldMapSourceCatalogV01 sourceCatalog,
        ArenaFixedStoryLocationBindingRegistryV01 bindings)
    {
        ArenaFixedMapLevelTransitionAuditRegistryV01 audit =
            BuildAudit(arenaDirectory, sourceCatalog, bindings);
        var runtimeMaps = new List<ArenaFixedMapLevelTransitionRuntimeMapV01>(bindings.BindingCount);
        var runtimeMarkers = new List<ArenaFixedMapLevelTransitionRuntimeMarkerV01>(audit.MarkerCount);

        foreach (ArenaFixedStoryLocationBindingV01 binding in bindings.Bindings
            .OrderBy(value => value.ProvinceIndex)
            .ThenBy(value => value.SourceSlot))
        {
            ArenaWorldMapSourceRecordV01 sourceRecord = sourceCatalog.Records.Single(value =>
                value.SourceRecordId == binding.SourceRecordId &&
                string.Equals(value.MifName, binding.NumericMifName, StringComparison.OrdinalIgnoreCase));
            // The import request is copied with no transition rules, no required transition kinds
            // and certification NOT_PRESENT, so the package is imported without transition data.
            ArenaNormalizedMapPackage package = ArenaNormalizedMapImporterV02.Import(
                ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(sourceCatalog, sourceRecord, arenaDirectory) with
                {
                    TransitionRules = Array.Empty<ArenaNormalizedTransitionRule>(),
                    RequiredTransitionKinds = Array.Empty<string>(),
                    TransitionCertification = "NOT_PRESENT"
                });
            // Markers are picked by destination map id and kept in level, Y, X, kind order.
            ArenaFixedMapLevelTransitionSourceMarkerV01[] auditMarkers = audit.Markers
                .Where(value => value.MapId == binding.DestinationMapId)
                .OrderBy(value => value.LevelIndex)
                .ThenBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal)
                .ToArray();
            int markerStart = runtimeMarkers.Count;

            foreach (ArenaFixedMapLevelTransitionSourceMarkerV01 marker in auditMarkers)
            {
                // Cells are looked up by the source record's map id, while markers carry the
                // binding's destination map id.
                string sourceLevelId = $"{sourceRecord.MapId}:L{marker.LevelIndex:D3}";
                // Manhattan distance 1 keeps only the four orthogonal neighbours; for a marker at
                // (5,12) these are (5,11), (6,12), (5,13) and (4,12). Diagonals are excluded.
                ArenaNormalizedCell[] approachCells = package.CellRegistry
                    .Where(value => value.LevelId == sourceLevelId &&
                        Math.Abs(value.X - marker.X) + Math.Abs(value.Y - marker.Y) == 1 &&
                        !value.Solid &&
                        (value.WalkableWithoutDoors || value.WalkableWhenDoorOpen))
                    .OrderBy(value => value.Y)
                    .ThenBy(value => value.X)
                    .ToArray();
                // A marker with no walkable neighbour, or with several, stops the build; the
                // message includes the count found.
                if (approachCells.Length != 1)
                {
                    throw new InvalidDataException(
                        $"Fixed-map special wall requires one exact source approach: {marker.MarkerId}:{approachCells.Length}.");
                }

                ArenaNormalizedCell approach = approachCells[0];
                // The delta runs from the marker to the approach cell: approach (5,13) for marker
                // (5,12) gives (0,1), which maps to "S".
                string direction = CardinalDirection(approach.X - marker.X, approach.Y - marker.Y);
                // LevelUp lowers the index and LevelDown raises it. LevelUp on level 0 gives -1,
                // and LevelDown on the last level gives Levels.Count; both fail the range check
                // and become boundary-blocked.
                int targetLevel = marker.Kind == "LevelUp" ? marker.LevelIndex - 1 : marker.LevelIndex + 1;
                bool validTarget = targetLevel >= 0 && targetLevel < package.Levels.Count;
                string kind = marker.Kind == "LevelUp" ? "LEVEL_UP" : "LEVEL_DOWN";
                // Underscores become hyphens, so LEVEL_UP gives "level-up"; boundary-blocked
                // markers get an empty transition id and destination cell id.
                string transitionId = validTarget
                    ? $"{marker.MapId}:L{marker.LevelIndex:D3}:transition:{kind.ToLowerInvariant().Replace('_', '-')}:{marker.X:D2}:{marker.Y:D2}"
                    : "";
                // The destination cell keeps the same X and Y on the target level.
                string destinationCellId = validTarget
                    ? $"{marker.MapId}:L{targetLevel:D3}:cell:{marker.X:D2}:{marker.Y:D2}"
                    : "";
                // A reciprocal is the opposite kind at the same X and Y on the target level;
                // SingleOrDefault throws if two markers match.
                ArenaFixedMapLevelTransitionSourceMarkerV01? reciprocal = validTarget
                    ? audit.Markers.SingleOrDefault(value => value.MapId == marker.MapId &&
                        value.LevelIndex == targetLevel &&
                        value.X == marker.X &&
                        value.Y == marker.Y &&
                        value.Kind == (marker.Kind == "LevelUp" ? "LevelDown" : "LevelUp"))
                    : null;
                // Three outcomes: no valid target, a valid target with no reciprocal (one-way), or
                // a valid target with a reciprocal marker.
                string reciprocityPolicy = !validTarget
                    ? "NOT_APPLICABLE_BOUNDARY_BLOCKED"
                    : reciprocal is null
                        ? "SOURCE_VALID_ONE_WAY"
                        : "RECIPROCAL_MARKER_REQUIRED";

                // Activation type and heading delta are set only for valid targets. The authority
                // string appends the executable hash and both offsets to the audit marker's
                // authority.
                runtimeMarkers.Add(new ArenaFixedMapLevelTransitionRuntimeMarkerV01(
                    marker.MarkerId,
                    transitionId,
                    marker.MapId,
                    marker.LocationId,
                    marker.SourceRecordId,
                    marker.NumericMifName,
                    marker.NumericMifSha256,
                    marker.SemanticMifName,
                    marker.LevelIndex,
                    marker.Kind,
                    marker.Directive,
                    marker.SourceAssetId,
                    marker.X,
                    marker.Y,
                    targetLevel,
                    validTarget ? ValidDisposition : BoundaryBlockedDisposition,
                    destinationCellId,
                    approach.X,
                    approach.Y,
                    direction,
                    validTarget ? "FORWARD_COLLISION_SPECIAL_WALL" : "NOT_RUNTIME_BOUND",
                    validTarget ? SourceHeadingDelta512 : 0,
                    reciprocityPolicy,
                    reciprocal?.MarkerId ?? "",
                    marker.Authority + ";ARENA.EXE:" + OriginalExecutableSha256 +
                        ":consumer@0x1F76F:forward-wall@0x0FDAA"));
            }

            // Same start-index pattern as in BuildAudit, giving the per-map disposition and
            // reciprocity counts.
            ArenaFixedMapLevelTransitionRuntimeMarkerV01[] mapMarkers = runtimeMarkers.Skip(markerStart).ToArray();
            runtimeMaps.Add(new ArenaFixedMapLevelTransitionRuntimeMapV01(
                binding.DestinationMapId,
                binding.LocationId,
                binding.NumericMifName,
                binding.SemanticMifName,
                package.Levels.Count,
                mapMarkers.Length,
                mapMarkers.Count(value => value.Disposition == ValidDisposition),
                mapMarkers.Count(value => value.Disposition == BoundaryBlockedDisposition),
                mapMarkers.Count(value => value.ReciprocityPolicy == "RECIPROCAL_MARKER_REQUIRED"),
                mapMarkers.Count(value => value.ReciprocityPolicy == "SOURCE_VALID_ONE_WAY")));
        }

        // Reciprocity is symmetric: if B is A's reciprocal, A is B's, and both are valid. Each
        // pair therefore counts twice, and halving gives the pair count; 58 reciprocal markers
        // make 29 pairs.
        var registry = new ArenaFixedMapLevelTransitionRuntimeRegistryV01(
            RuntimeSchema,
            "PASS",
            CompilerId,
            sourceCatalog.GlobalBsaSha256,
            OriginalExecutableSha256,
            SpecialWallConsumerPhysicalOffset,
            ForwardWallLookupPhysicalOffset,
            SourceActivationContract,
            SourceHeadingDelta512,
            bindings.BindingCount,
            runtimeMaps.Count,
            runtimeMaps.Sum(value => value.LevelCount),
            runtimeMarkers.Count,
            runtimeMarkers.Count(value => value.Disposition == ValidDisposition),
            runtimeMarkers.Count(value => value.Disposition == BoundaryBlockedDisposition),
            runtimeMarkers.Count(value => value.ReciprocityPolicy == "RECIPROCAL_MARKER_REQUIRED") / 2,
            runtimeMarkers.Count(value => value.ReciprocityPolicy == "SOURCE_VALID_ONE_WAY"),
            runtimeMaps,
            runtimeMarkers
                .OrderBy(value => value.MapId, StringComparer.Ordinal)
                .ThenBy(value => value.LevelIndex)
                .ThenBy(value => value.Y)
                .ThenBy(value => value.X)
                .ThenBy(value => value.Kind, StringComparer.Ordinal)
                .ToArray());
        registry.Validate();
        return registry;
    }

    /// <summary>
    /// Same write steps as WriteAudit: validate, create folders, then write UTF-8 JSON without a
    /// byte-order mark and with a trailing newline.
    /// </summary>
    public static void WriteRuntimeRegistry(
        ArenaFixedMapLevelTransitionRuntimeRegistryV01 registry,
        string path)
    {
        registry.Validate();
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllText(fullPath, System.Text.Json.JsonSerializer.Serialize(registry, JsonOptions) + "\n",
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Y grows toward "S" here: (0,-1) is north. Any delta that is not one orthogonal unit step
    /// throws.
    /// </summary>
    internal static string CardinalDirection(int deltaX, int deltaY)
    {
        return (deltaX, deltaY) switch
        {
            (0, -1) => "N",
            (1, 0) => "E",
            (0, 1) => "S",
            (-1, 0) => "W",
            _ => throw new InvalidDataException("Transition approach is not one cardinal cell.")
        };
    }

    /// <summary>
    /// The level's INF references are tried in order and the first one that was loaded wins. If
    /// none matches and exactly one INF was loaded, that one is used; otherwise no owner can be
    /// chosen and the method throws.
    /// </summary>
    private static InfMetadata ResolveLevelInfo(
        MifMetadata mif,
        int levelIndex,
        IReadOnlyDictionary<string, InfMetadata> infos)
    {
        // Single throws if the MIF does not list the level exactly once.
        MifLevelMetadata level = mif.Levels.Single(value => value.Index == levelIndex);
        foreach (string reference in level.InfoReferences)
        {
            if (infos.TryGetValue(NormalizeInfoName(reference), out InfMetadata? value))
            {
                return value;
            }
        }

        if (infos.Count == 1)
        {
            return infos.Values.Single();
        }

        throw new InvalidDataException(
            $"Fixed-story level has no unambiguous INF owner: {mif.Filename}:L{levelIndex:D3}.");
    }

    /// <summary>
    /// The hash is compared ignoring case, and the error message reports the actual hash computed.
    /// </summary>
    private static void RequireHash(byte[] bytes, string expected, string name)
    {
        string actual = Hashing.Sha256Hex(bytes).ToLowerInvariant();
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Source identity mismatch for {name}: {actual}.");
        }
    }

    /// <summary>
    /// Upper-cases the name and adds ".INF" when it is missing: "level1" and "Level1.inf" both give
    /// "LEVEL1.INF".
    /// </summary>
    private static string NormalizeInfoName(string filename)
    {
        return filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase)
            ? filename.ToUpperInvariant()
            : filename.ToUpperInvariant() + ".INF";
    }
}
