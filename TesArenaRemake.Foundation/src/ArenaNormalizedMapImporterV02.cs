/*
 * Turns one hash-checked map source file and its per-level INF files into a normalized map
 * package, and can then write that package as canonical JSON, JSON Lines or a single deterministic
 * gzip file. Import and ImportPreparedLayers both go through ImportCore. ImportCore validates the
 * request, checks every declared source hash, parses and validates the map, builds level
 * structures and hands everything to BuildPackage. BuildPackage walks levels in index order and,
 * for each level, creates cells, surfaces and anchors, then floods regions, adds doors, fills in
 * cell region IDs and marks reachability. That order matters because each step reads what the step
 * before it appended to shared lists. Any inconsistency throws, so no partial package is ever
 * returned.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Holds no per-call state. Everything a call builds lives in local lists, and only the serializer
/// options and the lookup tables below are shared between calls.
/// </summary>
public static class ArenaNormalizedMapImporterV02
{
    /// <summary>
    /// Written into every package identity and into the schema artifact. The literal schema
    /// filename in WriteArtifacts is this value plus ".json".
    /// </summary>
    public const string SchemaId = "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01";
    /// <summary>
    /// Recorded as the decoder identity in each package's provenance.
    /// </summary>
    public const string DecoderId = "TES_ARENA_FOUNDATION_NORMALIZED_MAP_IMPORTER_V02";
    /// <summary>
    /// Indented options are used for whole documents and compact ones for one record per line. The
    /// snake-case policy turns a property such as MapId into map_id in both.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly JsonSerializerOptions JsonLineOptions = new() { WriteIndented = false, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// The three height tables have eight entries each, indexed by a 3-bit field. The two thickness
    /// tables have sixteen entries each, indexed by a 4-bit field.
    /// ResolveRaisedPlatformMetricsArenaUnits picks a height table and a thickness table by map
    /// family.
    /// </summary>
    public static readonly int[] RaisedInteriorHeightsArenaUnits = { 0, 12, 25, 37, 50, 62, 75, 87 };
    public static readonly int[] RaisedCityHeightsArenaUnits = { 0, 16, 32, 48, 100, 200, 300, 400 };
    public static readonly int[] RaisedWildernessHeightsArenaUnits = { 0, 16, 32, 48, 64, 80, 96, 112 };
    public static readonly int[] RaisedInteriorThicknessesArenaUnits = { 6, 13, 19, 25, 31, 38, 44, 50, 56, 63, 69, 75, 81, 88, 94, 100 };
    public static readonly int[] RaisedOutdoorThicknessesArenaUnits = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 72, 80, 88, 96, 104, 112, 120 };

    /// <summary>
    /// Decodes layer grids, interactions and transitions straight from the MIF bytes, with no
    /// prepared overrides.
    /// </summary>
    public static ArenaNormalizedMapPackage Import(ArenaNormalizedMapImportRequestV02 request)
    {
        return ImportCore(request, null);
    }

    /// <summary>
    /// Prepared input replaces the decoded layer grids. It can also replace the logical map,
    /// interactions and transitions, and add supplemental sources. Null is rejected here because
    /// ImportCore reads a null prepared value as "decode everything from source".
    /// </summary>
    public static ArenaNormalizedMapPackage ImportPreparedLayers(
        ArenaNormalizedMapImportRequestV02 request,
        ArenaPreparedMapImportV01 prepared)
    {
        if (prepared is null) throw new ArgumentNullException(nameof(prepared));
        return ImportCore(request, prepared);
    }

    private static ArenaNormalizedMapPackage ImportCore(
        ArenaNormalizedMapImportRequestV02 request,
        ArenaPreparedMapImportV01? prepared)
    {
        // Validation runs before any file access, so the hash checks below only ever compare
        // against well-formed 64-character hex strings.
        ValidateRequest(request);
        var arena = Path.GetFullPath(request.ArenaDirectory);
        var globalBsa = Path.Combine(arena, "GLOBAL.BSA");
        // GLOBAL.BSA is hashed on disk even though the package only records it in provenance. A
        // mismatch aborts before the map record is read.
        RequireHash(globalBsa, request.ExpectedGlobalBsaSha256, "GLOBAL.BSA");
        var provider = ArenaFileProvider.Open(arena);
        var mifBlob = provider.ReadAllBytes(request.MifName);
        // The MIF bytes are hash-checked before parsing, so the parser only sees the exact
        // declared source.
        RequireHash(mifBlob.Bytes, request.ExpectedMifSha256, request.MifName);
        // Records shorter than 31 bytes are rejected before MifParser runs.
        if (mifBlob.Bytes.Length < 31) throw new InvalidDataException("MIF record is shorter than the minimum MHDR structure.");
        var decodedMif = MifParser.Parse(mifBlob.RelativePath, mifBlob.Bytes);
        // When a prepared logical map is present, the raw MIF is first validated as a source
        // template, which allows an implicit single level. The rebuilt logical MIF is then
        // validated a second time under the request's real source kind.
        ValidateMif(decodedMif, prepared?.LogicalMap is null ? request.SourceKind : "SOURCE_TEMPLATE", request.AllowImplicitSingleLevelAsConcreteLocation);
        var mif = prepared?.LogicalMap is null
            ? decodedMif
            : BuildPreparedLogicalMif(request, decodedMif, prepared.LogicalMap);
        if (prepared?.LogicalMap is not null) ValidateMif(mif, request.SourceKind, request.AllowImplicitSingleLevelAsConcreteLocation);
        // With prepared input the supplied grids are used as they are; otherwise the grids are
        // extracted from the same hash-checked MIF bytes.
        var layerGrids = prepared?.LayerGrids ?? MifLayerGridExtractor.Extract(mifBlob.Bytes);
        // Every grid must satisfy WordCount equal to Width times Height, and there must be at
        // least one grid. The checked multiplication throws OverflowException instead of wrapping
        // when huge dimensions would overflow an int.
        if (layerGrids.Count == 0 || layerGrids.Any(grid => grid.WordCount != checked(grid.Width * grid.Height)))
            throw new InvalidDataException("Decoded MIF layer grid dimensions are invalid.");
        // Prepared layers are cross-checked against the final, possibly logical, MIF only after
        // the general grid check has passed.
        if (prepared is not null) ValidatePreparedLayers(request, mif, prepared);

        var infoBlobsByName = new Dictionary<string, ArenaFileBlob>(StringComparer.OrdinalIgnoreCase);
        var infoMetadata = new List<InfMetadata>();
        // Each INF is read, hash-checked, stored under its normalized name and parsed, in request
        // order. ValidateRequest has already rejected duplicate normalized names, so no dictionary
        // entry is ever overwritten. ResolveLevelInfo's single-INF fallback and the provenance
        // order both depend on this list.
        foreach (var expected in request.InfSources)
        {
            var blob = provider.ReadAllBytes(expected.Filename);
            RequireHash(blob.Bytes, expected.Sha256, expected.Filename);
            infoBlobsByName[NormalizeInfoName(expected.Filename)] = blob;
            infoMetadata.Add(InfParser.Parse(expected.Filename, blob));
        }
        // Every INF referenced by any level must have been supplied. Extra supplied INFs are
        // allowed.
        RequireReferencedInfoCoverage(mif, infoMetadata);

        var structures = ArenaLevelStructureBuilder.Build(mif, layerGrids, infoMetadata);
        // Interaction authority is the uppercased MIF name unless the interactions were supplied
        // by prepared input, in which case prepared.Authority is credited.
        var interactions = prepared?.InteractionOverrides ?? MifInteractionExtractor.Extract(mifBlob.Bytes);
        var interactionAuthority = prepared?.InteractionOverrides is null ? request.MifName.ToUpperInvariant() : prepared.Authority;
        return BuildPackage(
            request,
            mifBlob,
            infoBlobsByName,
            mif,
            infoMetadata,
            structures,
            interactions,
            prepared?.SupplementalSources ?? Array.Empty<ArenaPreparedMapSupplementalSourceV01>(),
            prepared?.TransitionOverrides ?? Array.Empty<ArenaPreparedTransitionV01>(),
            interactionAuthority);
    }

    /// <summary>
    /// Returns the full output directory path plus a map from each written filename to the
    /// lowercase SHA-256 of the bytes actually on disk. Files with the same names are overwritten.
    /// </summary>
    public static ArenaNormalizedMapArtifactSet WriteArtifacts(ArenaNormalizedMapPackage package,
        string outputDirectory,
        ArenaNormalizedMapArtifactNaming? naming = null,
        bool productionCompact = false)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("Output directory is required.", nameof(outputDirectory));
        Directory.CreateDirectory(outputDirectory);
        // Without explicit naming, all filenames derive from the map ID (see
        // DefaultArtifactNaming).
        naming ??= DefaultArtifactNaming(package.Identity.MapId);
        var artifactPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        // Compact production output is a single gzip of the whole package, named from
        // NormalizedMapFilename plus ".gz". It has no schema, descriptor or separate registry
        // files.
        if (productionCompact)
        {
            WriteCanonicalGzip(outputDirectory, naming.NormalizedMapFilename + ".gz", package, artifactPaths);
        }
        else
        {
            // The schema file has a fixed name, so every map written into one directory shares and
            // rewrites the same schema file.
            WriteJson(outputDirectory, "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01.json", BuildSchema(), artifactPaths);
            WriteJson(outputDirectory, naming.SourceDescriptorFilename, BuildSourceDescriptor(package), artifactPaths);
            WriteJson(outputDirectory, naming.NormalizedMapFilename, package, artifactPaths);
            WriteJsonLines(outputDirectory, naming.CellRegistryFilename, package.CellRegistry, artifactPaths);
            WriteJson(outputDirectory, naming.TopologyGraphFilename, package.TopologyGraph, artifactPaths);
            WriteJsonLines(outputDirectory, naming.SurfaceBindingsFilename, package.SurfaceBindings, artifactPaths);
            WriteJsonLines(outputDirectory, naming.DoorRegistryFilename, package.DoorDescriptors, artifactPaths);
            WriteJson(outputDirectory, naming.TransitionRegistryFilename, package.LevelTransitions, artifactPaths);
            // Anchors from every category are merged and sorted by ID into one JSON Lines file
            // (see AllAnchors).
            WriteJsonLines(outputDirectory, naming.RuntimeAnchorsFilename, AllAnchors(package), artifactPaths);
            WriteJsonLines(outputDirectory, naming.UnresolvedFieldsFilename, package.UnresolvedRawFieldDescriptors, artifactPaths);
        }
        return new ArenaNormalizedMapArtifactSet(Path.GetFullPath(outputDirectory), artifactPaths);
    }

    /// <summary>
    /// Produces indented snake-case JSON with LF line endings and one trailing newline. The same
    /// value therefore serializes to the same bytes on any platform, which keeps artifact hashes
    /// stable.
    /// </summary>
    public static string SerializeCanonical<T>(T value) => NormalizeJson(JsonSerializer.Serialize(value, JsonOptions));

    private static ArenaNormalizedMapPackage BuildPackage(
        ArenaNormalizedMapImportRequestV02 request,
        ArenaFileBlob mifBlob,
        IReadOnlyDictionary<string, ArenaFileBlob> infBlobs,
        MifMetadata mif,
        IReadOnlyList<InfMetadata> infoMetadata,
        IReadOnlyList<ArenaLevelStructureMetadata> structures,
        IReadOnlyList<MifInteractionMetadata> interactions,
        IReadOnlyList<ArenaPreparedMapSupplementalSourceV01> supplementalSources,
        IReadOnlyList<ArenaPreparedTransitionV01> preparedTransitions,
        string interactionAuthority)
    {
        // These lists accumulate across all levels. Several per-level steps find their own entries
        // by filtering on levelId, so level IDs must differ between structures.
        var levels = new List<ArenaNormalizedLevel>();
        var dimensions = new List<ArenaNormalizedDimensions>();
        var cells = new List<ArenaNormalizedCell>();
        var bindings = new List<ArenaNormalizedSurfaceBinding>();
        var floors = new List<ArenaNormalizedSurfaceDescriptor>();
        var walls = new List<ArenaNormalizedSurfaceDescriptor>();
        var ceilings = new List<ArenaNormalizedCeilingDescriptor>();
        var doors = new List<ArenaNormalizedDoor>();
        var transitions = new List<ArenaNormalizedTransition>();
        var playerStarts = new List<ArenaNormalizedAnchor>();
        var monsters = new List<ArenaNormalizedAnchor>();
        var npcs = new List<ArenaNormalizedAnchor>();
        var items = new List<ArenaNormalizedAnchor>();
        var loot = new List<ArenaNormalizedAnchor>();
        var quests = new List<ArenaNormalizedAnchor>();
        var templatePopulationBindings = new List<ArenaTemplatePopulationBindingV01>();
        var triggers = new List<ArenaNormalizedAnchor>();
        var collisions = new List<ArenaNormalizedCollision>();
        var normalizedInteractions = new List<ArenaNormalizedInteraction>();
        // Starts the unresolved list with the MHDR header fields and the request's additional
        // fields. Doors, ceilings and other sources append to it per level.
        var unresolved = BuildHeaderUnresolved(request, mif);
        var regions = new List<ArenaNormalizedRegion>();
        var topologyEdges = new List<ArenaNormalizedTopologyEdge>();
        var automap = new List<ArenaNormalizedAutomap>();

        // Levels are processed in ascending LevelIndex, which fixes the order of every accumulated
        // list and so the serialized output.
        foreach (var structure in structures.OrderBy(value => value.LevelIndex))
        {
            var levelId = LevelId(request.MapId, structure.LevelIndex);
            // A start anchor is produced only for non-template maps, and only on the header's
            // starting level. Template maps never yield one.
            var includeStart = request.SourceKind != "SOURCE_TEMPLATE" && structure.LevelIndex == mif.Header.StartingLevelIndex;
            var levelInfo = ResolveLevelInfo(mif, structure.LevelIndex, infoMetadata);
            // The authority string names the MIF and the level's INF. "UNRESOLVED.INF" appears
            // when ResolveLevelInfo finds none.
            var levelAuthority = request.MifName.ToUpperInvariant() + " plus " + (levelInfo is null ? "UNRESOLVED.INF" : NormalizeInfoName(levelInfo.Filename));
            levels.Add(new ArenaNormalizedLevel(levelId, structure.LevelIndex, structure.Width, structure.Height, includeStart));
            dimensions.Add(new ArenaNormalizedDimensions(levelId, structure.Width, structure.Height));

            // ToDictionary throws if a layer reports two entries for one coordinate. A coordinate
            // missing from a layer is allowed and reads as null below.
            var floorByCoordinate = structure.FlorCells.ToDictionary(value => (value.X, value.Y));
            var map1ByCoordinate = structure.Map1Cells.ToDictionary(value => (value.X, value.Y));
            var map2ByCoordinate = structure.Map2Cells.ToDictionary(value => (value.X, value.Y));
            var levelCells = new Dictionary<(int X, int Y), ArenaNormalizedCell>();
            // Cells are built row by row, Y outer and X inner, so the cell list is ordered by
            // level, then Y, then X.
            for (var y = 0; y < structure.Height; y++)
            {
                for (var x = 0; x < structure.Width; x++)
                {
                    floorByCoordinate.TryGetValue((x, y), out var floorRef);
                    map1ByCoordinate.TryGetValue((x, y), out var map1Ref);
                    map2ByCoordinate.TryGetValue((x, y), out var map2Ref);
                    // A missing FLOR entry becomes "MISSING" and a missing MAP1 entry becomes
                    // "Empty". For example, Floor under a Door gives closed-walkable false,
                    // open-walkable true and solid false. Floor under any wall kind gives solid
                    // true. A DryChasm floor under Empty is neither walkable nor solid.
                    var floorKind = floorRef?.Reference.Kind ?? "MISSING";
                    var mapKind = map1Ref?.Reference.Kind ?? "Empty";
                    var floorWalkable = floorKind is "Floor" or "WetChasm";
                    var mapPasses = mapKind is "Empty" or "EntityOrFlat";
                    var doorPresent = mapKind == "Door";
                    var walkableClosed = floorWalkable && mapPasses;
                    var walkableOpen = floorWalkable && (mapPasses || doorPresent);
                    var solid = !mapPasses && !doorPresent;
                    // The trailing null is the region ID. It is filled in only after regions and
                    // door endpoint regions exist for this level.
                    var cell = new ArenaNormalizedCell(CellId(request.MapId, structure.LevelIndex, x, y), levelId, x, y, floorKind, mapKind,
                        floorRef?.Reference.HexValue ?? "NONE", map1Ref?.Reference.HexValue ?? "0x0000",
                        walkableClosed, walkableOpen, solid, null);
                    cells.Add(cell);
                    levelCells[(x, y)] = cell;
                    // Each cell can contribute surfaces and collisions, flat anchors from both
                    // FLOR and MAP1, and rule-driven transitions from its MAP1 asset.
                    AddFloorAndWallDescriptors(request.MapId, request.MapFamily, levelId, x, y, floorRef, map1Ref, map2Ref, levelAuthority, bindings, floors, walls, collisions);
                    AddFlatAnchor(request, levelId, x, y, floorRef, request.MifName.ToUpperInvariant(), NormalizeInfoName(levelInfo?.Filename ?? "UNRESOLVED.INF"), monsters, npcs, items, loot, quests, templatePopulationBindings);
                    AddFlatAnchor(request, levelId, x, y, map1Ref, request.MifName.ToUpperInvariant(), NormalizeInfoName(levelInfo?.Filename ?? "UNRESOLVED.INF"), monsters, npcs, items, loot, quests, templatePopulationBindings);
                    AddTransitions(request, levelId, x, y, map1Ref, transitions);
                }
            }

            // Prepared transitions are added after the rule-derived ones, so their ID collision
            // check also sees every transition decoded from this level's cells.
            BuildPreparedTransitions(request.MapId, levelId, structure, preparedTransitions, transitions);
            // Regions are flooded only over cells walkable without doors. The returned map links
            // each member cell ID to its region ID.
            var regionByCell = BuildRegions(request.MapId, levelId, structure, levelCells, regions, topologyEdges, mif, includeStart);
            // Doors must come after regions because endpoints are looked up in regionByCell.
            // BuildDoors also adds single-cell conditional regions into that same map and appends
            // door edges to the topology.
            BuildDoors(request.MapId, levelId, structure, map1ByCoordinate, levelCells, regionByCell, regions, interactions,
                request.MifName.ToUpperInvariant(), NormalizeInfoName(levelInfo?.Filename ?? "UNRESOLVED.INF"), request.SourceKind,
                doors, topologyEdges, normalizedInteractions, unresolved);
            // The region back-fill runs after BuildDoors so conditional endpoint regions are
            // included. Source-blocker regions are never put into regionByCell, so solid backing
            // cells keep a null RegionId. The loop scans cells of earlier levels too but changes
            // only this level's.
            for (var i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                if (cell.LevelId == levelId && regionByCell.TryGetValue(cell.CellId, out var regionId)) cells[i] = cell with { RegionId = regionId };
            }
            // Reachability runs last, after door edges exist, because it walks both open adjacency
            // and ordinary door edges.
            MarkReachableRegions(request.MapId, levelId, regionByCell, topologyEdges, regions, mif, structure.LevelIndex, includeStart);
            BuildTriggers(request.MapId, levelId, structure.LevelIndex, interactions, interactionAuthority, triggers, normalizedInteractions);
            BuildTargets(request.MapId, levelId, structure.LevelIndex, interactions, interactionAuthority, normalizedInteractions);

            // One ceiling descriptor per level, using surface coordinates 0,0. A level without
            // resolved INF metadata instead records an unresolved ceiling field.
            if (levelInfo is not null)
            {
                ceilings.Add(new ArenaNormalizedCeilingDescriptor(SurfaceId(request.MapId, structure.LevelIndex, "ceiling", 0, 0), levelId, levelInfo.Ceiling.Height,
                    levelInfo.Ceiling.TextureFilename ?? "UNRESOLVED_OR_DEFAULT", NormalizeInfoName(levelInfo.Filename) + " @CEILING"));
            }
            else
            {
                unresolved.Add(new ArenaNormalizedUnresolvedField("unresolved:" + levelId + ":ceiling", request.MifName, "ceiling", "NO_RESOLVED_INF", "level has no source-resolved INF metadata", "source inventory and INF binding"));
            }

            ArenaNormalizedAnchor? start = null;
            if (includeStart)
            {
                // The start must land on a cell walkable when doors are open, so a start on a door
                // cell passes while a start on a wall or chasm cell throws.
                start = BuildPlayerStart(request, levelId, structure, mif);
                playerStarts.Add(start);
                if (!levelCells.TryGetValue((start.X, start.Y), out var startCell) || !startCell.WalkableWhenDoorOpen)
                    throw new InvalidDataException($"Player start {start.X},{start.Y} is not on a walkable cell.");
            }

            // The first exit is the earliest transition on this level whose kind contains "EXIT".
            // That means rule-derived transitions in Y/X cell order first, then prepared ones.
            var firstExit = transitions.FirstOrDefault(value => value.LevelId == levelId && value.Kind.Contains("EXIT", StringComparison.Ordinal));
            // Walkable and solid cell lists are sorted Y then X. Door, transition and region lists
            // keep insertion order. Missing start or exit anchors are written as "NONE_SOURCE".
            automap.Add(new ArenaNormalizedAutomap(levelId,
                levelCells.Values.Where(value => value.WalkableWhenDoorOpen).OrderBy(value => value.Y).ThenBy(value => value.X).Select(value => value.CellId).ToArray(),
                levelCells.Values.Where(value => value.Solid).OrderBy(value => value.Y).ThenBy(value => value.X).Select(value => value.CellId).ToArray(),
                doors.Where(value => value.LevelId == levelId).Select(value => value.DoorId).ToArray(),
                transitions.Where(value => value.LevelId == levelId).Select(value => value.TransitionId).ToArray(),
                regions.Where(value => value.LevelId == levelId).Select(value => value.RegionId).ToArray(),
                start?.AnchorId ?? "NONE_SOURCE",
                firstExit?.TransitionId ?? "NONE_SOURCE"));
        }

        // Each level adds at most one start and only the starting level adds one, so the count is
        // 0 or 1. A required start therefore fails for templates or when the starting level has no
        // structure.
        if (request.RequirePlayerStart && playerStarts.Count != 1)
            throw new InvalidDataException($"Required exactly one source player start, decoded {playerStarts.Count}.");
        // Each required kind must match at least one decoded transition kind exactly, using
        // case-sensitive ordinal comparison.
        foreach (var requiredKind in request.RequiredTransitionKinds)
            if (transitions.All(value => !string.Equals(value.Kind, requiredKind, StringComparison.Ordinal)))
                throw new InvalidDataException("Required transition kind " + requiredKind + " was not decoded.");

        // Provenance order is: primary MIF first, INFs in request order, GLOBAL.BSA, then
        // supplementals sorted by filename. BuildSourceDescriptor relies on the MIF being first.
        var mifSource = SourceRecord(request.MifName, "PRIMARY_MAP", request.ExpectedMifSha256, mifBlob);
        var provenance = new List<ArenaNormalizedSourceRecord> { mifSource };
        foreach (var expected in request.InfSources)
        {
            var blob = infBlobs[NormalizeInfoName(expected.Filename)];
            provenance.Add(SourceRecord(expected.Filename, expected.Role, expected.Sha256, blob));
        }
        var globalBsa = Path.Combine(Path.GetFullPath(request.ArenaDirectory), "GLOBAL.BSA");
        // The GLOBAL.BSA record takes its size from the file on disk, with no archive record index
        // and offset 0.
        var globalRecord = new ArenaNormalizedSourceRecord("ARENA_ORIGINAL/GLOBAL.BSA", "ASSET_BINDING_CONTAINER",
            request.ExpectedGlobalBsaSha256.ToLowerInvariant(), new FileInfo(globalBsa).Length, null, 0);
        provenance.Add(globalRecord);
        foreach (var supplemental in supplementalSources.OrderBy(value => value.Filename, StringComparer.Ordinal))
            provenance.Add(SourceRecord(supplemental.Filename, supplemental.Role, supplemental.Sha256, supplemental.Blob));
        // Two sources that map to the same SourceId, such as the same filename supplied as an INF
        // and as a supplemental, abort the import.
        if (provenance.Select(value => value.SourceId).Distinct(StringComparer.Ordinal).Count() != provenance.Count)
            throw new InvalidDataException("Normalized map provenance contains duplicate source identities.");
        // When the request gives no loot table reference, one is resolved from the MIF name and
        // map family. Otherwise the given reference goes through
        // ArenaLootTableIdentityV02.Require.
        var package = new ArenaNormalizedMapPackage(new ArenaNormalizedMapIdentity(request.MapId, SchemaId, request.DisplayName, request.PackageVersion)
        {
            SourceKind = request.SourceKind,
            MapFamily = request.MapFamily,
            LootTableReference = string.IsNullOrWhiteSpace(request.LootTableReference)
                ? ArenaLootTableIdentityV02.ResolveMapLootTableId(request.MifName, request.MapFamily)
                : ArenaLootTableIdentityV02.Require(request.LootTableReference),
            EncounterEnvironmentProfile = request.EncounterEnvironmentProfile,
            DistantLandProfile = request.DistantLandProfile,
        }, new ArenaNormalizedMapProvenance(DecoderId, mifSource.SourceId, mifSource.Sha256, provenance, request.DataBoundary), provenance, levels, dimensions,
            new ArenaNormalizedCoordinateSystem("normalized_cell", "northwest cell corner; integer X/Y identify cells", "+X east", "+Y south", ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell),
            cells, cells, new ArenaNormalizedTopologyGraph(regions, topologyEdges.OrderBy(value => value.EdgeId, StringComparer.Ordinal).ToArray()),
            bindings.GroupBy(value => value.SurfaceBindingId, StringComparer.Ordinal).Select(value => value.First()).OrderBy(value => value.SurfaceBindingId, StringComparer.Ordinal).ToArray(),
            walls, AssignLiquidRegions(floors), ceilings, doors, transitions, transitions, playerStarts, monsters, npcs, items, loot, quests, triggers, collisions, normalizedInteractions, automap,
            unresolved, new ArenaNormalizedCertification("PASS", "PENDING_DUAL_EXPORT", "PASS", "STRUCTURALLY_VALIDATED", "DESCRIPTOR_VALIDATED", "DESCRIPTOR_VALIDATED", "BOUNDED_FUNCTIONAL_DESCRIPTOR",
                playerStarts.Count > 0 ? "PASS_POSITION_FACING_UNRESOLVED" : "NOT_PRESENT", transitions.Count > 0 ? request.TransitionCertification : "NOT_PRESENT", "NO"))
        {
            // Left null rather than an empty array when no template flats were found.
            TemplatePopulationBindings = templatePopulationBindings.Count == 0 ? null
                : templatePopulationBindings.OrderBy(value => value.BindingId, StringComparer.Ordinal).ToArray()
        };
        return package;
    }


    /// <summary>
    /// Floods four-neighbor regions of cells walkable without doors. It appends regions and
    /// open-adjacency edges to the shared lists and returns the cell-to-region map for this level.
    /// </summary>
    private static Dictionary<string, string> BuildRegions(string mapId, string levelId, ArenaLevelStructureMetadata structure,
        Dictionary<(int X, int Y), ArenaNormalizedCell> cells, List<ArenaNormalizedRegion> regions, List<ArenaNormalizedTopologyEdge> edges, MifMetadata mif, bool isStartingLevel)
    {
        var regionByCell = new Dictionary<string, string>(StringComparer.Ordinal);
        var visited = new HashSet<(int X, int Y)>();
        // The start coordinate comes from the first header start point, converted from arena units
        // to a cell index. It is used only to flag the region that contains it.
        var startCoordinate = isStartingLevel
            ? ((int X, int Y)?)(ArenaCoordinateBridgeV01.ArenaUnitsToCell(mif.Header.StartPoints[0].X),
                   ArenaCoordinateBridgeV01.ArenaUnitsToCell(mif.Header.StartPoints[0].Y))
            : null;
        // Seeds are visited in Y then X order, so region discovery order, and therefore region
        // list order, is deterministic.
        foreach (var seed in cells.Values.Where(value => value.WalkableWithoutDoors).OrderBy(value => value.Y).ThenBy(value => value.X))
        {
            var coordinate = (seed.X, seed.Y);
            if (!visited.Add(coordinate)) continue;
            var queue = new Queue<(int X, int Y)>();
            var members = new List<ArenaNormalizedCell>();
            queue.Enqueue(coordinate);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var cell = cells[current];
                members.Add(cell);
                foreach (var next in Neighbors(current.X, current.Y))
                {
                    // Neighbors outside the level or not walkable without doors are skipped, so
                    // door, chasm and wall cells never join a region.
                    if (!cells.TryGetValue(next, out var neighbor) || !neighbor.WalkableWithoutDoors) continue;
                    // Both cells of an adjacent pair see each other during the flood. The edge is
                    // added only from the side whose cell ID sorts lower by ordinal comparison, so
                    // each pair yields exactly one edge.
                    if (StringComparer.Ordinal.Compare(cell.CellId, neighbor.CellId) < 0)
                        edges.Add(new ArenaNormalizedTopologyEdge("edge:" + cell.CellId + ":" + neighbor.CellId, levelId, cell.CellId, neighbor.CellId, "OPEN_ADJACENCY", "OPEN", null));
                    if (visited.Add(next)) queue.Enqueue(next);
                }
            }
            // The four-neighbor flood names each region after its first member in ascending Y/X order.
            var representative = members.OrderBy(value => value.Y).ThenBy(value => value.X).First();
            // For example, level 2 with representative cell (5,7) gives
            // "<mapId>:L002:region:05:07".
            var regionId = mapId + ":L" + structure.LevelIndex.ToString("D3") + ":region:" + representative.X.ToString("D2") + ":" + representative.Y.ToString("D2");
            foreach (var member in members) regionByCell[member.CellId] = regionId;
            // Every region starts unreachable and "PENDING_DOOR_GRAPH". The start flag is true
            // only on the starting level, and only for the region that holds the start cell.
            regions.Add(new ArenaNormalizedRegion(regionId, levelId, members.Count, representative.CellId,
                startCoordinate.HasValue && members.Any(value => (value.X, value.Y) == startCoordinate.Value), false, "PENDING_DOOR_GRAPH"));
        }
        return regionByCell;
    }

    /// <summary>
    /// Reclassifies this level's pending regions. Non-start levels get an entry-anchor
    /// classification. On the start level, each region becomes reachable or unreachable from the
    /// start cell through ordinary edges.
    /// </summary>
    private static void MarkReachableRegions(string mapId, string levelId, Dictionary<string, string> regionByCell,
        List<ArenaNormalizedTopologyEdge> edges, List<ArenaNormalizedRegion> regions, MifMetadata mif, int levelIndex, bool isStartingLevel)
    {
        // Non-starting levels have no source start to measure from, so their pending regions are
        // relabeled without any graph walk.
        if (!isStartingLevel)
        {
            for (var i = 0; i < regions.Count; i++)
                if (regions[i].LevelId == levelId && regions[i].Classification == "PENDING_DOOR_GRAPH")
                    regions[i] = regions[i] with { Classification = "SOURCE_TOPOLOGY_ENTRY_ANCHOR_PENDING_TRANSITION_GRAPH" };
            return;
        }
        var startCell = CellId(mapId, levelIndex, ArenaCoordinateBridgeV01.ArenaUnitsToCell(mif.Header.StartPoints[0].X),
            ArenaCoordinateBridgeV01.ArenaUnitsToCell(mif.Header.StartPoints[0].Y));
        var adjacency = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Only OPEN and CLOSED_OR_OPEN edges count. Conditional door edges next to chasms are left
        // out, so regions reached only through them stay unreachable.
        foreach (var edge in edges.Where(value => value.LevelId == levelId && IsOrdinaryReachabilityEdge(value)))
        {
            if (!adjacency.TryGetValue(edge.FromCellId, out var from)) adjacency[edge.FromCellId] = from = new List<string>();
            if (!adjacency.TryGetValue(edge.ToCellId, out var to)) adjacency[edge.ToCellId] = to = new List<string>();
            from.Add(edge.ToCellId);
            to.Add(edge.FromCellId);
        }
        // The start cell is seeded directly, so its own region counts as reachable even when no
        // edge touches it.
        var reachable = new HashSet<string>(StringComparer.Ordinal) { startCell };
        var queue = new Queue<string>();
        queue.Enqueue(startCell);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!adjacency.TryGetValue(current, out var next)) continue;
            // Neighbors are queued in ordinal order. The set of reachable cells does not depend on
            // this order.
            foreach (var candidate in next.OrderBy(value => value, StringComparer.Ordinal))
                if (reachable.Add(candidate)) queue.Enqueue(candidate);
        }
        // Reachable cells with no region entry are dropped, and the rest are turned into region
        // IDs.
        var reachableRegions = reachable.Where(regionByCell.ContainsKey).Select(value => regionByCell[value]).ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < regions.Count; i++)
        {
            var region = regions[i];
            // Only regions still pending are updated. Conditional endpoint and source-blocker
            // regions added by BuildDoors keep their own classifications.
            if (region.LevelId != levelId || region.Classification != "PENDING_DOOR_GRAPH") continue;
            var regionIsReachable = reachableRegions.Contains(region.RegionId);
            regions[i] = region with
            {
                ReachableWhenDoorsOpen = regionIsReachable,
                Classification = regionIsReachable ? "REACHABLE_WITH_ACCEPTED_DOORS_TRAVERSABLE" : "UNREACHABLE_HIDDEN_UNUSED_OR_UNCERTAIN"
            };
        }
    }

    /// <summary>
    /// Turns each MAP1 door cell of one level into a door descriptor. Doors with two or more valid
    /// neighbors get a door edge. Doors with one valid side either become source-isolated doors or
    /// throw. Template doors are recorded as needing a composition context.
    /// </summary>
    private static void BuildDoors(string mapId, string levelId, ArenaLevelStructureMetadata structure,
        Dictionary<(int X, int Y), LayerCellReferenceMetadata> mapCells, Dictionary<(int X, int Y), ArenaNormalizedCell> cells,
        Dictionary<string, string> regionByCell, List<ArenaNormalizedRegion> regions, IReadOnlyList<MifInteractionMetadata> interactions, string mifAuthority, string infAuthority,
        string sourceKind, List<ArenaNormalizedDoor> doors, List<ArenaNormalizedTopologyEdge> edges, List<ArenaNormalizedInteraction> normalizedInteractions,
        List<ArenaNormalizedUnresolvedField> unresolved)
    {
        // Lock records of this level are grouped by coordinate, and the first lock level in source
        // order wins when a cell has several.
        var lockLevelsByCoordinate = interactions
            .Where(value => value.LevelIndex == structure.LevelIndex)
            .SelectMany(value => value.Locks)
            .GroupBy(value => (value.X, value.Y))
            .ToDictionary(value => value.Key, value => value.First().LockLevel);
        // Doors are processed in Y then X order, which fixes the order of door descriptors,
        // interactions and unresolved entries.
        foreach (var door in mapCells.Values.Where(value => value.Reference.Kind == "Door").OrderBy(value => value.Y).ThenBy(value => value.X))
        {
            // Only the in-level cells among the four neighbors are considered. A door on the map
            // edge has fewer than four.
            var neighbors = Neighbors(door.X, door.Y).Where(cells.ContainsKey).Select(value => cells[value]).ToList();
            var endpointCandidates = neighbors.Where(IsDoorEndpointCandidate).ToList();
            // Fewer than two endpoint candidates means there is no two-sided passage. Fixed and
            // procedural maps must then prove a source-isolated door, while templates defer to
            // composition.
            if (endpointCandidates.Count < 2)
            {
                if (sourceKind != "SOURCE_TEMPLATE")
                {
                    // This throws with a description of every in-level neighbor when the door has
                    // no single valid approach backed by a solid opposite cell.
                    if (!TrySelectSourceIsolatedDoorEndpoints(door, neighbors, out var accessible, out var blocker, out var orientation))
                        throw new InvalidDataException($"Door at {levelId}:{door.X},{door.Y} has fewer than " +
                            "two source-valid ordinary or conditional endpoints. Adjacent source cells: " +
                            string.Join("; ", neighbors.OrderBy(value => value.Y).ThenBy(value => value.X).Select(DescribeDoorNeighbor)));
                    var sourceDoorId = mapId + ":L" + structure.LevelIndex.ToString("D3") + ":door:" +
                                       door.X.ToString("D2") + ":" + door.Y.ToString("D2");
                    // The accessible side reuses its flood region when it has one. The solid
                    // backing gets a dedicated blocker region that is never added to regionByCell.
                    var accessibleRegion = EnsureDoorEndpointRegion(accessible, regionByCell, regions);
                    var blockerRegion = EnsureSourceBlockingDoorRegion(blocker, regions);
                    // TryGetValue alone cannot tell a missing lock from a lock level of 0. The
                    // ContainsKey check makes a missing lock null instead.
                    lockLevelsByCoordinate.TryGetValue((door.X, door.Y), out var sourceDoorLockValue);
                    int? sourceDoorLock = lockLevelsByCoordinate.ContainsKey((door.X, door.Y)) ? sourceDoorLockValue : null;
                    // The only source-valid endpoint faces a solid opposite backing cell;
                    // no second traversable side is fabricated.
                    var sourceTexture = door.Reference.Textures.FirstOrDefault(value => value.Role == "Door")
                        ?? door.Reference.Textures.FirstOrDefault();
                    doors.Add(new ArenaNormalizedDoor(sourceDoorId, levelId, door.X, door.Y, door.Reference.DoorType ?? "UNKNOWN",
                        orientation, accessible.CellId, blocker.CellId, accessibleRegion, blockerRegion,
                        "CLOSED_SOURCE_ISOLATED_NONTRAVERSABLE", sourceDoorLock,
                        mifAuthority + " MAP1 fixed-map source-isolated door; " + infAuthority +
                        " texture table; orientation derived from the unique source-valid approach and its exact opposite blocking cell; " +
                        "no traversal edge fabricated")
                    {
                        OriginalSourceWord = door.Reference.HexValue,
                        VisualFamilyId = TextureIdentity(sourceTexture),
                        MovementFamilyId = "ARENA_DOOR_MOVEMENT_" + (door.Reference.DoorType ?? "UNKNOWN").ToUpperInvariant(),
                        HingeEndpoint = "ENDPOINT_A_LEFT"
                    });
                    normalizedInteractions.Add(new ArenaNormalizedInteraction("interaction:" + sourceDoorId, levelId, door.X, door.Y,
                        "DOOR", door.Reference.HexValue, "BOUNDED_OPEN_CLOSE_SOURCE_ISOLATED",
                        "MAP1 exact fixed-map door descriptor with one source-valid approach and solid opposite backing"));
                    // Each source-isolated door records an unresolved presentation field that
                    // names its accessible-to-blocker cell pair.
                    unresolved.Add(new ArenaNormalizedUnresolvedField("unresolved:" + sourceDoorId + ":source-isolated-presentation",
                        door.Reference.HexValue, "source_isolated_door_presentation",
                        accessible.CellId + "->" + blocker.CellId,
                        "the exact source grid proves this door is not a two-region topology connector",
                        "bounded private original-runtime presentation and interaction differential for source-isolated fixed doors"));
                }
                else
                {
                    // World edge templates leave one outside endpoint absent until a generator
                    // composition context supplies the sibling template. No cells or movement edge
                    // are invented; the context requirement is kept as an unresolved field.
                    var compositionDoorId = mapId + ":L" + structure.LevelIndex.ToString("D3") + ":door:" + door.X.ToString("D2") + ":" + door.Y.ToString("D2");
                    // The present endpoint is the first candidate in Y/X order, or null when no
                    // neighbor qualifies. It is recorded with no edge, because the other side does
                    // not exist yet.
                    var presentEndpoint = endpointCandidates.OrderBy(value => value.Y).ThenBy(value => value.X).FirstOrDefault();
                    // A present endpoint at a different X from the door means an east-west
                    // passage; otherwise north-south. With no endpoint, the orientation itself is
                    // deferred.
                    var orientation = presentEndpoint is null ? "TEMPLATE_CONTEXT_REQUIRED" :
                        presentEndpoint.X != door.X ? "PASSAGE_EAST_WEST_TEMPLATE_CONTEXT_REQUIRED" : "PASSAGE_NORTH_SOUTH_TEMPLATE_CONTEXT_REQUIRED";
                    lockLevelsByCoordinate.TryGetValue((door.X, door.Y), out var templateDoorLockValue);
                    int? templateDoorLock = lockLevelsByCoordinate.ContainsKey((door.X, door.Y)) ? templateDoorLockValue : null;
                    var templateTexture = door.Reference.Textures.FirstOrDefault(value => value.Role == "Door")
                        ?? door.Reference.Textures.FirstOrDefault();
                    var presentRegion = presentEndpoint is null ? "TEMPLATE_CONTEXT_REQUIRED" : EnsureDoorEndpointRegion(presentEndpoint, regionByCell, regions);
                    doors.Add(new ArenaNormalizedDoor(compositionDoorId, levelId, door.X, door.Y, door.Reference.DoorType ?? "UNKNOWN", orientation,
                        presentEndpoint?.CellId ?? "TEMPLATE_CONTEXT_REQUIRED", "TEMPLATE_CONTEXT_REQUIRED",
                        presentRegion, "TEMPLATE_CONTEXT_REQUIRED",
                        "TEMPLATE_COMPOSITION_CONTEXT_REQUIRED", templateDoorLock,
                        mifAuthority + " MAP1 template-edge door; the second endpoint is supplied only by an explicit source generator composition context")
                    { OriginalSourceWord = door.Reference.HexValue,
                      VisualFamilyId = TextureIdentity(templateTexture),
                      MovementFamilyId = "ARENA_DOOR_MOVEMENT_" + (door.Reference.DoorType ?? "UNKNOWN").ToUpperInvariant(),
                      HingeEndpoint = "TEMPLATE_CONTEXT_REQUIRED" });
                    normalizedInteractions.Add(new ArenaNormalizedInteraction("interaction:" + compositionDoorId, levelId, door.X, door.Y,
                        "DOOR", door.Reference.HexValue, "TEMPLATE_COMPOSITION_CONTEXT_REQUIRED", "MAP1 source template door descriptor"));
                    unresolved.Add(new ArenaNormalizedUnresolvedField("unresolved:" + compositionDoorId + ":composition-endpoint",
                        door.Reference.HexValue, "template_door_endpoint",
                        (presentEndpoint?.CellId ?? "TEMPLATE_CONTEXT_REQUIRED") + "->TEMPLATE_CONTEXT_REQUIRED",
                        "the source template edge is intentionally incomplete before generator composition",
                        "selected source generator/template composition context"));
                }
                continue;
            }
            // At least two candidates exist here, so SelectDoorEndpoints finds a pair.
            var endpoints = SelectDoorEndpoints(door, neighbors);
            var endpointARegionId = EnsureDoorEndpointRegion(endpoints.First, regionByCell, regions);
            var endpointBRegionId = EnsureDoorEndpointRegion(endpoints.Second, regionByCell, regions);
            // If either endpoint is a chasm-backed conditional cell rather than an ordinary
            // walkable one, the door edge is marked conditional. Ordinary reachability then
            // refuses to cross it.
            var hazardous = !endpoints.First.WalkableWithoutDoors || !endpoints.Second.WalkableWithoutDoors;
            var doorId = mapId + ":L" + structure.LevelIndex.ToString("D3") + ":door:" + door.X.ToString("D2") + ":" + door.Y.ToString("D2");
            lockLevelsByCoordinate.TryGetValue((door.X, door.Y), out var lockValue);
            int? lockLevel = lockLevelsByCoordinate.ContainsKey((door.X, door.Y)) ? lockValue : null;
            var primaryTexture = door.Reference.Textures.FirstOrDefault(value => value.Role == "Door") ?? door.Reference.Textures.FirstOrDefault();
            var visualFamilyId = TextureIdentity(primaryTexture);
            var movementFamilyId = "ARENA_DOOR_MOVEMENT_" + (door.Reference.DoorType ?? "UNKNOWN").ToUpperInvariant();
            doors.Add(new ArenaNormalizedDoor(doorId, levelId, door.X, door.Y, door.Reference.DoorType ?? "UNKNOWN",
                endpoints.Orientation, endpoints.First.CellId, endpoints.Second.CellId, endpointARegionId, endpointBRegionId,
                "CLOSED_FOR_VALIDATION", lockLevel, mifAuthority + " MAP1 door word; " + infAuthority + " texture table; orientation derived from valid opposite neighbors")
            { OriginalSourceWord = door.Reference.HexValue, VisualFamilyId = visualFamilyId, MovementFamilyId = movementFamilyId, HingeEndpoint = "ENDPOINT_A_LEFT" });
            // Ordinary doors get "CLOSED_OR_OPEN" edges, which MarkReachableRegions treats as
            // traversable. Hazardous doors get a special-movement state that it skips.
            edges.Add(new ArenaNormalizedTopologyEdge("edge:" + doorId, levelId, endpoints.First.CellId, endpoints.Second.CellId,
                hazardous ? "DOOR_CONDITIONAL_TRAVERSAL" : "DOOR", hazardous ? "REQUIRES_SPECIAL_MOVEMENT_OR_HAZARD_ENTRY" : "CLOSED_OR_OPEN", doorId));
            normalizedInteractions.Add(new ArenaNormalizedInteraction("interaction:" + doorId, levelId, door.X, door.Y, "DOOR", door.Reference.HexValue, "BOUNDED_OPEN_CLOSE", "MAP1 door descriptor"));
            // Every two-sided door records that its full behavior is unresolved. Hazardous doors
            // add a second field naming both endpoint floor kinds.
            unresolved.Add(new ArenaNormalizedUnresolvedField("unresolved:" + doorId + ":behavior", door.Reference.HexValue, "complete_door_behavior",
                "type=" + (door.Reference.DoorType ?? "UNKNOWN"), "timing, sound, key, lockpicking and save-state parity are not established", "original-runtime controlled door differential"));
            if (hazardous) unresolved.Add(new ArenaNormalizedUnresolvedField("unresolved:" + doorId + ":conditional-traversal", door.Reference.HexValue,
                "conditional_door_endpoint", endpoints.First.FloorKind + "->" + endpoints.Second.FloorKind,
                "source door adjoins a non-ordinary hazard surface; ordinary reachability must not cross it",
                "source-backed hazard, levitation, falling and actor-capability authority"));
        }
    }

    /// <summary>
    /// Picks the door's two endpoints. It prefers a west/east pair, then a north/south pair, and
    /// otherwise takes the first two candidates in Y/X order. For example, a door at (4,4) with
    /// candidates only at (4,3) and (3,4) gives (4,3) and (3,4) with orientation
    /// "BOUNDED_NEIGHBOR_PAIR".
    /// </summary>
    private static (ArenaNormalizedCell First, ArenaNormalizedCell Second, string Orientation) SelectDoorEndpoints(
        LayerCellReferenceMetadata door, List<ArenaNormalizedCell> adjacent)
    {
        var walkable = adjacent.Where(IsDoorEndpointCandidate).ToList();
        var west = walkable.FirstOrDefault(value => value.X == door.X - 1 && value.Y == door.Y);
        var east = walkable.FirstOrDefault(value => value.X == door.X + 1 && value.Y == door.Y);
        if (west is not null && east is not null) return (west, east, "PASSAGE_EAST_WEST");
        var north = walkable.FirstOrDefault(value => value.X == door.X && value.Y == door.Y - 1);
        var south = walkable.FirstOrDefault(value => value.X == door.X && value.Y == door.Y + 1);
        if (north is not null && south is not null) return (north, south, "PASSAGE_NORTH_SOUTH");
        if (walkable.Count >= 2)
        {
            var ordered = walkable.OrderBy(value => value.Y).ThenBy(value => value.X).Take(2).ToArray();
            return (ordered[0], ordered[1], "BOUNDED_NEIGHBOR_PAIR");
        }
        throw new InvalidDataException($"Door at {door.X},{door.Y} has fewer than two source-valid ordinary or conditional endpoints.");
    }

    /// <summary>
    /// A cell qualifies when it is walkable without doors, or when it is a non-solid Empty or
    /// EntityOrFlat cell over a DryChasm or LavaChasm floor. The second case is what produces
    /// conditional endpoints.
    /// </summary>
    private static bool IsDoorEndpointCandidate(ArenaNormalizedCell cell) =>
        cell.WalkableWithoutDoors ||
        (!cell.Solid && cell.MapKind is "Empty" or "EntityOrFlat" &&
         cell.FloorKind is "DryChasm" or "LavaChasm");

    /// <summary>
    /// Used only to build the exception message for doors without valid endpoints.
    /// </summary>
    private static string DescribeDoorNeighbor(ArenaNormalizedCell cell) =>
        cell.X + "," + cell.Y + " floor=" + cell.FloorKind + "/" + cell.FloorWord +
        " map=" + cell.MapKind + "/" + cell.MapWord + " walkable=" + cell.WalkableWithoutDoors +
        " solid=" + cell.Solid;

    // Doors with exactly one source-valid endpoint and a solid opposite backing stay closed and
    // non-traversable; no second region or movement edge is fabricated.
    private static bool TrySelectSourceIsolatedDoorEndpoints(
        LayerCellReferenceMetadata door,
        IReadOnlyList<ArenaNormalizedCell> adjacent,
        out ArenaNormalizedCell accessible,
        out ArenaNormalizedCell blocker,
        out string orientation)
    {
        // Exactly one candidate is required. Two or more would already have produced a normal
        // door, and zero leaves no approach at all.
        var endpointCandidates = adjacent.Where(IsDoorEndpointCandidate).ToArray();
        if (endpointCandidates.Length != 1)
        {
            accessible = null!;
            blocker = null!;
            orientation = string.Empty;
            return false;
        }

        accessible = endpointCandidates[0];
        // The blocker is the cell mirrored through the door. For example, a door at (4,4)
        // approached from (3,4) looks for a blocker at (5,4).
        var oppositeX = door.X + (door.X - accessible.X);
        var oppositeY = door.Y + (door.Y - accessible.Y);
        // The mirrored cell must be in the level and solid. A missing cell at the map edge or a
        // non-solid one fails the test.
        blocker = adjacent.SingleOrDefault(value => value.X == oppositeX && value.Y == oppositeY)!;
        if (blocker is null || !blocker.Solid)
        {
            blocker = null!;
            orientation = string.Empty;
            return false;
        }
        // An approach from a different column means an east-west passage, otherwise north-south.
        orientation = accessible.X != door.X ? "PASSAGE_EAST_WEST_SOURCE_ISOLATED" : "PASSAGE_NORTH_SOUTH_SOURCE_ISOLATED";
        return true;
    }

    /// <summary>
    /// Creates the single-cell blocker region once per blocker cell and reuses it when several
    /// doors share that backing. Its ID is not entered into regionByCell.
    /// </summary>
    private static string EnsureSourceBlockingDoorRegion(ArenaNormalizedCell blocker, List<ArenaNormalizedRegion> regions)
    {
        var regionId = blocker.LevelId + ":region:source-blocker:" + blocker.X.ToString("D2") + ":" + blocker.Y.ToString("D2");
        if (regions.All(value => value.RegionId != regionId))
            regions.Add(new ArenaNormalizedRegion(regionId, blocker.LevelId, 1, blocker.CellId, false, false,
                "SOURCE_BLOCKING_GEOMETRY_DOOR_BACKING"));
        return regionId;
    }

    /// <summary>
    /// Returns the endpoint's flood region when one exists. Otherwise it creates a single-cell
    /// conditional region, named after the endpoint's floor kind, and records it in regionByCell so
    /// later doors and the cell back-fill reuse it. Non-candidate endpoints throw.
    /// </summary>
    private static string EnsureDoorEndpointRegion(ArenaNormalizedCell endpoint, Dictionary<string, string> regionByCell, List<ArenaNormalizedRegion> regions)
    {
        if (regionByCell.TryGetValue(endpoint.CellId, out var existing)) return existing;
        if (!IsDoorEndpointCandidate(endpoint))
            throw new InvalidDataException($"Door endpoint {endpoint.CellId} is not an ordinary or source-valid conditional endpoint.");
        var regionId = endpoint.LevelId + ":region:conditional:" + endpoint.X.ToString("D2") + ":" + endpoint.Y.ToString("D2");
        regionByCell[endpoint.CellId] = regionId;
        regions.Add(new ArenaNormalizedRegion(regionId, endpoint.LevelId, 1, endpoint.CellId, false, false, "CONDITIONAL_TRAVERSAL_" + endpoint.FloorKind.ToUpperInvariant()));
        return regionId;
    }

    /// <summary>
    /// Only these two states count for ordinary reachability. Door edges with the hazard state are
    /// excluded.
    /// </summary>
    private static bool IsOrdinaryReachabilityEdge(ArenaNormalizedTopologyEdge edge) =>
        edge.TraversalState is "OPEN" or "CLOSED_OR_OPEN";

    /// <summary>
    /// Emits the surface bindings, floor and wall descriptors and collisions for one cell, from its
    /// FLOR, MAP1 and MAP2 references. Entity, flat and door MAP1 words produce no wall here.
    /// </summary>
    private static void AddFloorAndWallDescriptors(string mapId, string mapFamily, string levelId, int x, int y,
        LayerCellReferenceMetadata? floor, LayerCellReferenceMetadata? map, LayerCellReferenceMetadata? upperMap,
        string sourceAuthority, List<ArenaNormalizedSurfaceBinding> bindings,
        List<ArenaNormalizedSurfaceDescriptor> floors, List<ArenaNormalizedSurfaceDescriptor> walls, List<ArenaNormalizedCollision> collisions)
    {
        // The level index is taken from whichever layer is present, in FLOR, MAP1, MAP2 order. It
        // only feeds surface and binding IDs.
        var level = floor?.LevelIndex ?? map?.LevelIndex ?? upperMap?.LevelIndex ?? 0;
        if (floor is not null)
        {
            var asset = SourceAsset(floor.Reference);
            var bindingId = BindingId(mapId, level, "floor", floor.Reference.HexValue, asset);
            bindings.Add(new ArenaNormalizedSurfaceBinding(bindingId, levelId, "FLOOR", floor.LayerTag, floor.Reference.HexValue, asset, sourceAuthority) { TextureIdentity = TextureIdentity(floor.Reference.Textures.FirstOrDefault()), TransparencyMode = "OPAQUE" });
            // Floor is walkable and WetChasm is a traversable hazard. Every other floor kind,
            // including DryChasm, LavaChasm and unknown kinds, becomes hazard-or-nonwalkable.
            var floorRole = floor.Reference.Kind switch
            {
                "Floor" => "WALKABLE",
                "WetChasm" => "TRAVERSABLE_HAZARD",
                _ => "HAZARD_OR_NONWALKABLE"
            };
            // Only WetChasm floors get liquid fields: surface elevation -25 and bottom -27 arena
            // units, plus a liquid family ID that AssignLiquidRegions later groups by.
            floors.Add(new ArenaNormalizedSurfaceDescriptor(SurfaceId(mapId, level, "floor", x, y), levelId, x, y, "FLOOR", floor.Reference.Kind, bindingId, floorRole)
            { OriginalSourceWord = floor.Reference.HexValue, SourceLayer = floor.LayerTag, FloorElevationArenaUnits = floor.Reference.Kind == "WetChasm" ? -25 : 0,
              LiquidFamilyId = floor.Reference.Kind == "WetChasm" ? "ARENA_LIQUID_WET_CHASM_WATER" : null,
              LiquidSurfaceElevationArenaUnits = floor.Reference.Kind == "WetChasm" ? -25 : null,
              LiquidBottomElevationArenaUnits = floor.Reference.Kind == "WetChasm" ? -27 : null,
              SurfaceAnimationFamilyId = floor.Reference.Kind == "WetChasm" ? "ARENA_ANIMATION_WATERANI_RCI" : null,
              PresentationFlags = floor.Reference.Kind == "WetChasm" ? new[] { "LIQUID", "DISTANCE_LIT", "TRAVERSABLE" } : Array.Empty<string>() });
            collisions.Add(new ArenaNormalizedCollision("collision:" + SurfaceId(mapId, level, "floor", x, y), levelId, x, y, "FLOOR", floorRole, "decoded FLOR descriptor"));
        }
        // Walls come only from MAP1 kinds other than Empty, EntityOrFlat and Door.
        if (map is not null && map.Reference.Kind is not ("Empty" or "EntityOrFlat" or "Door"))
        {
            // Side-role textures are preferred for the wall face. SourceAsset falls back to the
            // word's other textures or its flat filename.
            var textureReference = map.Reference.Textures.FirstOrDefault(value => value.Role == "Side") ?? map.Reference.Textures.FirstOrDefault();
            var textureAsset = SourceAsset(textureReference, map.Reference);
            var bindingId = BindingId(mapId, level, "wall-side", map.Reference.HexValue, textureAsset);
            bindings.Add(new ArenaNormalizedSurfaceBinding(bindingId, levelId, "WALL", map.LayerTag, map.Reference.HexValue, textureAsset, sourceAuthority) { TextureIdentity = TextureIdentity(textureReference), TransparencyMode = ArenaNormalizedMapImporterV02.ResolveMap1TransparencyMode(map.Reference.Kind) });
            // Top and bottom bindings exist only when the word has Ceiling-role or Floor-role
            // textures. Otherwise those fields stay null.
            var topBinding = AddOptionalSurfaceBinding(mapId, level, levelId, "wall-top", "WALL_TOP", map, map.Reference.Textures.FirstOrDefault(value => value.Role == "Ceiling"), sourceAuthority, bindings);
            var bottomBinding = AddOptionalSurfaceBinding(mapId, level, levelId, "wall-bottom", "WALL_BOTTOM", map, map.Reference.Textures.FirstOrDefault(value => value.Role == "Floor"), sourceAuthority, bindings);
            int? sourceHeightIndex = null, sourceThicknessIndex = null, raisedOffset = null, raisedSize = null;
            // The high byte holds both raised fields. For example, a value of 0x2B00 gives high
            // byte 43, height index 43 & 7 = 3 and thickness index (43 & 0x78) >> 3 = 5.
            if (map.Reference.Kind == "Raised")
            {
                var decodedRaised = (map.Reference.Value & 0xFF00) >> 8;
                sourceHeightIndex = decodedRaised & 0x07;
                sourceThicknessIndex = (decodedRaised & 0x78) >> 3;
                var metrics = ResolveRaisedPlatformMetricsArenaUnits(mapFamily, sourceHeightIndex.Value, sourceThicknessIndex.Value);
                raisedOffset = metrics.OffsetArenaUnits;
                raisedSize = metrics.ThicknessArenaUnits;
            }
            // Collider state depends on kind and bit 8. Walls that are not Edge or TransparentWall
            // always collide.
            var wallEnabled = ResolveMap1ColliderEnabled(map.Reference.Kind, map.Reference.Value);
            var wallRole = wallEnabled ? "SOLID" : "NONCOLLIDING_SOURCE";
            // Only Edge walls carry a vertical offset. Raised walls also set their floor elevation
            // to the raised offset, and everything else stays at 0.
            int? edgeOffset = map.Reference.Kind == "Edge" ? ResolveEdgeVerticalOffsetArenaUnits(mapFamily, map.Reference.Value) : null;
            walls.Add(new ArenaNormalizedSurfaceDescriptor(SurfaceId(mapId, level, "wall", x, y), levelId, x, y, "WALL", map.Reference.Kind, bindingId, wallRole)
            { OriginalSourceWord = map.Reference.HexValue, SourceLayer = map.LayerTag, SourceFacing = map.Reference.Kind == "Edge" ? map.Reference.Facing : null,
              SourceHandedness = map.Reference.Kind == "Diagonal" ? map.Reference.Facing : null, ColliderEnabled = wallEnabled,
              TopSurfaceBindingId = topBinding, BottomSurfaceBindingId = bottomBinding, EdgeVerticalOffsetArenaUnits = edgeOffset,
              RaisedHeightIndex = sourceHeightIndex, RaisedThicknessIndex = sourceThicknessIndex,
              OriginalVerticalOffsetArenaUnits = raisedOffset, OriginalVerticalSizeArenaUnits = raisedSize,
              FloorElevationArenaUnits = raisedOffset ?? 0,
              PresentationFlags = map.Reference.Kind switch { "Raised" => new[] { "RAISED_FROM_SOURCE_WORD", "DISTINCT_SIDE_TOP_BOTTOM_BINDINGS" }, "Edge" => new[] { "SOURCE_CARDINAL_FACING", "VIEWER_RELATIVE_NATIVE_UV" }, "Diagonal" => new[] { "SOURCE_DIAGONAL_HANDEDNESS", "VIEWER_RELATIVE_NATIVE_UV" }, "TransparentWall" => new[] { "SOURCE_TRANSPARENCY_AND_COLLIDER_POLICY" }, _ => Array.Empty<string>() } });
            collisions.Add(new ArenaNormalizedCollision("collision:" + SurfaceId(mapId, level, "wall", x, y), levelId, x, y, "WALL", wallRole, "decoded MAP1 descriptor"));
        }
        // Any non-Empty MAP2 word becomes a non-colliding upper wall for presentation. It gets an
        // opaque side binding and no collision entry.
        if (upperMap is not null && upperMap.Reference.Kind != "Empty")
        {
            var textureReference = upperMap.Reference.Textures.FirstOrDefault(value => value.Role == "Side") ?? upperMap.Reference.Textures.FirstOrDefault();
            var textureAsset = SourceAsset(textureReference, upperMap.Reference);
            var bindingId = BindingId(mapId, level, "upper-wall-side", upperMap.Reference.HexValue, textureAsset);
            bindings.Add(new ArenaNormalizedSurfaceBinding(bindingId, levelId, "UPPER_WALL", upperMap.LayerTag, upperMap.Reference.HexValue, textureAsset, sourceAuthority) { TextureIdentity = TextureIdentity(textureReference), TransparencyMode = "OPAQUE" });
            // The upper block count is 1, plus 1 when bit 7 is set, plus 2 when bit 15 is set. For
            // example, word 0x8080 gives 1 + 1 + 2 = 4 blocks stacked from tier 1.
            walls.Add(new ArenaNormalizedSurfaceDescriptor(SurfaceId(mapId, level, "upper-wall", x, y), levelId, x, y, "UPPER_WALL", upperMap.Reference.Kind, bindingId, "NONCOLLIDING_PRESENTATION")
            { OriginalSourceWord = upperMap.Reference.HexValue, SourceLayer = upperMap.LayerTag, ColliderEnabled = false,
              UpperBlockBaseTier = 1, UpperBlockCount = ResolveMap2UpperBlockCount(upperMap.Reference.Value),
              PresentationFlags = new[] { "MAP2_UPPER_STACK_FROM_SOURCE_WORD", "VIEWER_RELATIVE_NATIVE_UV" } });
        }
    }

    /// <summary>MAP2 upper block count: bit 7 adds one block and bit 15 adds two.</summary>
    public static int ResolveMap2UpperBlockCount(int sourceWord) =>
        1 + ((sourceWord >> 7) & 1) + (((sourceWord >> 15) & 1) * 2);

    /// <summary>Edge and transparent MAP1 walls use binary index-0 cutouts; all others are opaque.</summary>
    public static string ResolveMap1TransparencyMode(string kind) => kind switch
    {
        "Edge" or "TransparentWall" => "INDEX_0_BINARY_CUTOUT",
        _ => "OPAQUE",
    };

    /// <summary>Raised-platform offset and thickness from the settlement, wilderness or interior tables.</summary>
    public static (int OffsetArenaUnits, int ThicknessArenaUnits) ResolveRaisedPlatformMetricsArenaUnits(
        string mapFamily, int heightIndex, int thicknessIndex)
    {
        // The unsigned casts also reject negative indices, since a negative int becomes a large
        // uint.
        if ((uint)heightIndex >= 8 || (uint)thicknessIndex >= 16)
            throw new ArgumentOutOfRangeException(nameof(heightIndex), "Raised-platform source indices are outside their exact table domains.");
        // The settlement prefix is tested first, so a family that starts with "SETTLEMENT_" and
        // also contains "WILDERNESS" uses the city tables.
        if (mapFamily.StartsWith("SETTLEMENT_", StringComparison.Ordinal))
            return (RaisedCityHeightsArenaUnits[heightIndex], RaisedOutdoorThicknessesArenaUnits[thicknessIndex]);
        // Wilderness heights and the shared outdoor thicknesses are scaled to three quarters. For
        // example, height 112 becomes 84 and thickness 120 becomes 90.
        if (mapFamily.Contains("WILDERNESS", StringComparison.Ordinal))
            return (ScaleWildernessRaisedValue(RaisedWildernessHeightsArenaUnits[heightIndex]),
                ScaleWildernessRaisedValue(RaisedOutdoorThicknessesArenaUnits[thicknessIndex]));
        // Any other family is treated as an interior.
        return (RaisedInteriorHeightsArenaUnits[heightIndex], RaisedInteriorThicknessesArenaUnits[thicknessIndex]);
    }

    /// <summary>Edge vertical offset: interior 0,8,...,56 versus outdoor -8,24,...,216.</summary>
    public static int ResolveEdgeVerticalOffsetArenaUnits(string mapFamily, int sourceWord)
    {
        // Bits 9 to 11 give the index, because bit 8 is dropped by the shift; that bit is the Edge
        // collider flag. For example, 0x0A00 gives (0xA) >> 1 = 5, which is 152 outdoors or 40
        // indoors.
        var edgeIndex = ((sourceWord >> 8) & 0xF) >> 1;
        // The outdoor test matches ResolveRaisedPlatformMetricsArenaUnits: a settlement prefix or
        // any occurrence of WILDERNESS.
        return mapFamily.StartsWith("SETTLEMENT_", StringComparison.Ordinal) || mapFamily.Contains("WILDERNESS", StringComparison.Ordinal)
            ? edgeIndex * 32 - 8
            : edgeIndex * 8;
    }

    /// <summary>Bit 8 disables the collider of transparent walls and enables the collider of edges.</summary>
    public static bool ResolveMap1ColliderEnabled(string kind, int sourceWord) => kind switch
    {
        "TransparentWall" => (sourceWord & 0x0100) == 0,
        "Edge" => (sourceWord & 0x0100) != 0,
        _ => true,
    };

    /// <summary>
    /// Multiplying by 192 and shifting right by 8 gives three quarters, rounded down for
    /// non-negative inputs. For example, 48 gives 36.
    /// </summary>
    private static int ScaleWildernessRaisedValue(int value) => (value * 192) >> 8;

    /// <summary>
    /// Returns null and adds nothing when the role texture is absent. Otherwise it adds an opaque
    /// binding and returns its ID for the wall descriptor.
    /// </summary>
    private static string? AddOptionalSurfaceBinding(string mapId, int levelIndex, string levelId, string bindingRole, string surfaceRole,
        LayerCellReferenceMetadata source, TextureReferenceMetadata? texture, string sourceAuthority, List<ArenaNormalizedSurfaceBinding> bindings)
    {
        if (texture is null) return null;
        var asset = SourceAsset(texture, source.Reference);
        var bindingId = BindingId(mapId, levelIndex, bindingRole, source.Reference.HexValue, asset);
        bindings.Add(new ArenaNormalizedSurfaceBinding(bindingId, levelId, surfaceRole, source.LayerTag, source.Reference.HexValue, asset, sourceAuthority) { TextureIdentity = TextureIdentity(texture), TransparencyMode = "OPAQUE" });
        return bindingId;
    }

    /// <summary>
    /// Called once for the FLOR reference and once for the MAP1 reference of every cell. References
    /// without a flat are ignored.
    /// </summary>
    private static void AddFlatAnchor(ArenaNormalizedMapImportRequestV02 request, string levelId, int x, int y, LayerCellReferenceMetadata? map,
        string mifAuthority, string infAuthority, List<ArenaNormalizedAnchor> monsters,
        List<ArenaNormalizedAnchor> npcs, List<ArenaNormalizedAnchor> items, List<ArenaNormalizedAnchor> loot,
        List<ArenaNormalizedAnchor> quests, List<ArenaTemplatePopulationBindingV01> templatePopulationBindings)
    {
        var flat = map?.Reference.Flat;
        if (flat is null) return;
        var entry = flat.Entry;
        if (entry is null)
        {
            // Source templates own no generator metadata; their cell and flat identity is recorded
            // so a concrete context can bind it later.
            var bindingId = request.MapId + ":L" + map!.LevelIndex.ToString("D3") + ":template-population:" +
                map.LayerTag.ToLowerInvariant() + ":" + x.ToString("D2") + ":" + y.ToString("D2") + ":flat:" + flat.FlatIndex.ToString("D3");
            templatePopulationBindings.Add(new ArenaTemplatePopulationBindingV01(bindingId, levelId, x, y, map.LayerTag,
                map.Reference.HexValue, flat.FlatIndex, "DYNAMIC_INF_CONTEXT_BINDING", "SELECTED_LOCATION_OR_GENERATOR_INF_FLAT_TABLE",
                mifAuthority + " raw flat index; source template intentionally has no embedded INF context"));
            return;
        }
        var assetFilename = entry.Filename.ToUpperInvariant();
        // Fail before mutating the normalized package if the exact source actor/item authority is missing.
        var registryResolution = ArenaPopulationSourceRegistryV02.Resolve(assetFilename, entry.ItemId);
        if (registryResolution.Kind == ArenaPopulationAnchorKindV02.UnresolvedBlocking)
            throw new InvalidDataException($"Population source binding is unresolved for {assetFilename} *ITEM {entry.ItemId?.ToString() ?? "null"}: {registryResolution.Authority}");
        string kind;
        string semanticRole = registryResolution.SemanticRole;
        List<ArenaNormalizedAnchor>? target;
        // Monsters and bosses go to monsters. Every humanoid kind goes to npcs. Corpses and
        // containers go to loot, fixed items to items, and scripts, ambient and all other kinds to
        // the quest list.
        switch (registryResolution.Kind)
        {
            case ArenaPopulationAnchorKindV02.Monster:
            case ArenaPopulationAnchorKindV02.SpecialBoss:
                kind = "MONSTER"; target = monsters; break;
            case ArenaPopulationAnchorKindV02.HumanoidActor:
            case ArenaPopulationAnchorKindV02.CitizenNpc:
            case ArenaPopulationAnchorKindV02.ServiceNpc:
            case ArenaPopulationAnchorKindV02.GuardNpc:
                // The kind string is built from the enum name. For example, CitizenNpc gives
                // "NPC_CITIZENNPC".
                kind = "NPC_" + registryResolution.Kind.ToString().ToUpperInvariant(); target = npcs; break;
            case ArenaPopulationAnchorKindV02.Corpse:
            case ArenaPopulationAnchorKindV02.Container:
                kind = registryResolution.Kind == ArenaPopulationAnchorKindV02.Corpse ? "CORPSE" : "CONTAINER"; target = loot; break;
            case ArenaPopulationAnchorKindV02.FixedItem:
                kind = "ITEM"; target = items; break;
            case ArenaPopulationAnchorKindV02.ScriptOrAmbient:
                kind = "SCRIPT_OR_AMBIENT"; target = quests; break;
            default:
                kind = "DECOR_OR_RUNTIME"; semanticRole = registryResolution.SemanticRole; target = quests; break;
        }
        // The ID group is derived from the chosen list. Anchors in the quest list are labelled
        // "decor_or_runtime".
        var group = ReferenceEquals(target, monsters) ? "monster" : ReferenceEquals(target, npcs) ? "npc" : ReferenceEquals(target, items) ? "item" : ReferenceEquals(target, loot) ? "loot" : "decor_or_runtime";
        // Includes level, cell, layer tag and flat entry index, so the same flat in FLOR and MAP1
        // of one cell gets two anchors.
        var anchorId = request.MapId + ":L" + map!.LevelIndex.ToString("D3") + ":anchor:" + group + ":" + x.ToString("D2") + ":" + y.ToString("D2") + ":" + map.LayerTag.ToLowerInvariant() + ":flat:" + entry.Index.ToString("D2");
        // A flat is a visual fixture when the registry calls it decorative or the request lists
        // its filename, compared case-insensitively. Only visual fixtures get fixture, billboard
        // and collision modes.
        var visualFixtureMember = registryResolution.Kind == ArenaPopulationAnchorKindV02.DecorativeFixture
            || request.EntityClassification.FixtureEligibleAssetIds.Contains(assetFilename, StringComparer.OrdinalIgnoreCase);
        var runtimeFixtureMember = request.EntityClassification.RuntimeEligibleAssetIds.Contains(assetFilename, StringComparer.OrdinalIgnoreCase);
        var familyId = assetFilename + "#flat:" + entry.Index;
        // Every anchor sits at the cell center, with sub-cell offsets of 0.5.
        target.Add(new ArenaNormalizedAnchor(anchorId, levelId, x, y, semanticRole, kind, familyId,
            mifAuthority + " MAP1 flat plus " + infAuthority + " flat table; " + registryResolution.Authority,
            visualFixtureMember || runtimeFixtureMember, registryResolution.ImportDisposition)
        { OriginalEntityIndex = entry.ItemId,
          EntityTemplateId = registryResolution.ActorTemplateId ?? registryResolution.EntityTemplateId,
          ImportDisposition = registryResolution.ImportDisposition,
          FixtureFamilyId = visualFixtureMember ? familyId : null, SubcellX = 0.5f, SubcellY = 0.5f,
          AttachmentMode = visualFixtureMember ? "FIXTURE_REGISTRY_RESOLVED" : null, BillboardMode = visualFixtureMember ? "Y_AXIS" : null,
          CollisionMode = visualFixtureMember ? "FIXTURE_REGISTRY_RESOLVED" : null,
          SourceFlatProperties = entry.SourceFlatProperties, SourceLightIntensity = entry.SourceLightIntensity,
          SourceYOffsetArenaUnits = entry.SourceYOffsetArenaUnits,
          SourceFilenamePrefixedWithMinus = entry.SourceFilenamePrefixedWithMinus });
    }

    /// <summary>
    /// Adds one transition for every request rule whose source asset equals this MAP1 reference's
    /// asset, compared case-insensitively. Optional rule level, X and Y filters restrict the match
    /// further; a rule without them matches every cell that uses the asset.
    /// </summary>
    private static void AddTransitions(ArenaNormalizedMapImportRequestV02 request, string levelId, int x, int y, LayerCellReferenceMetadata? map, List<ArenaNormalizedTransition> transitions)
    {
        if (map is null) return;
        var asset = SourceAsset(map.Reference);
        foreach (var rule in request.TransitionRules.Where(rule => string.Equals(rule.SourceAssetId, asset, StringComparison.OrdinalIgnoreCase)
            && (!rule.LevelIndex.HasValue || rule.LevelIndex.Value == map.LevelIndex)
            && (!rule.X.HasValue || rule.X.Value == x)
            && (!rule.Y.HasValue || rule.Y.Value == y)))
        {
            // For example, kind "LEVEL_UP" becomes "level-up" in the transition ID.
            var kindId = rule.Kind.ToLowerInvariant().Replace('_', '-');
            transitions.Add(new ArenaNormalizedTransition(request.MapId + ":L" + map.LevelIndex.ToString("D3") + ":transition:" + kindId + ":" + x.ToString("D2") + ":" + y.ToString("D2"), levelId, x, y, rule.Kind, rule.DestinationId, asset, rule.Authority)
            { ActivationPolicy = rule.ActivationPolicy, SourceApproachX = rule.SourceApproachX, SourceApproachY = rule.SourceApproachY, SourceApproachDirection = rule.SourceApproachDirection, HeadingDelta512 = rule.HeadingDelta512, ReciprocityPolicy = rule.ReciprocityPolicy });
        }
    }

    /// <summary>
    /// Adds the prepared transitions for one level in Y, X, then kind order. Each reuses the stable
    /// transition ID scheme of AddTransitions.
    /// </summary>
    private static void BuildPreparedTransitions(string mapId, string levelId,
        ArenaLevelStructureMetadata structure,
        IReadOnlyList<ArenaPreparedTransitionV01> preparedTransitions,
        List<ArenaNormalizedTransition> transitions)
    {
        foreach (var transition in preparedTransitions
            .Where(value => value.LevelIndex == structure.LevelIndex)
            .OrderBy(value => value.Y).ThenBy(value => value.X).ThenBy(value => value.Kind, StringComparer.Ordinal))
        {
            var kindId = transition.Kind.ToLowerInvariant().Replace('_', '-');
            var transitionId = mapId + ":L" + structure.LevelIndex.ToString("D3") + ":transition:" + kindId + ":" +
                transition.X.ToString("D2") + ":" + transition.Y.ToString("D2");
            // A prepared transition whose ID matches any transition already collected, including
            // rule-derived ones, aborts the import instead of shadowing it.
            if (transitions.Any(value => string.Equals(value.TransitionId, transitionId, StringComparison.Ordinal)))
                throw new InvalidDataException("Prepared transition collides with an existing stable identity: " + transitionId + ".");
            transitions.Add(new ArenaNormalizedTransition(transitionId, levelId, transition.X, transition.Y,
                transition.Kind, transition.DestinationId, transition.SourceAssetId, transition.Authority)
            {
                ActivationPolicy = transition.ActivationPolicy,
                SourceApproachX = transition.SourceApproachX,
                SourceApproachY = transition.SourceApproachY,
                SourceApproachDirection = transition.SourceApproachDirection,
                HeadingDelta512 = transition.HeadingDelta512,
                ReciprocityPolicy = transition.ReciprocityPolicy,
                BuildingAccess = transition.BuildingAccess,
            });
        }
    }

    /// <summary>
    /// Turns this level's TRIG records into trigger anchors and interactions. Records are numbered
    /// in a fixed order so their IDs are stable.
    /// </summary>
    private static void BuildTriggers(string mapId, string levelId, int levelIndex, IReadOnlyList<MifInteractionMetadata> interactions,
        string authority, List<ArenaNormalizedAnchor> triggerAnchors, List<ArenaNormalizedInteraction> normalizedInteractions)
    {
        var index = 0;
        // Sorting by Y, X, text index and sound index before numbering makes the per-level index
        // deterministic, whatever order the records arrive in.
        foreach (var trigger in interactions.Where(value => value.LevelIndex == levelIndex).SelectMany(value => value.Triggers).OrderBy(value => value.Y).ThenBy(value => value.X).ThenBy(value => value.TextIndex).ThenBy(value => value.SoundIndex))
        {
            // The running index is part of the ID, so several triggers on one cell stay distinct.
            var id = trigger.X.ToString("D2") + ":" + trigger.Y.ToString("D2") + ":" + index.ToString("D2");
            var anchorId = mapId + ":L" + levelIndex.ToString("D3") + ":anchor:trigger:" + id;
            // Negative text or sound indices mean "no selector" and are stored as null.
            triggerAnchors.Add(new ArenaNormalizedAnchor(anchorId, levelId, trigger.X, trigger.Y, "TRIGGER", "TRIGGER", "TRIG#" + index, authority.ToUpperInvariant() + " TRIG record", false, "source callback selectors preserved; quest/dialogue and mode-owned runtime actions intentionally deferred")
            { SubcellX = 0.5f, SubcellY = 0.5f, SourceTriggerCallbackASelector = trigger.TextIndex < 0 ? null : trigger.TextIndex,
              SourceTriggerCallbackBSelector = trigger.SoundIndex < 0 ? null : trigger.SoundIndex,
              SourceTriggerBindingDisposition = "SOURCE_CALLBACK_SELECTORS_PRESERVED_RUNTIME_ACTION_DEFERRED" });
            normalizedInteractions.Add(new ArenaNormalizedInteraction("interaction:" + anchorId, levelId, trigger.X, trigger.Y, "TRIGGER", "TRIG#" + index, "SOURCE_SELECTORS_PRESERVED_ACTION_DEFERRED", authority.ToUpperInvariant() + " TRIG record"));
            index++;
        }
    }

    /// <summary>
    /// TARG records become metadata-only interactions. They are numbered per level in Y/X order in
    /// the same way as triggers.
    /// </summary>
    private static void BuildTargets(string mapId, string levelId, int levelIndex, IReadOnlyList<MifInteractionMetadata> interactions, string authority, List<ArenaNormalizedInteraction> normalizedInteractions)
    {
        var index = 0;
        foreach (var target in interactions.Where(value => value.LevelIndex == levelIndex).SelectMany(value => value.Targets).OrderBy(value => value.Y).ThenBy(value => value.X))
        {
            var targetId = "TARG#" + index;
            normalizedInteractions.Add(new ArenaNormalizedInteraction("interaction:" + mapId + ":L" + levelIndex.ToString("D3") + ":target:" + target.X.ToString("D2") + ":" + target.Y.ToString("D2") + ":" + index.ToString("D2"), levelId, target.X, target.Y, "TRIGGER_TARGET", targetId, "METADATA_ONLY", authority + " TARG record"));
            index++;
        }
    }

    /// <summary>
    /// Builds the start anchor from the first header start point. The cell comes from converting
    /// arena units, and the sub-cell fraction is kept.
    /// </summary>
    private static ArenaNormalizedAnchor BuildPlayerStart(ArenaNormalizedMapImportRequestV02 request, string levelId,
        ArenaLevelStructureMetadata structure, MifMetadata mif)
    {
        var start = mif.Header.StartPoints[0];
        var x = ArenaCoordinateBridgeV01.ArenaUnitsToCell(start.X);
        var y = ArenaCoordinateBridgeV01.ArenaUnitsToCell(start.Y);
        // A request-supplied anchor ID wins. It must start with the map ID and a colon, which is
        // checked here and, when non-empty, also in ValidateRequest.
        var anchorId = !string.IsNullOrWhiteSpace(request.PlayerStartAnchorId)
            ? request.PlayerStartAnchorId
            : request.MapId + ":L" + structure.LevelIndex.ToString("D3") + ":anchor:player-start:00";
        if (!anchorId.StartsWith(request.MapId + ":", StringComparison.Ordinal))
            throw new InvalidDataException("Player-start anchor must be owned by the imported MapId.");
        return new ArenaNormalizedAnchor(anchorId, levelId, x, y,
            "PLAYER_START", "PLAYER", "MHDR.start_points[0] raw:" + start.X + ":" + start.Y,
            request.MifName.ToUpperInvariant() + " MHDR", true,
            "original facing is not encoded in the selected MIF; validation presentation uses deterministic +Z and does not claim original-facing parity")
        { SubcellX = ArenaCoordinateBridgeV01.ArenaUnitsToSubcellFraction(start.X),
          SubcellY = ArenaCoordinateBridgeV01.ArenaUnitsToSubcellFraction(start.Y) };
    }

    /// <summary>
    /// Seeds the unresolved list with the two unknown MHDR fields, the missing start facing, and
    /// then the request's additional fields.
    /// </summary>
    private static List<ArenaNormalizedUnresolvedField> BuildHeaderUnresolved(ArenaNormalizedMapImportRequestV02 request, MifMetadata mif)
    {
        var mifAuthority = request.MifName.ToUpperInvariant() + "@MHDR";
        var unresolved = new List<ArenaNormalizedUnresolvedField>
        {
            new("unresolved:" + request.MapId + ":mhdr:unknown1", mifAuthority, "unknown1", mif.Header.Unknown1.ToString(), "field meaning not established", "binary-layout/runtime correlation"),
            new("unresolved:" + request.MapId + ":mhdr:unknown2", mifAuthority, "unknown2", mif.Header.Unknown2.ToString(), "field meaning not established", "binary-layout/runtime correlation"),
            new("unresolved:" + request.MapId + ":player-facing", mifAuthority, "player_start_facing", "NOT_ENCODED_IN_SELECTED_MIF", "no accepted original-facing evidence found", "controlled original-runtime checkpoint heading capture")
        };
        unresolved.AddRange(request.AdditionalUnresolvedFields);
        return unresolved;
    }

    /// <summary>
    /// The anonymous names are already lowercase snake case, so the snake-case policy leaves them
    /// unchanged.
    /// </summary>
    private static object BuildSchema() => new
    {
        schema_id = SchemaId,
        schema_version = 2,
        extension_registry = new
        {
            surface_descriptor_fields = new[] { "texture_identity", "palette_id", "transparency_mode", "lighting_id" },
            surface_fields = new[] { "original_source_word", "source_layer", "source_facing", "source_handedness", "collider_enabled", "top_surface_binding_id", "bottom_surface_binding_id", "upper_block_base_tier", "upper_block_count", "edge_vertical_offset_arena_units", "native_uv_policy", "raised_height_index", "raised_thickness_index", "original_vertical_offset_arena_units", "original_vertical_size_arena_units", "floor_elevation_arena_units", "liquid_region_id", "liquid_family_id", "liquid_surface_elevation_arena_units", "liquid_bottom_elevation_arena_units", "surface_animation_family_id", "presentation_flags" },
            door_fields = new[] { "original_source_word", "visual_family_id", "movement_family_id", "hinge_endpoint", "palette_id", "transparency_mode", "lighting_id" },
            anchor_fields = new[] { "fixture_family_id", "subcell_x", "subcell_y", "attachment_mode", "billboard_mode", "collision_mode", "source_flat_properties", "source_light_intensity", "source_y_offset_arena_units", "source_filename_prefixed_with_minus" },
            provenance = "source MIF and per-level INF records plus ARENA.EXE raised-platform tables and accepted classic presentation family registries",
            consumer_policy = "mandatory presentation identities fail closed; optional unsupported fixtures remain explicit"
        },
        stable_join_keys = new[] { "map identity", "level identity", "source coordinates", "record identity", "semantic role" },
        top_level_collections = new[] { "identity", "provenance", "source_records", "levels", "dimensions", "coordinate_system", "tile_grid", "cell_registry", "topology_graph", "surface_bindings", "wall_descriptors", "floor_descriptors", "ceiling_descriptors", "door_descriptors", "entrances_and_exits", "level_transitions", "player_start_anchors", "monster_spawn_anchors", "npc_anchors", "item_anchors", "loot_anchors", "quest_anchors", "trigger_anchors", "collision_descriptors", "interaction_descriptors", "automap_topology", "unresolved_raw_field_descriptors", "certification_status" },
        privacy = "source-safe derived facts only; raw original payload bytes forbidden"
    };

    /// <summary>
    /// Summarizes the package for the descriptor artifact. Skip(1) drops the primary MIF record,
    /// which BuildPackage always places first and which appears separately as primary_source.
    /// </summary>
    private static object BuildSourceDescriptor(ArenaNormalizedMapPackage package) => new
    {
        schema = "ARENA_NORMALIZED_MAP_SOURCE_DESCRIPTOR_V02",
        map_id = package.Identity.MapId,
        primary_source = package.Provenance.PrimarySource,
        primary_sha256 = package.Provenance.PrimarySha256,
        source_records = package.SourceRecords.Skip(1).ToArray(),
        level_count = package.Levels.Count,
        dimensions = package.Dimensions,
        source_player_start_anchors = package.PlayerStartAnchors,
        source_level_transitions = package.LevelTransitions,
        source_door_summary = new { source_door_count = package.DoorDescriptors.Count },
        extracted_anchor_summary = new { monster_spawn_anchors = package.MonsterSpawnAnchors.Count, item_anchors = package.ItemAnchors.Count, loot_anchors = package.LootAnchors.Count, trigger_anchors = package.TriggerAnchors.Count },
        privacy_boundary = "PRIVATE_INPUT_SOURCE_SAFE_DERIVED_OUTPUT",
        confidence = "HIGH_FOR_IDENTITY_AND_DECODED_STRUCTURE_BOUNDED_FOR_UNRESOLVED_SEMANTICS",
        unresolved_fields = package.UnresolvedRawFieldDescriptors,
        raw_original_payload_included = false
    };

    /// <summary>
    /// All seven anchor categories are merged and sorted by anchor ID with ordinal comparison,
    /// which gives one deterministic JSON Lines order.
    /// </summary>
    private static IReadOnlyList<ArenaNormalizedAnchor> AllAnchors(ArenaNormalizedMapPackage package) => package.PlayerStartAnchors
        .Concat(package.MonsterSpawnAnchors).Concat(package.NpcAnchors).Concat(package.ItemAnchors)
        .Concat(package.LootAnchors).Concat(package.QuestAnchors).Concat(package.TriggerAnchors)
        .OrderBy(value => value.AnchorId, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Floods four-connected wet-chasm floors within each level and stamps every member with one
    /// liquid region ID. The ID is named after the component's first cell in Y/X order.
    /// </summary>
    private static IReadOnlyList<ArenaNormalizedSurfaceDescriptor> AssignLiquidRegions(IReadOnlyList<ArenaNormalizedSurfaceDescriptor> source)
    {
        var result = source.ToList();
        foreach (var group in result.Where(value => value.LiquidFamilyId is not null).GroupBy(value => value.LevelId, StringComparer.Ordinal))
        {
            // Maps each liquid cell to its position in the result list. The dictionary would throw
            // on two liquid floors at one coordinate, but AddFloorAndWallDescriptors emits at most
            // one floor per cell.
            var positions = group.Select(value => (Value: value, Index: result.IndexOf(value))).ToDictionary(value => (value.Value.X, value.Value.Y), value => value.Index);
            var visited = new HashSet<(int X, int Y)>();
            foreach (var coordinate in positions.Keys.OrderBy(value => value.Y).ThenBy(value => value.X))
            {
                if (!visited.Add(coordinate)) continue;
                var queue = new Queue<(int X, int Y)>(); var members = new List<int>(); queue.Enqueue(coordinate);
                while (queue.Count > 0)
                {
                    var (x, y) = queue.Dequeue(); members.Add(positions[(x, y)]);
                    foreach (var next in Neighbors(x, y)) if (positions.ContainsKey(next) && visited.Add(next)) queue.Enqueue(next);
                }
                // For example, on level "<mapId>:L001", a pool first reached at (3,9) becomes
                // "<mapId>:L001:liquid-region:03:09".
                var regionId = group.Key + ":liquid-region:" + coordinate.X.ToString("D2") + ":" + coordinate.Y.ToString("D2");
                foreach (var index in members) result[index] = result[index] with { LiquidRegionId = regionId };
            }
        }
        return result;
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark and hashes the written file, not the in-memory
    /// string. The returned hash therefore matches the bytes on disk.
    /// </summary>
    private static void WriteJson<T>(string directory, string filename, T value, Dictionary<string, string> hashes)
    {
        var path = Path.Combine(directory, filename);
        File.WriteAllText(path, SerializeCanonical(value), new UTF8Encoding(false));
        hashes[filename] = Sha256FileLower(path);
    }

    /// <summary>
    /// Serializes canonically before compressing, so equal packages produce equal gzip bytes and
    /// equal hashes.
    /// </summary>
    private static void WriteCanonicalGzip<T>(string directory, string filename, T value, Dictionary<string, string> hashes)
    {
        var raw = new UTF8Encoding(false).GetBytes(SerializeCanonical(value));
        var compressed = ArenaProductionMapPackageStoreCompilerV01.EncodeDeterministicGzip(raw);
        var path = Path.Combine(directory, filename);
        File.WriteAllBytes(path, compressed);
        hashes[filename] = Sha256FileLower(path);
    }

    /// <summary>
    /// Writes one compact JSON object per line, each ending in "\n". An empty collection produces
    /// an empty file.
    /// </summary>
    private static void WriteJsonLines<T>(string directory, string filename, IEnumerable<T> values, Dictionary<string, string> hashes)
    {
        var path = Path.Combine(directory, filename);
        var builder = new StringBuilder();
        foreach (var value in values) builder.Append(JsonSerializer.Serialize(value, JsonLineOptions)).Append('\n');
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
        hashes[filename] = Sha256FileLower(path);
    }

    /// <summary>
    /// Normalizes CRLF to LF and appends exactly one trailing newline.
    /// </summary>
    private static string NormalizeJson(string value) => value.Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

    /// <summary>
    /// Rejects requests before any file access, with ArgumentException rather than data errors.
    /// </summary>
    private static void ValidateRequest(ArenaNormalizedMapImportRequestV02 request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // These five strings become file paths and stable identities, so blank values are refused
        // up front.
        if (string.IsNullOrWhiteSpace(request.ArenaDirectory) || string.IsNullOrWhiteSpace(request.MapId) || string.IsNullOrWhiteSpace(request.DisplayName) || string.IsNullOrWhiteSpace(request.PackageVersion) || string.IsNullOrWhiteSpace(request.MifName))
            throw new ArgumentException("Arena directory, map ID, display name, package version and MIF name are required.");
        // Every declared hash must be exactly 64 hex digits in either case. RequireHash then
        // compares ignoring case.
        if (!IsSha256(request.ExpectedMifSha256) || !IsSha256(request.ExpectedGlobalBsaSha256) || request.InfSources.Any(value => !IsSha256(value.Sha256)))
            throw new ArgumentException("All declared source SHA-256 values are required.");
        // INF names are compared after normalization, so "LEVEL1" and "level1.inf" count as
        // duplicates.
        if (request.InfSources.GroupBy(value => NormalizeInfoName(value.Filename), StringComparer.OrdinalIgnoreCase).Any(group => group.Count() != 1))
            throw new ArgumentException("INF source expectations must be unique by normalized filename.");
        // These collections and policies are read unconditionally during import, so none may be
        // null.
        if (request.EntityClassification is null || request.EncounterEnvironmentProfile is null || request.TransitionRules is null || request.RequiredTransitionKinds is null || request.AdditionalUnresolvedFields is null || string.IsNullOrWhiteSpace(request.TransitionCertification))
            throw new ArgumentException("Classification, transition and required-transition policies are required.");
        request.EncounterEnvironmentProfile.Validate();
        foreach (var transition in request.TransitionRules) ValidateTransitionRule(transition);
        // Only these three source kinds are supported, and a map family is required because raised
        // and edge metrics branch on it.
        if (request.SourceKind is not ("FIXED_MAP" or "SOURCE_TEMPLATE" or "PROCEDURAL_MAP_INSTANCE")
            || string.IsNullOrWhiteSpace(request.MapFamily))
            throw new ArgumentException("A supported source kind and explicit map family are required.");
        // A required player start is only accepted when sub-cell preservation is also requested.
        if (request.RequirePlayerStart && !request.PreservePlayerStartSubcell)
            throw new ArgumentException("Player-start source subcells must be preserved.");
        // An empty anchor ID means "derive one". A non-empty ID must be owned by the map.
        if (request.PlayerStartAnchorId.Length > 0 && !request.PlayerStartAnchorId.StartsWith(request.MapId + ":", StringComparison.Ordinal))
            throw new ArgumentException("Player-start anchor identity must be empty or map-owned.");
    }

    /// <summary>
    /// Checks one transition rule's policies. Special-wall rules additionally need an exact cell, a
    /// cardinal approach and the compiler's heading delta.
    /// </summary>
    private static void ValidateTransitionRule(ArenaNormalizedTransitionRule transition)
    {
        if (transition.ActivationPolicy is not ("CONTACT_TRIGGER_ON_ENTER" or "CONTACT_INTERACT" or "FORWARD_COLLISION_SPECIAL_WALL"))
            throw new ArgumentException("Every transition rule requires a supported activation policy.");
        if (transition.ReciprocityPolicy is not ("RECIPROCAL_MARKER_REQUIRED" or "SOURCE_VALID_ONE_WAY"))
            throw new ArgumentException("Every transition rule requires a supported reciprocity policy.");
        // Only special-wall rules need the exact-cell checks below.
        if (transition.ActivationPolicy != "FORWARD_COLLISION_SPECIAL_WALL") return;
        if (transition.LevelIndex is null || transition.X is null || transition.Y is null || transition.SourceApproachX is null || transition.SourceApproachY is null || transition.HeadingDelta512 != ArenaFixedMapLevelTransitionCompilerV01.SourceHeadingDelta512)
            throw new ArgumentException("Source special-wall transitions require exact level, cell, approach and 180-degree heading metadata.");
        // The approach must be exactly one cardinal step from the cell. For example, cell (5,5)
        // with approach (5,4) gives dx 0 and dy -1, which expects "N". A diagonal approach gives
        // null and throws.
        var dx = transition.SourceApproachX.Value - transition.X.Value;
        var dy = transition.SourceApproachY.Value - transition.Y.Value;
        var expected = dx switch { 0 when dy == -1 => "N", 1 when dy == 0 => "E", 0 when dy == 1 => "S", -1 when dy == 0 => "W", _ => null };
        if (expected is null || transition.SourceApproachDirection != expected)
            throw new ArgumentException("Source special-wall transition approach must be one exact cardinal neighbor.");
    }

    /// <summary>
    /// Throws with a sorted list of every INF that some level references but the request did not
    /// supply.
    /// </summary>
    private static void RequireReferencedInfoCoverage(MifMetadata mif, IReadOnlyList<InfMetadata> infoMetadata)
    {
        var supplied = infoMetadata.Select(value => NormalizeInfoName(value.Filename)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var referenced = mif.Levels.SelectMany(value => value.InfoReferences)
            .Select(NormalizeInfoName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(value => !supplied.Contains(value))
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (referenced.Length > 0)
            throw new InvalidDataException("Required per-level INF sources are missing: " + string.Join(", ", referenced));
    }

    /// <summary>
    /// Builds a MIF in memory from a prepared logical map. The source header keeps its other
    /// fields, but start points, starting level, level count and extent are replaced. Each level
    /// gets one INF reference and no tags.
    /// </summary>
    private static MifMetadata BuildPreparedLogicalMif(
        ArenaNormalizedMapImportRequestV02 request,
        MifMetadata sourceMif,
        ArenaPreparedLogicalMapV01 logicalMap)
    {
        // The logical map is validated before use, so the header built below always has contiguous
        // levels and four start points.
        ValidatePreparedLogicalMap(request, logicalMap);
        var header = sourceMif.Header with
        {
            StartPoints = logicalMap.StartPoints,
            StartingLevelIndex = logicalMap.StartingLevelIndex,
            LevelCountInHeader = logicalMap.Levels.Count,
            MapWidth = logicalMap.Width,
            MapHeight = logicalMap.Height,
        };
        // Level offsets and sizes are set to 0 because the logical map supplies no raw layout.
        // Each level gets one normalized INF reference and no tags.
        var levels = logicalMap.Levels
            .OrderBy(value => value.LevelIndex)
            .Select(value => new MifLevelMetadata(value.LevelIndex, 0, 0, 0, new[] { NormalizeInfoName(value.InfoReference) }, Array.Empty<MifTagMetadata>()))
            .ToArray();
        // The level count passed here comes from the same list as LevelCountInHeader, and the
        // error list is empty. ValidateMif's second pass therefore checks the rebuilt header
        // rather than parse results.
        return new MifMetadata(sourceMif.Filename, header, levels.Length, new Dictionary<string, int>(StringComparer.Ordinal), levels, Array.Empty<string>());
    }

    /// <summary>
    /// Only procedural map instances may override the logical map.
    /// </summary>
    private static void ValidatePreparedLogicalMap(ArenaNormalizedMapImportRequestV02 request, ArenaPreparedLogicalMapV01 logicalMap)
    {
        if (request.SourceKind != "PROCEDURAL_MAP_INSTANCE")
            throw new InvalidDataException("A prepared logical-map override requires PROCEDURAL_MAP_INSTANCE ownership.");
        // Level indices must be exactly 0 to n-1 with no gaps or repeats, every level needs an INF
        // and a source identity, and the starting level must be one of them.
        if (logicalMap.Width <= 0 || logicalMap.Height <= 0 || logicalMap.Levels.Count == 0
            || string.IsNullOrWhiteSpace(logicalMap.Authority)
            || logicalMap.StartPoints.Count != 4
            || !logicalMap.Levels.Select(value => value.LevelIndex).OrderBy(value => value).SequenceEqual(Enumerable.Range(0, logicalMap.Levels.Count))
            || logicalMap.Levels.Any(value => string.IsNullOrWhiteSpace(value.InfoReference) || string.IsNullOrWhiteSpace(value.SourceIdentity))
            || logicalMap.Levels.All(value => value.LevelIndex != logicalMap.StartingLevelIndex))
            throw new InvalidDataException("Prepared logical-map identity, extent, levels, start points, or authority are invalid.");
        // Each start point must lie inside the logical extent in arena units. Its Unity
        // coordinates must also agree, to within 1e-6, with the rounded canonical conversion of
        // its arena units.
        foreach (var start in logicalMap.StartPoints)
        {
            if (start.Index is < 0 or > 3 || start.X < 0 || start.Y < 0
                || start.X >= logicalMap.Width * ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell || start.Y >= logicalMap.Height * ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell
                || Math.Abs(start.UnityX - Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(start.X), 6)) > 0.000001
                || Math.Abs(start.UnityY - Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(start.Y), 6)) > 0.000001)
                throw new InvalidDataException("Prepared logical-map start point is outside the logical map or internally inconsistent.");
        }
    }

    /// <summary>
    /// Cross-checks prepared input against the final MIF: layer completeness and shape, level
    /// identities, interaction and transition ownership, and supplemental source integrity.
    /// </summary>
    private static void ValidatePreparedLayers(
        ArenaNormalizedMapImportRequestV02 request,
        MifMetadata mif,
        ArenaPreparedMapImportV01 prepared)
    {
        if (string.IsNullOrWhiteSpace(prepared.CompilerId) || string.IsNullOrWhiteSpace(prepared.Authority))
            throw new InvalidDataException("Prepared map input requires explicit compiler and authority identities.");
        // Three grids per parsed level. The per-level check below also requires exactly one FLOR,
        // one MAP1 and one MAP2.
        if (prepared.LayerGrids.Count != mif.ParsedLevelCount * 3)
            throw new InvalidDataException("Prepared map input must provide FLOR, MAP1, and MAP2 for every level.");
        foreach (var levelGroup in prepared.LayerGrids.GroupBy(value => value.LevelIndex))
        {
            if (!levelGroup.Select(value => value.LayerTag).OrderBy(value => value, StringComparer.Ordinal)
                .SequenceEqual(new[] { "FLOR", "MAP1", "MAP2" }))
                throw new InvalidDataException("Prepared level " + levelGroup.Key + " does not contain exactly FLOR, MAP1, and MAP2.");
            if (levelGroup.Any(value => value.Width <= 0 || value.Height <= 0 || value.WordCount != checked(value.Width * value.Height) || value.Words.Count != value.WordCount))
                throw new InvalidDataException("Prepared level " + levelGroup.Key + " contains an invalid layer grid.");
            // All three layers of a level must share one width and height.
            if (levelGroup.Select(value => (value.Width, value.Height)).Distinct().Count() != 1)
                throw new InvalidDataException("Prepared level " + levelGroup.Key + " layers do not share one logical extent.");
        }
        // The prepared level set must equal the MIF's level indices exactly.
        if (!prepared.LayerGrids.Select(value => value.LevelIndex).Distinct().OrderBy(value => value)
            .SequenceEqual(mif.Levels.Select(value => value.Index).OrderBy(value => value)))
            throw new InvalidDataException("Prepared layer level identities do not match the primary MIF.");
        if (request.SourceKind == "PROCEDURAL_MAP_INSTANCE" && prepared.LogicalMap is null)
            throw new InvalidDataException("A procedural map instance requires an explicit prepared logical map.");
        // When present, interaction overrides must list each MIF level exactly once, because the
        // sequences are compared element by element.
        if (prepared.InteractionOverrides is not null &&
            !prepared.InteractionOverrides.Select(value => value.LevelIndex).OrderBy(value => value)
                .SequenceEqual(mif.Levels.Select(value => value.Index).OrderBy(value => value)))
            throw new InvalidDataException("Prepared interaction level identities do not match the logical map.");
        // Each prepared transition must lie inside its level's MAP1 grid and have every identity
        // string filled.
        foreach (var transition in prepared.TransitionOverrides)
        {
            var map1 = prepared.LayerGrids.FirstOrDefault(value => value.LevelIndex == transition.LevelIndex && value.LayerTag == "MAP1");
            if (map1 is null || transition.X < 0 || transition.Y < 0 || transition.X >= map1.Width || transition.Y >= map1.Height
                || string.IsNullOrWhiteSpace(transition.Kind) || string.IsNullOrWhiteSpace(transition.DestinationId)
                || string.IsNullOrWhiteSpace(transition.SourceAssetId) || string.IsNullOrWhiteSpace(transition.Authority))
                throw new InvalidDataException("Prepared transition identity or coordinate is invalid.");
            // Building-access metadata is only allowed on an interior entrance whose destination
            // ID starts with that building's arrival prefix.
            if (transition.BuildingAccess is not null)
            {
                transition.BuildingAccess.Validate();
                if (transition.Kind != "INTERIOR_ENTER" ||
                    !transition.DestinationId.StartsWith(transition.BuildingAccess.BuildingInstanceId + ":arrival:", StringComparison.Ordinal))
                    throw new InvalidDataException("Building-access metadata is not owned by its exact interior entrance.");
            }
        }
        // Supplemental filenames must be unique ignoring case, which matches SourceRecord's
        // uppercasing of source IDs.
        if (prepared.SupplementalSources.GroupBy(value => value.Filename, StringComparer.OrdinalIgnoreCase)
            .Any(group => group.Count() != 1))
            throw new InvalidDataException("Prepared map input contains duplicate supplemental source filenames.");
        foreach (var supplemental in prepared.SupplementalSources)
        {
            // Each supplemental source needs a 64-character hash, and that hash must match its
            // blob.
            if (string.IsNullOrWhiteSpace(supplemental.Filename) || string.IsNullOrWhiteSpace(supplemental.Role) || supplemental.Sha256.Length != 64)
                throw new InvalidDataException("Prepared supplemental source identity is incomplete.");
            RequireHash(supplemental.Blob.Bytes, supplemental.Sha256, supplemental.Filename);
            // The primary MIF may not be repeated as a supplemental source. It would produce a
            // duplicate source ID in provenance.
            if (string.Equals(supplemental.Filename, request.MifName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Primary MIF cannot be repeated as a supplemental source.");
        }
    }

    /// <summary>
    /// Returns the first supplied INF that matches any of the level's references, checked in
    /// reference order.
    /// </summary>
    private static InfMetadata? ResolveLevelInfo(MifMetadata mif, int levelIndex, IReadOnlyList<InfMetadata> infoMetadata)
    {
        var mifLevel = mif.Levels.FirstOrDefault(value => value.Index == levelIndex);
        if (mifLevel is not null)
        {
            foreach (var reference in mifLevel.InfoReferences)
            {
                var normalized = NormalizeInfoName(reference);
                var match = infoMetadata.FirstOrDefault(value => string.Equals(NormalizeInfoName(value.Filename), normalized, StringComparison.OrdinalIgnoreCase));
                if (match is not null) return match;
            }
        }
        // A single supplied INF serves every level; otherwise the level stays unresolved.
        return infoMetadata.Count == 1 ? infoMetadata[0] : null;
    }

    /// <summary>
    /// Blobs read from GLOBAL.BSA get an ID with a "#" and the uppercased filename. Loose files use
    /// the uppercased filename directly.
    /// </summary>
    private static ArenaNormalizedSourceRecord SourceRecord(string filename, string role, string sha256, ArenaFileBlob blob)
    {
        var sourceId = string.Equals(blob.Source, "GLOBAL.BSA", StringComparison.OrdinalIgnoreCase)
            ? "ARENA_ORIGINAL/GLOBAL.BSA#" + filename.ToUpperInvariant()
            : "ARENA_ORIGINAL/" + filename.ToUpperInvariant();
        return new ArenaNormalizedSourceRecord(sourceId, role, sha256.ToLowerInvariant(), blob.Bytes.Length, blob.ArchiveRecordIndex, blob.ArchiveOffset ?? 0);
    }

    /// <summary>
    /// Replaces every non-alphanumeric character with "_", collapses runs of underscores and trims
    /// them from both ends. For example, "arena:city--01" becomes "ARENA_CITY_01".
    /// </summary>
    private static ArenaNormalizedMapArtifactNaming DefaultArtifactNaming(string mapId)
    {
        var value = new string(mapId.ToUpperInvariant().Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        while (value.Contains("__", StringComparison.Ordinal)) value = value.Replace("__", "_", StringComparison.Ordinal);
        value = value.Trim('_');
        return new ArenaNormalizedMapArtifactNaming(
            value + "_SOURCE_DESCRIPTOR_V02.json", value + "_NORMALIZED_MAP_V02.json", value + "_CELL_REGISTRY_V02.jsonl",
            value + "_TOPOLOGY_GRAPH_V02.json", value + "_SURFACE_BINDINGS_V02.jsonl", value + "_DOOR_REGISTRY_V02.jsonl",
            value + "_TRANSITION_REGISTRY_V02.json", value + "_RUNTIME_ANCHORS_V02.jsonl", value + "_UNRESOLVED_FIELDS_V02.jsonl");
    }

    /// <summary>
    /// Uppercases the name and appends ".INF" when missing. For example, "level1" and "LEVEL1.inf"
    /// both become "LEVEL1.INF".
    /// </summary>
    private static string NormalizeInfoName(string filename) => filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? filename.ToUpperInvariant() : filename.ToUpperInvariant() + ".INF";

    /// <summary>
    /// Checks the MHDR tag and positive dimensions, and fails when the parser reported any errors.
    /// </summary>
    private static void ValidateMif(MifMetadata mif, string sourceKind, bool allowImplicitSingleLevelAsConcreteLocation)
    {
        if (mif.Header.Tag != "MHDR") throw new InvalidDataException("MIF header tag is not MHDR.");
        if (mif.Header.MapWidth <= 0 || mif.Header.MapHeight <= 0) throw new InvalidDataException("MIF dimensions must be positive.");
        // The level count must match the header and be positive. A header count of 0 with exactly
        // one parsed level is accepted only for templates or when the request allows an implicit
        // single level.
        var declaredMatches = mif.ParsedLevelCount == mif.Header.LevelCountInHeader && mif.ParsedLevelCount > 0;
        var sourceTemplateImplicit = sourceKind == "SOURCE_TEMPLATE" && mif.Header.LevelCountInHeader == 0 && mif.ParsedLevelCount == 1;
        var concreteImplicit = allowImplicitSingleLevelAsConcreteLocation && mif.Header.LevelCountInHeader == 0 && mif.ParsedLevelCount == 1;
        if (!declaredMatches && !(sourceTemplateImplicit || concreteImplicit))
            throw new InvalidDataException("MIF level count is inconsistent with its declared source kind.");
        if (mif.Errors.Count > 0) throw new InvalidDataException("MIF parse errors: " + string.Join(" | ", mif.Errors));
    }

    /// <summary>
    /// Accepts 64 hex digits in either case. Any other length fails.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// A missing file throws FileNotFoundException before hashing, and the hash comparison ignores
    /// case.
    /// </summary>
    private static void RequireHash(string path, string expected, string sourceId)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Required source is missing.", sourceId);
        var actual = Sha256FileLower(path);
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Source hash mismatch for {sourceId}: expected {expected.ToLowerInvariant()}, actual {actual}.");
    }

    /// <summary>
    /// Same comparison as the file overload, applied to bytes already in memory.
    /// </summary>
    private static void RequireHash(byte[] bytes, string expected, string sourceId)
    {
        var actual = Sha256BytesLower(bytes);
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Source hash mismatch for {sourceId}: expected {expected.ToLowerInvariant()}, actual {actual}.");
    }

    private static string Sha256FileLower(string path) => Hashing.Sha256File(path).ToLowerInvariant();

    private static string Sha256BytesLower(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();


    /// <summary>
    /// Yields west, east, north and south in that order. The order sets the order cells are queued
    /// in the floods; the IDs they produce do not depend on it.
    /// </summary>
    private static IEnumerable<(int X, int Y)> Neighbors(int x, int y)
    {
        yield return (x - 1, y);
        yield return (x + 1, y);
        yield return (x, y - 1);
        yield return (x, y + 1);
    }

    /// <summary>
    /// Levels use three digits and coordinates two, for example "&lt;mapId&gt;:L002:cell:05:07".
    /// Coordinates of 100 or more print with three digits.
    /// </summary>
    private static string LevelId(string mapId, int level) => mapId + ":L" + level.ToString("D3");
    private static string CellId(string mapId, int level, int x, int y) => LevelId(mapId, level) + ":cell:" + x.ToString("D2") + ":" + y.ToString("D2");
    private static string SurfaceId(string mapId, int level, string role, int x, int y) => LevelId(mapId, level) + ":surface:" + role + ":" + x.ToString("D2") + ":" + y.ToString("D2");
    /// <summary>
    /// Strips "0x" and lowercases both the word and the asset. For example, word "0x1A2B" with role
    /// "floor" gives "...:binding:floor:1a2b:&lt;asset&gt;". Cells sharing a word and an asset get
    /// the same ID, and BuildPackage dedupes on it.
    /// </summary>
    private static string BindingId(string mapId, int level, string role, string word, string asset) => LevelId(mapId, level) + ":binding:" + role + ":" + word.Replace("0x", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant() + ":" + asset.ToLowerInvariant();

    /// <summary>
    /// Uses the first texture with a non-blank filename, then the flat entry's filename, then
    /// "UNRESOLVED".
    /// </summary>
    private static string SourceAsset(LayerReferenceMetadata reference) => reference.Textures.Select(value => value.Entry?.Filename).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? reference.Flat?.Entry?.Filename ?? "UNRESOLVED";
    private static string SourceAsset(TextureReferenceMetadata? texture, LayerReferenceMetadata fallback) => texture?.Entry?.Filename ?? SourceAsset(fallback);

    /// <summary>
    /// Missing texture entries become "UNRESOLVED_EXPLICIT". Otherwise the ID is the uppercased
    /// filename plus the frame, with a null set index read as frame 0.
    /// </summary>
    private static string TextureIdentity(TextureReferenceMetadata? reference) =>
        reference?.Entry is null ? "UNRESOLVED_EXPLICIT" : reference.Entry.Filename.ToUpperInvariant() + "#frame:" + (reference.Entry.SetIndex ?? 0);
}
