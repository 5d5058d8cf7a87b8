/*
 * Compiles a 128×128-cell wilderness window next to a settlement into a normalized map package,
 * and plans the coordinate moves between a settlement gate, wilderness windows and neighbouring
 * windows. CompileWindow and CompileStreamingWindow first get a settlement package, either passed
 * in or built and cached per source root under a lock. CompileWindowCore then validates the
 * request and package and loads hash-checked wilderness source files from a second, small cache.
 * It composes the window, picks a start cell, binds interior entrances and imports the result.
 * Last, it either serializes, hashes and gzips canonical JSON, or only hashes a fingerprint of
 * identifiers. The exit and shift planners work on plain coordinates; only
 * ResolveSettlementExitArrival reads a compiled window package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public static class ArenaWildernessProductRuntimeV01
{
    public const string RuntimeId = "ARENA_WILDERNESS_PRODUCT_RUNTIME_V01";
    public const string MapIdPrefix = "ARENA-MAP-WILDERNESS-WINDOW-V01:";
    /// <summary>
    /// Expected lowercase hex SHA-256 of the whole archive file on disk; ResolveSourceRuntime
    /// refuses a source root whose archive differs.
    /// </summary>
    public const string GlobalBsaSha256 = "345385c1565d9ca73e2d59d71a422498135485e2d01d4df66355ed804209042d";
    /// <summary>
    /// Expected hash of the wilderness MIF bytes read through the file provider, checked before any
    /// window is composed.
    /// </summary>
    public const string WildMifSha256 = "8a5163ac8bf248cca9f958e9ffe842c8b54e7388186adfc0823bdf977939d293";
    public const int InitialWindowBlock = 31;
    /// <summary>
    /// ProjectSettlementExitSourceState starts both block coordinates from this value;
    /// normalization then moves each by at most one.
    /// </summary>
    public const int OriginalCenterWindowBlock = 31;
    /// <summary>
    /// A coordinate below this lower bound, or above the upper bound below, is moved by the shift
    /// value and changes its block by one. For example, X 3000 in block 31 becomes 11192 in block
    /// 30.
    /// </summary>
    public const int OriginalWindowLowerCoordinate = 4096;
    public const int OriginalWindowUpperCoordinate = 12_288;
    public const int OriginalWindowCoordinateShift = 8192;
    /// <summary>
    /// Row stride used to turn a cell into a pointer, (y * 128 + x) * 2. One cell apart along X
    /// gives a pointer delta of 2, one row apart gives 256.
    /// </summary>
    public const int OriginalMapPointerStrideCells = 128;
    public const int OriginalExitDisplacementArenaUnits = 300;
    /// <summary>
    /// Greatest number of cells ResolveSettlementExitArrival steps along the boundary direction
    /// when it looks for a walkable arrival cell.
    /// </summary>
    public const int MaximumSettlementExitSafetyCells = 8;
    public const int WindowCellCount = 128;
    /// <summary>
    /// Upper bound, exclusive, for arena-unit positions inside one window; the exit projection and
    /// window shift both reject results at or beyond it.
    /// </summary>
    public const int WindowArenaUnits = WindowCellCount * ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell;
    /// <summary>
    /// Half the window width; the start-anchor search measures Manhattan distance from cell (64,
    /// 64).
    /// </summary>
    public const int WindowShiftCellCount = 64;
    public const int WindowShiftArenaUnits = WindowShiftCellCount * ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell;
    public const string GateAssetId = "T_DRGT.IMG";
    /// <summary>
    /// Exact list matched by IsSettlementGateAssetId with an ordinal, case-sensitive comparison, so
    /// lowercase names do not match.
    /// </summary>
    public static IReadOnlyList<string> SettlementGateAssetIds { get; } = Array.AsReadOnly(new[]
    {
        "DRGT.IMG", "DLGT.IMG", "DRGTD.IMG", "DLGTD.IMG",
        "T_DRGT.IMG", "T_DLGT.IMG", "TZDRGT.IMG", "TZDLGT.IMG", "XDRGTD.IMG", "XDLGTD.IMG"
    });
    /// <summary>
    /// NormalizeSettlementContext uppercases the file name and then requires membership in this
    /// list.
    /// </summary>
    public static IReadOnlyList<string> SupportedSettlementBaseMifContexts { get; } = Array.AsReadOnly(new[]
    {
        "CITY1.MIF", "CITY2.MIF", "CITY3.MIF", "CITY4.MIF", "CITY5.MIF",
        "CITYW1.MIF", "CITYW2.MIF", "CITYW3.MIF",
        "TOWN1.MIF", "TOWN2.MIF", "TOWN3.MIF", "TOWN4.MIF", "TOWN5.MIF",
        "TOWNW1.MIF", "TOWNW2.MIF",
        "VILLAGE1.MIF", "VILLAGE2.MIF", "VILLAGE3.MIF", "VILLAGE4.MIF", "VILLAGE5.MIF",
        "VILLAGW1.MIF", "VILLAGW2.MIF"
    });

    /// <summary>
    /// Guards the settlement cache for the whole of ResolveSettlementPackage, including
    /// composition, so concurrent requests run one at a time.
    /// </summary>
    private static readonly object SettlementResolutionLock = new();
    /// <summary>
    /// Keyed by full source path with ordinal comparison, so paths that differ only in case get
    /// separate entries. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, SettlementResolutionContext> SettlementResolutionBySourceRoot = new(StringComparer.Ordinal);
    private static readonly object SourceRuntimeLock = new();
    /// <summary>
    /// Holds at most four roots; ResolveSourceRuntime clears all of it before adding a fifth.
    /// </summary>
    private static readonly Dictionary<string, WildernessSourceRuntimeContext> SourceRuntimeByRoot = new(StringComparer.Ordinal);

    /// <summary>
    /// Increases only when ResolveSourceRuntime builds a new context on a cache miss, and only
    /// while SourceRuntimeLock is held.
    /// </summary>
    public static int SourceRuntimeCacheBuildCount { get; private set; }

    public static bool IsSettlementGateAssetId(string sourceAssetId)
    {
        // A null id returns false instead of reaching the ordinal Contains.
        return sourceAssetId is not null && SettlementGateAssetIds.Contains(sourceAssetId, StringComparer.Ordinal);
    }

    public static bool IsWildernessReturnGateAssetId(string sourceAssetId)
    {
        // Return gates and exit gates use the same asset set.
        return IsSettlementGateAssetId(sourceAssetId);
    }

    /// <summary>
    /// Produces ids such as "ARENA-MAP-WILDERNESS-WINDOW-V01:LOC:BX31:BY05". D2 pads single digits,
    /// and a colon-free location id keeps the ":BX" marker unique for TryParseMapId.
    /// </summary>
    public static string BuildMapId(string locationId, int windowBlockX, int windowBlockY)
    {
        RequireLocationId(locationId);
        RequireWindowBlock(windowBlockX, nameof(windowBlockX));
        RequireWindowBlock(windowBlockY, nameof(windowBlockY));
        return $"{MapIdPrefix}{locationId}:BX{windowBlockX:D2}:BY{windowBlockY:D2}";
    }

    /// <summary>
    /// Inverse of BuildMapId. Returns false for any id whose location part is empty or has a colon,
    /// or whose block values fall outside 0–62.
    /// </summary>
    public static bool TryParseMapId(
        string mapId,
        out string locationId,
        out int windowBlockX,
        out int windowBlockY)
    {
        // Outputs are set before the first return, so callers see "" and -1 on every failure path.
        locationId = "";
        windowBlockX = windowBlockY = -1;
        if (string.IsNullOrWhiteSpace(mapId) ||
            !mapId.StartsWith(MapIdPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // LastIndexOf finds the markers that BuildMapId appends at the end. The colon rule on
        // location ids means no earlier ":BX" can belong to a valid id.
        int xMarker = mapId.LastIndexOf(":BX", StringComparison.Ordinal);
        int yMarker = mapId.LastIndexOf(":BY", StringComparison.Ordinal);
        // xMarker must lie past the prefix so the location is not empty. yMarker must leave at
        // least one digit after "BX". int.TryParse also accepts unpadded digits such as "BX5".
        if (xMarker <= MapIdPrefix.Length ||
            yMarker <= xMarker + 3 ||
            !int.TryParse(mapId.AsSpan(xMarker + 3, yMarker - xMarker - 3), out windowBlockX) ||
            !int.TryParse(mapId.AsSpan(yMarker + 3), out windowBlockY))
        {
            return false;
        }

        locationId = mapId[MapIdPrefix.Length..xMarker];
        return locationId.Length > 0 && locationId.IndexOf(':') < 0 &&
               IsWindowBlock(windowBlockX) && IsWindowBlock(windowBlockY);
    }

    /// <summary>
    /// Full-payload compile: the settlement package comes from the shared cache and must match the
    /// request's seed, climate and base MIF.
    /// </summary>
    public static ArenaWildernessRuntimeWindowV01 CompileWindow(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var settlementPackage = ResolveSettlementPackage(arenaDirectory, request);
        return CompileWindow(arenaDirectory, request, settlementPackage);
    }

    /// <summary>
    /// Uses a caller-supplied settlement package, which CompileWindowCore still checks against the
    /// request.
    /// </summary>
    public static ArenaWildernessRuntimeWindowV01 CompileWindow(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage)
    {
        return CompileWindowCore(arenaDirectory, request, settlementPackage, true);
    }

    /// <summary>
    /// Produces the same window without the JSON payload; the package fingerprint is hashed from
    /// identifiers and structural counts instead.
    /// </summary>
    public static ArenaWildernessRuntimeWindowV01 CompileStreamingWindow(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var settlementPackage = ResolveSettlementPackage(arenaDirectory, request);
        return CompileStreamingWindow(arenaDirectory, request, settlementPackage);
    }

    public static ArenaWildernessRuntimeWindowV01 CompileStreamingWindow(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage)
    {
        return CompileWindowCore(arenaDirectory, request, settlementPackage, false);
    }

    /// <summary>
    /// materializeCanonicalPayload picks both the compositor entry point and how the package bytes
    /// and fingerprint are produced. All other steps are shared.
    /// </summary>
    private static ArenaWildernessRuntimeWindowV01 CompileWindowCore(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage,
        bool materializeCanonicalPayload)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (settlementPackage is null)
        {
            throw new ArgumentNullException(nameof(settlementPackage));
        }
        // The full path is the key for both caches, so relative and absolute spellings of one
        // directory share entries.
        string sourceRoot = Path.GetFullPath(arenaDirectory ?? "");
        RequireLocationId(request.LocationId);
        RequireWindowBlock(request.WindowBlockX, nameof(request.WindowBlockX));
        RequireWindowBlock(request.WindowBlockY, nameof(request.WindowBlockY));
        // Climate classes 0–6 are exactly the domain WildernessInfoName maps. Checking here turns
        // a bad value into InvalidDataException rather than ArgumentOutOfRangeException.
        if (request.ClimateClass is < 0 or > 6)
        {
            throw new InvalidDataException("WILDERNESS_CLIMATE_CLASS_OUTSIDE_SOURCE_DOMAIN");
        }

        string settlementContext = NormalizeSettlementContext(request.SettlementBaseMifContext);
        // The package identity and base MIF are checked before any source files are loaded or
        // hashed.
        ValidateSettlementPackage(request, settlementContext, settlementPackage);
        var sourceRuntime = ResolveSourceRuntime(sourceRoot);
        var wild = sourceRuntime.Wild;
        string infName = WildernessInfoName(request.ClimateClass);
        // InfoByName holds an entry for every name climates 0–6 map to, so a validated climate
        // cannot miss here.
        var (neutralInfo, neutralInfoHash, info) = sourceRuntime.InfoByName[infName];
        string mapId = BuildMapId(request.LocationId, request.WindowBlockX, request.WindowBlockY);
        // Each window has a single arrival anchor, derived from its map id; the check after import
        // requires the importer to have emitted it.
        string startAnchorId = $"{mapId}:arrival:WILDERNESS_WINDOW";

        // Describes the window as a single-level, 128×128 source with one info-file expectation,
        // hashed from the cached blob, and no transition rules.
        var sourceRecord = new ArenaWorldMapSourceRecordV01(
            "ARENA-SOURCE-MIF-BSA-WILD:RUNTIME:" + mapId,
            mapId,
            request.LocationId,
            $"Arena Wilderness — {request.LocationId}",
            ArenaWorldMapSourceCatalogBuilderV01.WildernessMifAssetId,
            WildMifSha256,
            ArenaWorldMapSourceCatalogBuilderV01.WildernessArchiveAssetId,
            wild.ArchiveRecordIndex,
            wild.ArchiveOffset,
            "WILDERNESS_COMPOSITION_BASE",
            "PROCEDURAL_MAP_INSTANCE",
            "SOURCE_PROCEDURAL_GENERATOR_REQUIRED",
            "CLASSIC_ORIGINAL",
            "V03_RUNTIME_WILDERNESS_WINDOW",
            "SOURCE_RUNTIME_SETTLEMENT_WILDERNESS_WINDOW",
            new[] { new ArenaNormalizedSourceExpectation(infName, neutralInfoHash, "WILDERNESS_CURRENT_CLIMATE_ENVIRONMENT_TABLE") },
            new[] { new ArenaWorldMapSourceLevelV01(0, WindowCellCount, WindowCellCount, new[] { infName }) },
            Array.Empty<ArenaNormalizedTransitionRule>(),
            new ArenaNormalizedEntityClassificationProfile(
                ArenaWorldMapSourceCatalogBuilderV01.WildernessMonsterAssetIds.ToArray(),
                new[] { "EQUIPMEN.IMG" },
                new[] { "TREASRE", "CHEST" },
                Array.Empty<string>(),
                ArenaWorldMapSourceCatalogBuilderV01.WildernessMonsterAssetIds.ToArray()),
            Array.Empty<ArenaNormalizedUnresolvedField>(),
            true,
            Array.Empty<string>(),
            "NOT_PRESENT")
        {
            LootTableReference = "ARENA-LOOT-ZONE-0-GENERIC-V01",
            // MODE_1 is the direct wilderness source mode. MODE_WLDRN's startup
            // overlay is collapsed into the runtime climate level here.
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.WildernessMode1(request.ClimateClass),
            PlayerStartAnchorId = startAnchorId,
            PreservePlayerStartSubcell = true,
            AllowImplicitSingleLevelAsConcreteLocation = true
        };
        // One-record catalog, validated before any composition work starts.
        var catalog = new ArenaWorldMapSourceCatalogV01(
            "ARENA_WORLD_MAP_SOURCE_CATALOG_V01",
            "PASS",
            "ARENA_WORLD_MAP_SOURCE_CATALOG_BUILDER_V01",
            GlobalBsaSha256,
            1,
            0,
            0,
            1,
            new[] { sourceRecord });
        catalog.Validate();

        var compositionRequest = new ArenaWildernessCompositionRequestV01(
            "ARENA_WILDERNESS_COMPOSITION_REQUEST_V01",
            mapId,
            request.LocationId,
            ArenaWorldMapSourceCatalogBuilderV01.WildernessMifAssetId,
            WildMifSha256,
            request.GeneratorSeed,
            settlementContext,
            request.WindowBlockX,
            request.WindowBlockY);
        var composed = materializeCanonicalPayload
            ? ArenaWildernessMapCompositorV01.Compose(sourceRoot, compositionRequest, settlementPackage)
            : ArenaWildernessMapCompositorV01.ComposeStreaming(sourceRoot, compositionRequest, settlementPackage);

        // Picks the walkable cell nearest the window centre and converts it to cell-centre arena
        // units for the start points.
        var (startCellX, startCellY) = ResolveDeterministicPackageAnchor(composed.PreparedImport, info);
        int startX = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(startCellX);
        int startY = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(startCellY);
        // Four start points with indices 0–3, all at the same position.
        var startPoints = Enumerable.Range(0, 4).Select(index => new MifStartPointMetadata(
            index,
            startX,
            startY,
            ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(startX),
            ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(startY))).ToArray();
        // Replaces only the logical map of the composed import; layer grids and other fields carry
        // over unchanged.
        var stagedPrepared = composed.PreparedImport with
        {
            LogicalMap = new ArenaPreparedLogicalMapV01(
                WindowCellCount,
                WindowCellCount,
                0,
                startPoints,
                new[] { new ArenaPreparedLogicalLevelV01(0, infName, "GLOBAL.BSA#" + infName) },
                "ACD.UNPACKED.EXE:317B:0004_0506_052C;1000:6E10_6EA4;4BA0:3882_38F8_3900_3963")
        };
        // Binds interior entrances against the staged import. Its returned PreparedImport, not
        // stagedPrepared, is what gets imported next.
        var entrances = ArenaWildernessInteriorProductRuntimeV01.BindEntrances(
            stagedPrepared,
            info,
            mapId,
            request.LocationId,
            request.WindowBlockX,
            request.WindowBlockY);
        var normalized = ArenaNormalizedMapImporterV02.ImportPreparedLayers(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(catalog, sourceRecord, sourceRoot),
            entrances.PreparedImport);
        var manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(sourceRecord, normalized);
        byte[] compressed;
        int uncompressedBytes;
        string packageFingerprint;
        string packagePayloadDisposition;
        // The fingerprint hashes the uncompressed UTF-8 JSON, so it stays the same whatever the
        // gzip output bytes are.
        if (materializeCanonicalPayload)
        {
            string packageJson = ArenaNormalizedMapImporterV02.SerializeCanonical(normalized);
            byte[] packageUtf8 = Encoding.UTF8.GetBytes(packageJson);
            uncompressedBytes = packageUtf8.Length;
            packageFingerprint = Sha256(packageUtf8);
            compressed = CompressPackageJson(packageUtf8);
            packagePayloadDisposition = "CANONICAL_JSON_GZIP_SHA256";
        }
        else
        {
            // Streaming windows carry no payload, so the byte count is zero and the array empty.
            uncompressedBytes = 0;
            compressed = Array.Empty<byte>();
            packageFingerprint = StreamingPackageFingerprint(
                normalized,
                manifest,
                composed.Manifest,
                entrances.Entrances);
            packagePayloadDisposition = "SOURCE_COMPOSITION_RUNTIME_FINGERPRINT_SHA256";
        }
        // Single throws if the importer produced no starting level or more than one.
        string startLevelId = normalized.Levels.Single(value => value.IsStartingLevel).LevelId;
        if (!normalized.PlayerStartAnchors.Any(value => string.Equals(
                value.AnchorId,
                startAnchorId,
                StringComparison.Ordinal)))
        {
            throw new InvalidDataException("WILDERNESS_RUNTIME_START_ANCHOR_NOT_COMPILED");
        }

        return new ArenaWildernessRuntimeWindowV01(
            mapId,
            request.LocationId,
            startLevelId,
            startAnchorId,
            request.WindowBlockX,
            request.WindowBlockY,
            settlementContext,
            request.ClimateClass,
            normalized,
            manifest,
            compressed,
            uncompressedBytes,
            packageFingerprint,
            composed.Manifest,
            entrances.Entrances)
        {
            PackagePayloadDisposition = packagePayloadDisposition
        };
    }

    /// <summary>
    /// Prepares the source for a streaming runtime that covers the whole template grid, so the
    /// request's window block is not checked.
    /// </summary>
    public static ArenaWildernessStreamingSourceV02 CompileStreamingSource(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var settlementPackage = ResolveSettlementPackage(arenaDirectory, request);
        return CompileStreamingSource(arenaDirectory, request, settlementPackage);
    }

    public static ArenaWildernessStreamingSourceV02 CompileStreamingSource(
        string arenaDirectory,
        ArenaWildernessRuntimeWindowRequestV01 request,
        ArenaNormalizedMapPackage settlementPackage)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (settlementPackage is null)
        {
            throw new ArgumentNullException(nameof(settlementPackage));
        }

        // Same path normalization as CompileWindowCore, so both share the cached source runtime.
        string sourceRoot = Path.GetFullPath(arenaDirectory ?? "");
        RequireLocationId(request.LocationId);
        if (request.ClimateClass is < 0 or > 6)
        {
            throw new InvalidDataException("WILDERNESS_CLIMATE_CLASS_OUTSIDE_SOURCE_DOMAIN");
        }

        string settlementContext = NormalizeSettlementContext(request.SettlementBaseMifContext);
        ValidateSettlementPackage(request, settlementContext, settlementPackage);
        var sourceRuntime = ResolveSourceRuntime(sourceRoot);
        string infName = WildernessInfoName(request.ClimateClass);
        var (_, neutralInfoHash, info) = sourceRuntime.InfoByName[infName];
        var composition = ArenaWildernessMapCompositorV01.PrepareStreamingSource(
            sourceRoot,
            request.GeneratorSeed,
            settlementContext,
            settlementPackage);
        // The composition must report PASS with exactly 4096 template ids and 70 templates, or the
        // source is rejected.
        if (composition.Result != "PASS" ||
            composition.TemplateGrid.TemplateIds.Count != 4096 ||
            composition.Templates.Count != 70)
        {
            throw new InvalidDataException("WILDERNESS_STREAMING_SOURCE_INVALID");
        }

        return new ArenaWildernessStreamingSourceV02(
            "ARENA_WILDERNESS_STREAMING_SOURCE_V02",
            "PASS",
            "ARENA_WILDERNESS_STREAMING_RUNTIME_V02",
            request.LocationId,
            request.GeneratorSeed,
            settlementContext,
            request.ClimateClass,
            infName,
            neutralInfoHash,
            info,
            composition,
            "ACD.UNPACKED.EXE:317B:0004_0506_052C;1000:6E10_6EA4;4BA0:3882_38F8_3900_3963;" +
            "ACD.UNPACKED.EXE:317B:0189_RAW_IDS_001_004;3294:0CBD_SIGNED_WORD_RLE");
    }

    /// <summary>
    /// Joins stable identity fields and sorted collection digests with newlines, then hashes the
    /// text. Sorting by key makes the hash independent of input order.
    /// </summary>
    private static string StreamingPackageFingerprint(
        ArenaNormalizedMapPackage package,
        ArenaMapPackageManifestV01 manifest,
        ArenaWildernessCompositeManifestV01 composition,
        IReadOnlyList<ArenaWildernessInteriorEntranceV01> entrances)
    {
        string text = string.Join("\n", new[]
        {
            "SOURCE_COMPOSITION_RUNTIME_FINGERPRINT_SHA256",
            package.Identity.SchemaId,
            package.Identity.MapId,
            package.Provenance.PrimarySha256,
            manifest.CompilerId,
            manifest.MapId,
            manifest.LocationId,
            manifest.MapFamily,
            composition.TemplateGrid.TemplateIdsSha256,
            string.Join("|", composition.Overlays
                .OrderBy(value => value.QuadrantIndex)
                .Select(value => $"{value.SourceBlockX},{value.SourceBlockY}:{value.TemplateId}:{value.SourceSha256}")),
            string.Join("|", composition.Layers
                .OrderBy(value => value.LayerTag, StringComparer.Ordinal)
                .Select(value => value.LayerTag + ":" + value.DecodedSha256)),
            string.Join("|", manifest.StructuralCounts
                .OrderBy(value => value.Key, StringComparer.Ordinal)
                .Select(value => $"{value.Key}:{value.Value}")),
            string.Join("|", entrances
                .OrderBy(value => value.EntranceId, StringComparer.Ordinal)
                .Select(value => value.EntranceId + ":" + value.DestinationMapId))
        });
        return Sha256(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Returns the walkable cell nearest (64, 64) by Manhattan distance, breaking ties by smaller
    /// Y, then smaller X.
    /// </summary>
    private static (int X, int Y) ResolveDeterministicPackageAnchor(
        ArenaPreparedMapImportV01 prepared,
        InfMetadata info)
    {
        var floor = prepared.LayerGrids.Single(value => value.LevelIndex == 0 && value.LayerTag == "FLOR");
        var map = prepared.LayerGrids.Single(value => value.LevelIndex == 0 && value.LayerTag == "MAP1");
        // Both layers must be 128×128 with a word count equal to WindowArenaUnits; any other shape
        // throws before indexing.
        if (floor.Width != WindowCellCount || floor.Height != WindowCellCount || map.Width != WindowCellCount || map.Height != WindowCellCount ||
            floor.Words.Count != WindowArenaUnits || map.Words.Count != WindowArenaUnits)
        {
            throw new InvalidDataException("WILDERNESS_RUNTIME_ANCHOR_LAYER_SHAPE_MISMATCH");
        }

        // Each distinct layer word is resolved once, so the cell scan below is dictionary lookups
        // instead of one resolver call per cell.
        var floorKindByWord = floor.Words.Distinct().ToDictionary(
            value => value,
            value => LayerReferenceResolver.ResolveValue(0, "FLOR", value, 1, info).Kind);
        var mapKindByWord = map.Words.Distinct().ToDictionary(
            value => value,
            value => LayerReferenceResolver.ResolveValue(0, "MAP1", value, 1, info).Kind);
        // Cells are indexed row-major as y * 128 + x, the same order as the layer word arrays.
        var candidates = Enumerable.Range(0, WindowCellCount)
            .SelectMany(y => Enumerable.Range(0, WindowCellCount).Select(x => (x, y, Index: y * WindowCellCount + x)))
            .Where(value =>
            {
                string floorKind = floorKindByWord[floor.Words[value.Index]];
                string mapKind = mapKindByWord[map.Words[value.Index]];
                // A start cell needs Floor or WetChasm on the floor layer and Empty, EntityOrFlat
                // or Door on the map layer.
                return floorKind is "Floor" or "WetChasm" &&
                       mapKind is "Empty" or "EntityOrFlat" or "Door";
            })
            .OrderBy(value => Math.Abs(value.x - WindowShiftCellCount) + Math.Abs(value.y - WindowShiftCellCount))
            .ThenBy(value => value.y)
            .ThenBy(value => value.x)
            .Select(value => (value.x, value.y))
            .ToArray();
        if (candidates.Length == 0)
        {
            throw new InvalidDataException("WILDERNESS_RUNTIME_WALKABLE_PACKAGE_ANCHOR_NOT_FOUND");
        }

        return candidates[0];
    }

    /// <summary>
    /// Maps a gate cell to the boundary it sits on. Checks run N, E, S, W, so corners resolve to
    /// the first match: (0, 0) is N, and (127, 127) on a 128-wide level is E.
    /// </summary>
    public static string ResolveBoundarySide(
        ArenaNormalizedMapPackage package,
        string levelId,
        int x,
        int y)
    {
        if (package is null)
        {
            throw new ArgumentNullException(nameof(package));
        }

        // Single with == on the level id throws if no level, or more than one level, has that id.
        var level = package.Levels.Single(value => value.LevelId == levelId);
        if (y == 0)
        {
            return "N";
        }

        if (x == level.Width - 1)
        {
            return "E";
        }

        if (y == level.Height - 1)
        {
            return "S";
        }

        if (x == 0)
        {
            return "W";
        }

        // Cells not on any edge cannot be gates, so they throw.
        throw new InvalidDataException("WILDERNESS_GATE_SOURCE_NOT_ON_MAP_BOUNDARY");
    }

    /// <summary>
    /// Requires a settlement package, a gate wall at (gateX, gateY) bound to a settlement gate
    /// asset, and a walkable player cell. Then projects the player's position into the neighbouring
    /// wilderness window.
    /// </summary>
    public static ArenaWildernessSettlementExitPlanV01 PlanSettlementExit(
        ArenaNormalizedMapPackage package,
        string levelId,
        int gateX,
        int gateY,
        ArenaMapPositionV01 sourcePosition)
    {
        if (package is null)
        {
            throw new ArgumentNullException(nameof(package));
        }

        if (package.Identity.MapFamily is not ("SETTLEMENT_CITY" or "SETTLEMENT_TOWN" or
            "SETTLEMENT_VILLAGE"))
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_EXIT_SOURCE_FAMILY_INVALID");
        }

        var level = package.Levels.Single(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal));
        // Only surface bindings on this level whose asset is a settlement gate count when matching
        // the wall below.
        var gateBindings = package.SurfaceBindings
            .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                            IsSettlementGateAssetId(value.SourceAssetId))
            .Select(value => value.SurfaceBindingId)
            .ToHashSet(StringComparer.Ordinal);
        if (!package.WallDescriptors.Any(value =>
                string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                value.X == gateX &&
                value.Y == gateY &&
                gateBindings.Contains(value.SurfaceBindingId)))
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_SOURCE_GATE_NOT_BOUND");
        }

        int playerCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(sourcePosition.X);
        int playerCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(sourcePosition.Y);
        // SingleOrDefault also throws if the registry lists the same cell twice on one level.
        var playerCell = package.CellRegistry.SingleOrDefault(value =>
                             string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                             value.X == playerCellX &&
                             value.Y == playerCellY)
                         ?? throw new InvalidDataException("WILDERNESS_SETTLEMENT_SOURCE_PLAYER_CELL_NOT_FOUND");
        if (playerCell.Solid || (!playerCell.WalkableWithoutDoors && !playerCell.WalkableWhenDoorOpen))
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_SOURCE_PLAYER_CELL_NOT_WALKABLE");
        }

        string boundary = ResolveBoundarySide(package, level.LevelId, gateX, gateY);
        return ProjectSettlementExitSourceState(boundary, gateX, gateY, playerCellX, playerCellY, sourcePosition);
    }

    /// <summary>
    /// Pure projection with no package access: turns gate and player cells into pointers, moves the
    /// position into its window block, then displaces it away from the gate.
    /// </summary>
    public static ArenaWildernessSettlementExitPlanV01 ProjectSettlementExitSourceState(
        string boundarySide,
        int gateX,
        int gateY,
        int sourcePlayerCellX,
        int sourcePlayerCellY,
        ArenaMapPositionV01 sourcePosition)
    {
        if (boundarySide is not ("N" or "E" or "S" or "W"))
        {
            throw new ArgumentOutOfRangeException(nameof(boundarySide));
        }
        // All cells must lie in 0–127 and positions in 0 to WindowArenaUnits − 1 before pointers
        // are built.
        if (gateX is < 0 or >= WindowCellCount ||
            gateY is < 0 or >= WindowCellCount ||
            sourcePlayerCellX is < 0 or >= WindowCellCount ||
            sourcePlayerCellY is < 0 or >= WindowCellCount ||
            sourcePosition.X is < 0 or >= WindowArenaUnits ||
            sourcePosition.Y is < 0 or >= WindowArenaUnits)
        {
            throw new ArgumentOutOfRangeException(nameof(sourcePosition));
        }

        // Example: gate (0, 64) gives (64 * 128 + 0) * 2 = 16384. Player (1, 64) gives 16386, so
        // pointerDelta is 2.
        int gatePointer = checked((gateY * OriginalMapPointerStrideCells + gateX) * 2);
        int playerPointer = checked((sourcePlayerCellY * OriginalMapPointerStrideCells + sourcePlayerCellX) * 2);
        int pointerDelta = playerPointer - gatePointer;
        int x = sourcePosition.X;
        int y = sourcePosition.Y;
        int blockX = OriginalCenterWindowBlock;
        int blockY = OriginalCenterWindowBlock;
        // Each axis changes its block independently, so a diagonal exit can change both block
        // coordinates.
        NormalizeOriginalWindowCoordinate(ref x, ref blockX);
        NormalizeOriginalWindowCoordinate(ref y, ref blockY);
        ApplyOriginalExitDisplacement(ref x, ref y, pointerDelta);
        // After displacement the point may leave the window, for example X under 300 with a
        // leftward push. That throws instead of wrapping.
        if (x is < 0 or >= WindowArenaUnits || y is < 0 or >= WindowArenaUnits)
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_EXIT_PROJECTED_OUTSIDE_WINDOW");
        }

        return new ArenaWildernessSettlementExitPlanV01(
            boundarySide,
            gateX,
            gateY,
            sourcePlayerCellX,
            sourcePlayerCellY,
            gatePointer,
            playerPointer,
            pointerDelta,
            blockX,
            blockY,
            new ArenaMapPositionV01(x, y));
    }

    /// <summary>
    /// The package must be the window whose id encodes the plan's block. If the projected cell is
    /// blocked, the arrival point moves whole cells along the boundary direction.
    /// </summary>
    public static ArenaWildernessGateArrivalV01 ResolveSettlementExitArrival(
        ArenaNormalizedMapPackage package,
        ArenaWildernessSettlementExitPlanV01 plan)
    {
        if (package is null)
        {
            throw new ArgumentNullException(nameof(package));
        }
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }
        // The location part of the id is ignored; only the block coordinates are compared with the
        // plan.
        if (!TryParseMapId(package.Identity.MapId, out _, out int blockX, out int blockY) ||
            blockX != plan.WindowBlockX ||
            blockY != plan.WindowBlockY)
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_EXIT_WINDOW_IDENTITY_MISMATCH");
        }

        var level = package.Levels.Single(value => value.IsStartingLevel);
        int arrivalX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(plan.ArrivalPoint.X);
        int arrivalY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(plan.ArrivalPoint.Y);
        var arrivalCell = package.CellRegistry.SingleOrDefault(value =>
                              string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                              value.X == arrivalX &&
                              value.Y == arrivalY)
                          ?? throw new InvalidDataException("WILDERNESS_SETTLEMENT_EXIT_ARRIVAL_NOT_FOUND");
        var arrivalPoint = plan.ArrivalPoint;
        if (!IsSettlementExitArrivalWalkable(arrivalCell))
        {
            // Keep the source arrival orientation; find the nearest walkable
            // coordinate along the boundary direction.
            (int stepX, int stepY) = plan.BoundarySide switch
            {
                "N" => (0, -1),
                "E" => (1, 0),
                "S" => (0, 1),
                "W" => (-1, 0),
                _ => throw new InvalidDataException("WILDERNESS_SETTLEMENT_EXIT_BOUNDARY_SIDE_INVALID")
            };
            ArenaNormalizedCell? walkable = null;
            // Steps 1 to 8 cells out. Cells missing from the registry, or not walkable, are
            // skipped and the search goes on.
            for (int step = 1; step <= MaximumSettlementExitSafetyCells; step++)
            {
                int candidateX = arrivalX + (stepX * step);
                int candidateY = arrivalY + (stepY * step);
                var candidate = package.CellRegistry.SingleOrDefault(value =>
                    string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                    value.X == candidateX &&
                    value.Y == candidateY);
                if (candidate is null || !IsSettlementExitArrivalWalkable(candidate))
                {
                    continue;
                }

                walkable = candidate;
                // The offset is a whole number of cells, so the arrival point keeps its position
                // within the cell.
                arrivalPoint = new ArenaMapPositionV01(
                    checked(plan.ArrivalPoint.X + (stepX * step * ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell)),
                    checked(plan.ArrivalPoint.Y + (stepY * step * ArenaCoordinateBridgeV01.ArenaUnitsPerCanonicalCell)));
                break;
            }
            // If none of the eight cells is walkable, the exit fails instead of placing the player
            // in a blocked cell.
            arrivalCell = walkable ?? throw new InvalidDataException("WILDERNESS_SETTLEMENT_EXIT_ARRIVAL_NOT_WALKABLE");
            arrivalX = arrivalCell.X;
            arrivalY = arrivalCell.Y;
        }
        return new ArenaWildernessGateArrivalV01(
            plan.BoundarySide,
            plan.GateX,
            plan.GateY,
            arrivalX,
            arrivalY,
            arrivalCell.CellId,
            arrivalPoint);
    }

    private static bool IsSettlementExitArrivalWalkable(ArenaNormalizedCell cell)
    {
        // Solid cells are rejected even if flagged walkable. A cell counts if it is walkable with
        // or without an open door.
        return !cell.Solid && (cell.WalkableWithoutDoors || cell.WalkableWhenDoorOpen);
    }

    /// <summary>
    /// At most one adjustment happens: a value under 4096 plus 8192 stays under 12288, so the
    /// second test cannot fire as well. Bounds are exclusive; exactly 4096 or 12288 stay unchanged.
    /// </summary>
    private static void NormalizeOriginalWindowCoordinate(ref int coordinate, ref int block)
    {
        if (coordinate < OriginalWindowLowerCoordinate)
        {
            coordinate += OriginalWindowCoordinateShift;
            --block;
        }

        if (coordinate > OriginalWindowUpperCoordinate)
        {
            coordinate -= OriginalWindowCoordinateShift;
            ++block;
        }
    }

    /// <summary>
    /// The sign of pointerDelta sets the direction of the 300-unit push. The absolute size picks
    /// the axes: exactly 256 moves Y; 0 to 128 moves X; 129 to 255 moves both, with X opposite;
    /// more than 256 moves both.
    /// </summary>
    private static void ApplyOriginalExitDisplacement(ref int x, ref int y, int pointerDelta)
    {
        int delta = OriginalExitDisplacementArenaUnits;
        int absolute = pointerDelta;
        if (absolute < 0)
        {
            delta = -delta;
            absolute = -absolute;
        }

        // Example: a player one row below the gate gives +256, so Y drops by 300. One row above
        // gives −256, so Y rises by 300.
        if (absolute == 256)
        {
            y -= delta;
        }
        else if (absolute <= 128)
        {
            // Also covers a zero delta, when player and gate share a cell: X drops by 300.
            x -= delta;
        }
        else if (absolute < 256)
        {
            x += delta;
            y -= delta;
        }
        else
        {
            x -= delta;
            y -= delta;
        }
    }

    /// <summary>
    /// Returns false when the id does not parse or the position lies within 4096 to 12288 on both
    /// axes. Throws when the neighbouring block leaves 0–62, or when the moved position leaves the
    /// window.
    /// </summary>
    public static bool TryPlanWindowShift(
        string sourceMapId,
        ArenaMapPositionV01 position,
        out ArenaWildernessWindowShiftV01 shift)
    {
        shift = null!;
        if (!TryParseMapId(sourceMapId, out string locationId, out int blockX, out int blockY))
        {
            return false;
        }

        int nextBlockX = blockX;
        int nextBlockY = blockY;
        int nextX = position.X;
        int nextY = position.Y;
        // Example: block (31, 31) with X 12300 gives block (32, 31) and X 4108. Y is handled
        // separately, so corners shift diagonally.
        if (position.X < OriginalWindowLowerCoordinate)
        {
            nextBlockX--;
            nextX += OriginalWindowCoordinateShift;
        }
        else if (position.X > OriginalWindowUpperCoordinate)
        {
            nextBlockX++;
            nextX -= OriginalWindowCoordinateShift;
        }

        if (position.Y < OriginalWindowLowerCoordinate)
        {
            nextBlockY--;
            nextY += OriginalWindowCoordinateShift;
        }
        else if (position.Y > OriginalWindowUpperCoordinate)
        {
            nextBlockY++;
            nextY -= OriginalWindowCoordinateShift;
        }

        if (nextBlockX == blockX && nextBlockY == blockY)
        {
            return false;
        }
        if (!IsWindowBlock(nextBlockX) || !IsWindowBlock(nextBlockY))
        {
            throw new InvalidOperationException("WILDERNESS_SOURCE_GRID_BOUNDARY_REACHED");
        }
        if (nextX is < 0 or >= WindowArenaUnits || nextY is < 0 or >= WindowArenaUnits)
        {
            throw new InvalidOperationException("WILDERNESS_WINDOW_SHIFT_WRAP_INVALID");
        }

        shift = new ArenaWildernessWindowShiftV01(
            sourceMapId,
            BuildMapId(locationId, nextBlockX, nextBlockY),
            locationId,
            blockX,
            blockY,
            nextBlockX,
            nextBlockY,
            new ArenaMapPositionV01(nextX, nextY));
        return true;
    }

    /// <summary>
    /// Seven climate classes map to three info files; any other value throws.
    /// </summary>
    public static string WildernessInfoName(int climateClass) => climateClass switch
    {
        1 or 4 => "MWN.INF",
        3 or 5 => "DWN.INF",
        0 or 2 or 6 => "TWN.INF",
        _ => throw new ArgumentOutOfRangeException(nameof(climateClass))
    };

    /// <summary>
    /// Same mapping as WildernessInfoName; both names return identical results.
    /// </summary>
    public static string NeutralInfoName(int climateClass) => WildernessInfoName(climateClass);

    /// <summary>
    /// Builds the settlement catalogs once per source root, then composes and imports each
    /// location's package on first request and reuses it afterwards.
    /// </summary>
    private static ArenaNormalizedMapPackage ResolveSettlementPackage(string arenaDirectory, ArenaWildernessRuntimeWindowRequestV01 request)
    {
        string sourceRoot = Path.GetFullPath(arenaDirectory ?? "");
        lock (SettlementResolutionLock)
        {
            if (!SettlementResolutionBySourceRoot.TryGetValue(sourceRoot, out
                    var resolution))
            {
                var compiledCatalog = ArenaWorldMapSourceCatalogBuilderV01.Build(sourceRoot);
                var cityData65 = ArenaFileProvider.Open(sourceRoot).ReadAllBytes("CITYDATA.65");
                string cityData65Hash = Sha256(cityData65.Bytes);
                var registry = ArenaCityData65DecoderV01.Decode(cityData65.Bytes, cityData65Hash);
                var settlementCatalog = ArenaSettlementLocationCompilerV01.BuildCatalog(
                    sourceRoot,
                    registry,
                    compiledCatalog);
                var productionCatalog = ArenaSettlementLocationCompilerV01.BuildProductionMapCatalog(
                    settlementCatalog,
                    compiledCatalog);
                resolution = new SettlementResolutionContext(
                    settlementCatalog,
                    productionCatalog,
                    new Dictionary<string, ArenaNormalizedMapPackage>(StringComparer.Ordinal));
                SettlementResolutionBySourceRoot.Add(sourceRoot, resolution);
            }

            // The request must match the catalogued seed, climate and base MIF (case-insensitive).
            // This runs before the cache lookup, so a mismatched request throws even when a
            // package is cached.
            var plan = resolution.SettlementCatalog.Require(request.LocationId);
            if (plan.GeneratorSeed != request.GeneratorSeed ||
                plan.Environment.ClimateClass != request.ClimateClass ||
                !string.Equals(plan.BaseMifName, request.SettlementBaseMifContext, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("WILDERNESS_SETTLEMENT_REQUEST_SOURCE_IDENTITY_MISMATCH");
            }
            if (resolution.Packages.TryGetValue(request.LocationId, out var cached))
            {
                return cached;
            }

            var sourceRecord = resolution.ProductionCatalog.Records.Single(value =>
                string.Equals(value.LocationId, request.LocationId, StringComparison.Ordinal));
            // The import request takes its distant-land profile from the catalog plan, not from
            // the production record.
            var importRequest = ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                resolution.ProductionCatalog,
                sourceRecord,
                sourceRoot) with
            {
                DistantLandProfile = plan.DistantLand
            };
            var composition = ArenaSettlementMapCompositorV01.Compose(sourceRoot, plan);
            var package = ArenaNormalizedMapImporterV02.ImportPreparedLayers(
                importRequest,
                composition.PreparedImport);
            resolution.Packages.Add(request.LocationId, package);
            return package;
        }
    }

    /// <summary>
    /// Checks that the package belongs to the requested location and was built from the requested
    /// base MIF.
    /// </summary>
    private static void ValidateSettlementPackage(
        ArenaWildernessRuntimeWindowRequestV01 request,
        string settlementContext,
        ArenaNormalizedMapPackage package)
    {
        if (!request.LocationId.StartsWith("ARENA-LOCATION-", StringComparison.Ordinal))
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_PACKAGE_IDENTITY_MISMATCH");
        }

        // "ARENA-LOCATION-X" must pair with map id "ARENA-MAP-LOCATION-X"; the prefix check above
        // makes this slice safe.
        string expectedMapId = "ARENA-MAP-LOCATION-" + request.LocationId["ARENA-LOCATION-".Length..];
        if (!string.Equals(package.Identity.MapId, expectedMapId, StringComparison.Ordinal) ||
            package.Identity.MapFamily is not ("SETTLEMENT_CITY" or "SETTLEMENT_TOWN" or
                "SETTLEMENT_VILLAGE"))
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_PACKAGE_IDENTITY_MISMATCH");
        }

        // Exactly one PRIMARY_MAP source record is allowed. Its asset name is the text after the
        // last '#', for example "ARCHIVE#TOWN2.MIF" gives "TOWN2.MIF", or else the file name.
        var primary = package.Provenance.SourceRecords.Single(value =>
            string.Equals(value.Role, "PRIMARY_MAP", StringComparison.Ordinal));
        int separator = primary.SourceId.LastIndexOf('#');
        string packageAssetId = separator < 0
            ? Path.GetFileName(primary.SourceId)
            : primary.SourceId[(separator + 1)..];
        if (!string.Equals(
                Path.GetFileName(packageAssetId),
                settlementContext,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_PACKAGE_BASE_MIF_MISMATCH");
        }
    }

    /// <summary>
    /// Packages is a mutable cache keyed by location id and is only read or written under
    /// SettlementResolutionLock.
    /// </summary>
    private sealed record SettlementResolutionContext(
        ArenaSettlementLocationCatalogV01 SettlementCatalog,
        ArenaWorldMapSourceCatalogV01 ProductionCatalog,
        Dictionary<string, ArenaNormalizedMapPackage> Packages);

    /// <summary>
    /// Holds the verified wilderness MIF blob and, per info file name, its blob, hash and parsed
    /// metadata.
    /// </summary>
    private sealed record WildernessSourceRuntimeContext(
        ArenaFileBlob Wild,
        IReadOnlyDictionary<string, (ArenaFileBlob Blob, string Sha256, InfMetadata Info)> InfoByName);

    /// <summary>
    /// On a miss, checks the archive hash from the file on disk and the wilderness MIF hash from
    /// bytes read through the provider, then parses each distinct info file.
    /// </summary>
    private static WildernessSourceRuntimeContext ResolveSourceRuntime(string sourceRoot)
    {
        lock (SourceRuntimeLock)
        {
            if (SourceRuntimeByRoot.TryGetValue(sourceRoot, out var cached))
            {
                return cached;
            }

            RequireFileHash(Path.Combine(sourceRoot, ArenaWorldMapSourceCatalogBuilderV01.WildernessArchiveAssetId),
                GlobalBsaSha256, ArenaWorldMapSourceCatalogBuilderV01.WildernessArchiveAssetId);
            var provider = ArenaFileProvider.Open(sourceRoot);
            var wild = provider.ReadAllBytes(ArenaWorldMapSourceCatalogBuilderV01.WildernessMifAssetId);
            RequireBytesHash(wild.Bytes, WildMifSha256, ArenaWorldMapSourceCatalogBuilderV01.WildernessMifAssetId);
            var infoByName = new Dictionary<string, (ArenaFileBlob Blob, string Sha256, InfMetadata Info)>(StringComparer.OrdinalIgnoreCase);
            // Climates 0–6 give three distinct names; the case-insensitive Distinct prevents a
            // duplicate-key Add.
            foreach (string infName in Enumerable.Range(0, 7)
                         .Select(WildernessInfoName)
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var blob = provider.ReadAllBytes(infName);
                string hash = Sha256(blob.Bytes);
                infoByName.Add(infName, (blob, hash, InfParser.Parse(infName, blob)));
            }

            var created = new WildernessSourceRuntimeContext(wild, infoByName);
            // Clearing the whole cache before adding keeps at most four roots; the next call for
            // an evicted root rebuilds it and raises the build count.
            if (SourceRuntimeByRoot.Count >= 4)
            {
                SourceRuntimeByRoot.Clear();
            }
            SourceRuntimeByRoot[sourceRoot] = created;
            SourceRuntimeCacheBuildCount++;
            return created;
        }
    }

    /// <summary>
    /// Keeps only the file name and uppercases it, so "maps/town2.mif" becomes "TOWN2.MIF". Null
    /// becomes "", which is not in the list and throws.
    /// </summary>
    private static string NormalizeSettlementContext(string value)
    {
        string normalized = Path.GetFileName(value ?? "").ToUpperInvariant();
        if (!SupportedSettlementBaseMifContexts.Contains(normalized, StringComparer.Ordinal))
        {
            throw new InvalidDataException("WILDERNESS_SETTLEMENT_WALL_CONTEXT_INVALID:" + normalized);
        }

        return normalized;
    }

    /// <summary>
    /// Valid blocks are 0 to 62, sixty-three values per axis.
    /// </summary>
    private static bool IsWindowBlock(int value) => value >= 0 && value < 63;

    private static void RequireWindowBlock(int value, string parameterName)
    {
        if (!IsWindowBlock(value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Colons are banned because map ids use ':' as the separator that TryParseMapId splits on.
    /// </summary>
    private static void RequireLocationId(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.IndexOf(':') >= 0)
        {
            throw new InvalidDataException("WILDERNESS_LOCATION_ID_INVALID");
        }
    }

    private static void RequireFileHash(string path, string expected, string identity)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(identity + " is required.", path);
        }
        // Hashes the file as a stream instead of loading it whole into memory.
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        string actual = Hex(sha.ComputeHash(stream));
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"{identity} hash mismatch: expected {expected}, got {actual}.");
        }
    }

    private static void RequireBytesHash(byte[] bytes, string expected, string identity)
    {
        string actual = Sha256(bytes);
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"{identity} hash mismatch: expected {expected}, got {actual}.");
        }
    }

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(bytes));
    }

    private static byte[] CompressPackageJson(byte[] packageUtf8)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the memory stream usable. Disposing the gzip stream first writes its
        // final block before ToArray reads the output.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest, true))
        {
            gzip.Write(packageUtf8, 0, packageUtf8.Length);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Lowercase two-digit hex per byte, matching the lowercase hash constants under ordinal
    /// comparison.
    /// </summary>
    private static string Hex(byte[] bytes)
    {
        var builder = new StringBuilder(bytes.Length * 2);
        foreach (byte value in bytes)
        {
            builder.Append(value.ToString("x2"));
        }
        return builder.ToString();
    }
}
