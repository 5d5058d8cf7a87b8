/*
 * Builds a 128×128 three-plane wilderness map window, with planes FLOR, MAP1 and MAP2, from a
 * seeded 64×64 grid of RMD template ids. GenerateTemplateGrid draws each cell with a
 * multiplicative RNG and a weighted bucket table, fills wall-masked quadrants and then forces ids
 * 1–4 at the grid centre. Compose loads and checks WILD.MIF and every RMD template through a small
 * locked static cache keyed by directory, base hash and GLOBAL.BSA size and time. It copies a 2×2
 * block of templates into the window, and can replace ids 1–4 with quarters cut from a settlement
 * package. Manifests and hashes record every input, and validators recheck each result before it
 * is returned.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Stateless apart from the source cache and its build counter, so any thread can call it; cache
/// lookups and builds are serialized by SourceCacheLock.
/// </summary>
public static class ArenaWildernessMapCompositorV01
{
    /// <summary>
    /// Guards both SourceCacheByIdentity and SourceCacheBuildCount updates, so two callers never
    /// build the same cache entry concurrently.
    /// </summary>
    private static readonly object SourceCacheLock = new();
    /// <summary>
    /// Keyed by the identity string built in ResolveSourceCache and compared ordinally; holds at
    /// most four entries before it is emptied.
    /// </summary>
    private static readonly Dictionary<string, WildernessCompositionSourceCache> SourceCacheByIdentity = new(StringComparer.Ordinal);
    public const string RequestSchema = "ARENA_WILDERNESS_COMPOSITION_REQUEST_V01";
    public const string GridSchema = "ARENA_WILDERNESS_TEMPLATE_GRID_V01";
    public const string ManifestSchema = "ARENA_WILDERNESS_COMPOSITE_MANIFEST_V01";
    public const string CompilerId = "ARENA_WILDERNESS_MAP_COMPOSITOR_V02";
    public const string GeneratorId = "ARENA_WILDERNESS_TEMPLATE_GRID_GENERATOR_V01";
    public const string GeneratedSettlementSchema = "ARENA_WILDERNESS_GENERATED_SETTLEMENT_V01";
    public const string GeneratedSettlementGeneratorId = "ARENA_WILDERNESS_CITY_QUARTER_GENERATOR_V01";
    public const string GeneratedSettlementSourceAuthority = "ACD.UNPACKED.EXE:317B:02CF_037C";
    public const string ArenaExecutableSha256 = "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const string SourceAuthority = "ACD.UNPACKED.EXE:317B:0004_0506_052C;1000:6E10_6EA4;4BA0:3882_38F8_3900_3963";
    public const string PlaneMapping = "RMD_PLANE_0_FLOR_PLANE_1_MAP1_PLANE_2_MAP2";
    public const string RuntimeFloorOffsetDisposition = "NORMALIZED_FLOR_WORDS_EXCLUDE_RUNTIME_DAT_902E_TEXTURE_BANK_OFFSET";
    public const string BaseMifDisposition = "SOURCE_BLANK_128X128_THREE_PLANE_COMPOSITION_BASE";
    /// <summary>
    /// Each draw multiplies the 32-bit state by this value modulo 2^32 and returns the high 16
    /// bits.
    /// </summary>
    public const uint RngMultiplier = 0x006D002D;
    public const int TemplateGridWidth = 64;
    public const int TemplateGridHeight = 64;
    /// <summary>
    /// Equals 64 × 64; GenerateTemplateGrid makes two RNG draws per cell, hence the 8192 draws
    /// ValidateGrid demands.
    /// </summary>
    public const int TemplateGridCellCount = 4096;
    public const int WindowWidth = 128;
    public const int WindowHeight = 128;
    public const int WallFillTemplateId = 56;
    /// <summary>
    /// Plane order used everywhere: index 0 is FLOR, 1 is MAP1, 2 is MAP2, matching the composite
    /// arrays and the settlement canvas.
    /// </summary>
    private static readonly string[] RequiredLayerTags = ["FLOR", "MAP1", "MAP2"];
    /// <summary>
    /// Top-left pixel offsets of the four 64×64 templates inside the 128×128 window; quadrant bit 0
    /// picks the right column and bit 1 the lower row.
    /// </summary>
    private static readonly (int X, int Y)[] WindowQuadrants =
    [
        (0, 0),
        (64, 0),
        (0, 64),
        (64, 64)
    ];

    /// <summary>
    /// Grid coordinates are (X, Y) in template blocks. These four cells form the 2×2 centre of the
    /// grid, and ids 1–4 line up with settlement quarters 1–4 cut from the same relative corners.
    /// </summary>
    private static readonly (int X, int Y, int TemplateId, string Evidence)[] ForcedCentralTemplates =
    [
        (31, 31, 1, "ACD.UNPACKED.EXE:317B:0043/F7DF"),
        (32, 31, 2, "ACD.UNPACKED.EXE:317B:0048/F7E0"),
        (31, 32, 3, "ACD.UNPACKED.EXE:317B:004D/F81F"),
        (32, 32, 4, "ACD.UNPACKED.EXE:317B:0052/F820")
    ];
    /// <summary>
    /// Tried in order by NextTemplate: a draw falls into the first bucket whose threshold exceeds
    /// what remains after subtracting earlier thresholds. Every pool lists only ids 5 and up, so
    /// ids 1–4 arise only from forcing.
    /// </summary>
    private static readonly ArenaWildernessSelectorBucketV01[] Buckets =
    [
        new(0, 26214, 14612, 24, [5,6,11,12,13,14,20,24,26,28,29,32,33,34,35,39,42,43,44,45,46,47,48,49]),
        new(1, 16384, 14637, 12, [7,15,19,21,23,28,29,31,38,53,62,63]),
        new(2, 9830, 14650, 12, [10,17,49,51,55,57,64,65,66,67,68,69]),
        new(3, 6553, 14663, 10, [9,16,25,30,32,37,52,58,59,60]),
        new(4, 50000, 14674, 11, [8,18,22,27,30,34,36,40,54,61,70])
    ];
    /// <summary>
    /// Indented JSON with snake_case property names, used by SerializeCanonical.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Wraps the multiplicative generator and counts draws so the grid can report its final state
    /// and draw total. A zero seed stays zero, and every draw then returns 0.
    /// </summary>
    private sealed class SourceRng
    {
        public uint State { get; private set; }
        public int DrawCount { get; private set; }

        public SourceRng(uint seed)
        {
            State = seed;
        }

        /// <summary>
        /// Example: seed 1 becomes 0x006D002D after one draw, and the method returns its high half,
        /// 0x006D (109).
        /// </summary>
        public ushort NextUInt16()
        {
            State = unchecked(State * RngMultiplier);
            DrawCount++;
            return (ushort)(State >> 16);
        }

    }
    /// <summary>
    /// Incremented only when ResolveSourceCache actually reads and decodes sources, so callers can
    /// tell cache hits from rebuilds.
    /// </summary>
    public static int SourceCacheBuildCount { get; private set; }
    public static IReadOnlyList<ArenaWildernessSelectorBucketV01> SelectorBuckets => Buckets;

    /// <summary>
    /// Order matters: all 4096 draws happen first, then wall masking, then forcing, so masking can
    /// overwrite drawn ids and forcing can overwrite masked ones. Bucket counts reflect draws
    /// before masking, while FinalTemplateCounts reflect the finished grid.
    /// </summary>
    public static ArenaWildernessTemplateGridV01 GenerateTemplateGrid(uint seed, string settlementBaseMifContext)
    {
        var rng = new SourceRng(seed);
        var templates = new int[TemplateGridCellCount];
        var bucketCounts = new int[Buckets.Length];
        // Cells fill row-major, so index i is block (i % 64, i / 64).
        for (var i = 0; i < templates.Length; i++)
        {
            var (template, bucket) = NextTemplate(rng);
            templates[i] = template;
            bucketCounts[bucket]++;
        }

        // A null or blank context becomes "NONE", which maps to mask 0, leaving every drawn cell
        // in place.
        var context = NormalizeContext(settlementBaseMifContext);
        var wallMask = ResolveWallMask(context);
        var maskedCells = ApplyWallMask(templates, wallMask);
        // Example: CITYW1.MIF sets mask 0x04, filling x 0–31, y 32–63 with template 56 (1024 cells
        // counted), and then (31,32) is forced back to id 3 even though maskedCells still reports
        // 1024.
        foreach (var force in ForcedCentralTemplates)
        {
            templates[force.Y * TemplateGridWidth + force.X] = force.TemplateId;
        }

        // The grid hash covers one byte per cell; the checked cast throws if an id ever exceeds
        // 255.
        var result = new ArenaWildernessTemplateGridV01(
            GridSchema,
            "PASS",
            GeneratorId,
            TemplateGridWidth,
            TemplateGridHeight,
            seed,
            rng.State,
            rng.DrawCount,
            context,
            wallMask,
            maskedCells,
            WallFillTemplateId,
            HashBytes(templates.Select(value => checked((byte)value)).ToArray()),
            templates,
            bucketCounts
                .Select((count, index) => new ArenaWildernessBucketSelectionCountV01(index, count))
                .ToArray(),
            templates.GroupBy(value => value).OrderBy(group => group.Key)
                .Select(group => new ArenaWildernessTemplateSelectionCountV01(group.Key, group.Count()))
                .ToArray(),
            ForcedCentralTemplates
                .Select(value => new ArenaWildernessForcedTemplateV01(value.X, value.Y, value.TemplateId, value.Evidence))
                .ToArray(),
            SourceAuthority);
        // Rechecks the finished grid, including the 8192 draws and the presence of each forced id,
        // and throws InvalidDataException on any mismatch.
        ValidateGrid(result);
        return result;
    }

    public static ArenaWildernessCompositeResultV01 Compose(string arenaDirectory, ArenaWildernessCompositionRequestV01 request)
        => Compose(arenaDirectory, request, null);
    /// <summary>
    /// Without a settlement package, every quadrant copies decoded RMD planes; with one, blocks
    /// holding ids 1–4 take the matching generated city quarter instead.
    /// </summary>
    public static ArenaWildernessCompositeResultV01 Compose(string arenaDirectory, ArenaWildernessCompositionRequestV01 request, ArenaNormalizedMapPackage? settlementPackage)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory)) throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        if (request is null) throw new ArgumentNullException(nameof(request));
        ValidateRequest(request);

        // Reads or reuses the validated blank WILD.MIF and every decoded WILDnnn.RMD; throws if
        // GLOBAL.BSA is missing or the base hash differs.
        var source = ResolveSourceCache(arenaDirectory, request.BaseMifName, request.BaseMifSha256);
        _ = source.BaseBlob;
        _ = source.BaseMif; _ = source.BaseGrids;
        var grid = GenerateTemplateGrid(request.GeneratorSeed, request.SettlementBaseMifContext);
        var templates = source.Templates;
        // Rejects a package whose map id does not match the request's location id before any
        // composition starts.
        var settlement = settlementPackage is null ? null : GenerateSettlementBlocks(settlementPackage, request.LocationId);

        // One zeroed 16384-word array per plane; every cell is overwritten because the four
        // quadrants tile the whole window.
        var composite = RequiredLayerTags.Select(_ => new int[WindowWidth * WindowHeight]).ToArray();
        var overlays = new List<ArenaWildernessWindowOverlayV01>();
        for (var quadrant = 0; quadrant < WindowQuadrants.Length; quadrant++)
        {
            // ValidateRequest caps both block coordinates at 62, so the +1 neighbour stays inside
            // the 64×64 grid. Example: window (10,20), quadrant 3 reads block (11,21) into pixel
            // offset (64,64).
            var blockX = request.WindowBlockX + (quadrant & 1);
            var blockY = request.WindowBlockY + (quadrant >> 1);
            var templateId = grid.TemplateIds[blockY * TemplateGridWidth + blockX];
            var entry = templates[templateId].Decoded;
            // Because bucket pools never yield ids 1–4, a city quarter is substituted only where
            // the grid's forced centre cells fall inside the window.
            var city = settlement?.Quarters.GetValueOrDefault(templateId);
            var present = city?.Planes ?? entry.Planes.Select(value => value.Words).ToArray();
            var (x, y) = WindowQuadrants[quadrant];
            var sourceFilename = city is null ? entry.SourceFilename : $"{settlement!.SupplementalFilename}#CITY-QUARTER-{templateId:D3}";
            var sourceSha = city?.CombinedSha256 ?? entry.SourceSha256;
            var method = city is null
                ? "EXACT_64X64_WORD_PLANE_COPY_NO_ROTATION_NO_REFLECTION"
                : "ORIGINAL_317B_GENERATED_SETTLEMENT_QUARTER_COPY_NO_ROTATION_NO_REFLECTION";
            for (var layer = 0; layer < RequiredLayerTags.Length; layer++)
            {
                var sourceWords = present[layer];
                var target = composite[layer];
                // Copies template row by row: source words row×64 onward land at window index
                // (y+row)×128+x, with no rotation or reflection.
                for (var row = 0; row < TemplateGridWidth; row++)
                {
                    sourceWords.Skip(row * TemplateGridWidth).Take(TemplateGridWidth)
                        .CopyTo(target, (y + row) * WindowWidth + x);
                }
            }

            overlays.Add(new ArenaWildernessWindowOverlayV01(
                quadrant, blockX, blockY, x, y, templateId, sourceFilename,
                sourceSha,
                method));
        }

        // Each composite plane is hashed as little-endian 16-bit words; HashWords throws if any
        // value falls outside 0–65535.
        var grids = RequiredLayerTags.Select((tag, planeIndex) =>
        {
            var words = composite[planeIndex];
            return new MifLayerGridMetadata(0, tag, WindowWidth, WindowHeight, words.Length, HashWords(words), words);
        }).ToArray();
        // Lists every template in id order, not only the four used in this window, followed by the
        // settlement package when present; ValidateManifest expects exactly that count.
        var sources = templates
            .OrderBy(value => value.Key)
            .Select(value => new ArenaPreparedMapSupplementalSourceV01(
                value.Value.Decoded.SourceFilename, "WILDERNESS_RMD_TEMPLATE_CATALOG", value.Value.Decoded.SourceSha256, value.Value.Blob))
            .ToList();
        if (settlement is not null)
            sources.Add(new ArenaPreparedMapSupplementalSourceV01(settlement.SupplementalFilename, "WILDERNESS_GENERATED_SETTLEMENT_CITY_SKELETON", settlement.Manifest.SettlementPackageSha256,
                new ArenaFileBlob(settlement.SupplementalFilename, "NORMALIZED_SETTLEMENT_PACKAGE", settlement.PackageBytes)));
        // Built in ascending id order; HashCatalog below hashes this same list for the RMD source
        // authority entry.
        var catalog = BuildTemplateCatalog(templates);
        var manifest = new ArenaWildernessCompositeManifestV01(
            ManifestSchema,
            "PASS",
            CompilerId,
            request.MapId,
            request.LocationId,
            request.BaseMifName.ToUpperInvariant(),
            request.BaseMifSha256.ToLowerInvariant(),
            BaseMifDisposition,
            request.GeneratorSeed,
            request.WindowBlockX,
            request.WindowBlockY,
            WindowWidth,
            WindowHeight,
            PlaneMapping,
            RuntimeFloorOffsetDisposition,
            grid,
            Buckets,
            catalog,
            overlays,
            grids.Select(value => new ArenaWildernessCompositeLayerSummaryV01(
                value.LayerTag, value.Width, value.Height, value.WordCount, value.DecodedSha256)).ToArray(),
            settlement?.Manifest,
            new ArenaSettlementSourceAuthorityV01[]
            {
                new ArenaSettlementSourceAuthorityV01(
                    "GLOBAL.BSA#WILD.MIF",
                    request.BaseMifSha256.ToLowerInvariant(),
                    BaseMifDisposition),
                new ArenaSettlementSourceAuthorityV01(
                    "GLOBAL.BSA#WILD001.RMD..WILD070.RMD",
                    HashCatalog(catalog),
                    "ACD.UNPACKED.EXE:317B:0189_RAW_IDS_001_004;3294:0CBD_SIGNED_WORD_RLE"),
                new ArenaSettlementSourceAuthorityV01(
                    "ACD.UNPACKED.EXE",
                    ArenaExecutableSha256,
                    SourceAuthority)
            }
            .Concat(settlement is null ? Array.Empty<ArenaSettlementSourceAuthorityV01>() : [new ArenaSettlementSourceAuthorityV01(
                settlement.SupplementalFilename,
                settlement.Manifest.SettlementPackageSha256,
                GeneratedSettlementSourceAuthority)])
            .ToArray());
        // Throws before anything is returned if schema ids, catalog order, source count, overlay
        // count, plane sizes or overlay-to-grid ids disagree.
        ValidateManifest(request, manifest, grids, sources);
        var import = new ArenaPreparedMapImportV01(CompilerId, SourceAuthority, grids, sources);
        return new ArenaWildernessCompositeResultV01(manifest, import);
    }

    /// <summary>
    /// The streaming runtime composes each window exactly as Compose does, from the same cached
    /// sources and the same settlement package.
    /// </summary>
    public static ArenaWildernessCompositeResultV01 ComposeStreaming(string arenaDirectory, ArenaWildernessCompositionRequestV01 request, ArenaNormalizedMapPackage settlementPackage)
        => Compose(arenaDirectory, request, settlementPackage ?? throw new ArgumentNullException(nameof(settlementPackage)));

    /// <summary>
    /// Prepares what every window of one settlement's wilderness shares: the checked WILD.MIF base
    /// and RMD templates, the whole template grid, and the city skeleton of the settlement package.
    /// </summary>
    public static ArenaWildernessStreamingCompositionV02 PrepareStreamingSource(string arenaDirectory, uint generatorSeed, string settlementBaseMifContext, ArenaNormalizedMapPackage settlementPackage)
    {
        // Unlike Compose, this path requires a settlement package and takes the base hash from the
        // file itself rather than from a request.
        if (string.IsNullOrWhiteSpace(arenaDirectory)) throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        if (settlementPackage is null) throw new ArgumentNullException(nameof(settlementPackage));
        // The bytes are read directly only to compute their SHA-256, which then serves as the
        // expected hash and cache key in ResolveSourceCache.
        var baseBlob = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory)).ReadAllBytes(ArenaWorldMapSourceCatalogBuilderV01.WildernessMifAssetId);
        var source = ResolveSourceCache(arenaDirectory, ArenaWorldMapSourceCatalogBuilderV01.WildernessMifAssetId, HashBytes(baseBlob.Bytes));
        // Example: map id ARENA-MAP-LOCATION-17 gives ARENA-LOCATION-17. A map id without that
        // prefix passes through unchanged and then fails the identity check in
        // GenerateSettlementBlocks.
        var locationId = "ARENA-LOCATION-" + settlementPackage.Identity.MapId.Replace("ARENA-MAP-LOCATION-", "", StringComparison.Ordinal);
        return new ArenaWildernessStreamingCompositionV02(
            "PASS",
            GenerateTemplateGrid(generatorSeed, settlementBaseMifContext),
            BuildTemplateCatalog(source.Templates),
            GenerateSettlementManifest(settlementPackage, locationId));
    }

    /// <summary>
    /// Orders entries by template id and records per-plane hashes, so the catalog's order and
    /// content are independent of dictionary enumeration order.
    /// </summary>
    private static ArenaWildernessRmdCatalogEntryV01[] BuildTemplateCatalog(
        IReadOnlyDictionary<int, (ArenaFileBlob Blob, ArenaWildernessRmdDecodeResultV01 Decoded)> templates)
        => templates
            .OrderBy(value => value.Key)
            .Select(value => new ArenaWildernessRmdCatalogEntryV01(
                value.Key,
                value.Value.Decoded.SourceFilename,
                value.Value.Decoded.SourceSha256,
                value.Value.Decoded.SourceByteCount,
                value.Value.Decoded.Encoding,
                value.Value.Decoded.ConsumedByteCount,
                value.Value.Decoded.TrailingByteCount,
                value.Value.Decoded.TrailingBytesSha256,
                value.Value.Decoded.Planes.Select(plane => plane.DecodedSha256).ToArray()))
            .ToArray();

    public static ArenaWildernessGeneratedSettlementV01 GenerateSettlementManifest(ArenaNormalizedMapPackage package, string expectedLocationId)
        => GenerateSettlementBlocks(package, expectedLocationId).Manifest;

    /// <summary>
    /// Turns a single-level settlement package into a 128×128 canvas that keeps FLOR words verbatim
    /// and rewrites MAP1/MAP2 to keep only recognised wall words, then cuts it into four 64×64
    /// quarters keyed 1–4. The counts it returns satisfy A-type + ordinary + cleared = cell count,
    /// which ValidateManifest checks.
    /// </summary>
    private static GeneratedSettlementBlocks GenerateSettlementBlocks(ArenaNormalizedMapPackage package, string expectedLocationId)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (!expectedLocationId.StartsWith("ARENA-LOCATION-", StringComparison.Ordinal))
            throw new InvalidDataException("Wilderness settlement location identity is invalid.");
        // Example: expectedLocationId ARENA-LOCATION-5 requires package map id
        // ARENA-MAP-LOCATION-5.
        var expectedMapId = $"ARENA-MAP-LOCATION-{expectedLocationId["ARENA-LOCATION-".Length..]}";
        if (!string.Equals(package.Identity.MapId, expectedMapId, StringComparison.Ordinal)
            || package.Identity.MapFamily is not ("SETTLEMENT_CITY" or "SETTLEMENT_TOWN" or "SETTLEMENT_VILLAGE"))
            throw new InvalidDataException($"Wilderness settlement package identity mismatch: expected {expectedMapId}, got {package.Identity.MapId}.");
        // Single throws unless exactly one level is marked starting; the next check also rejects
        // packages with any other level.
        var level = package.Levels.Single(value => value.IsStartingLevel);
        if (package.Levels.Count != 1 || level.Width <= 0 || level.Width > 128 || level.Height <= 0 || level.Height > 128)
            throw new InvalidDataException("Wilderness settlement source extent is outside the original 128x128 city buffer.");
        // Sorted by Y then X; the checks below require exactly one cell for each in-range
        // coordinate, so duplicates or gaps throw.
        var cells = package.CellRegistry.Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal))
            .OrderBy(value => value.Y).ThenBy(value => value.X).ToArray();
        if (cells.Length != checked(level.Width * level.Height)
            || cells.GroupBy(value => (value.X, value.Y)).Any(group => group.Count() != 1)
            || cells.Any(value => value.X < 0 || value.X >= level.Width || value.Y < 0 || value.Y >= level.Height))
            throw new InvalidDataException("Wilderness settlement package does not own one exact cell per source coordinate.");
        // Only UPPER_WALL descriptors on the chosen level supply MAP2 origin words; coordinates
        // without one read as origin 0.
        var walls = package.WallDescriptors
            .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) && value.Role == "UPPER_WALL")
            .ToArray();
        if (walls.GroupBy(value => (value.X, value.Y)).Any(group => group.Count() != 1))
            throw new InvalidDataException("Wilderness settlement package has duplicate MAP2 source coordinates.");
        // Each origin must be "0x" plus four hex digits or ParseSourceWord throws.
        var map2Origins = walls.ToDictionary(value => (value.X, value.Y), value => ParseSourceWord(value.OriginalSourceWord, "MAP2"));
        // Width and height are at most 128, so index Y×128+X always fits; cells beyond the level's
        // extent stay zero in all planes.
        var canvas = RequiredLayerTags.Select(_ => new int[WindowWidth * WindowHeight]).ToArray();
        int populated = 0, aTypeWalls = 0, ordinaryWalls = 0, gateHalves = 0, cleared = 0;
        foreach (var cell in cells)
        {
            var index = cell.Y * 128 + cell.X;
            var floor = ParseSourceWord(cell.FloorWord, "FLOR");
            var map1 = ParseSourceWord(cell.MapWord, "MAP1");
            var origin = map2Origins.GetValueOrDefault((cell.X, cell.Y));
            canvas[0][index] = floor;
            if (floor != 0) populated++;
            // Low byte of MAP1; "paired" also needs the high byte to match and a non-zero word,
            // e.g. 0x2F2F pairs while 0x2F30 does not.
            var mask = map1 & 0xff;
            var paired = mask == ((map1 >> 8) & 0xff) && map1 != 0;
            var retained = false;
            // A-type walls (the prepared palace pair and its gate words) need the sign bit set,
            // 0xA in the top nibble and the low six bits of the low byte in 51..53, so they are
            // never paired. They are rewritten to fixed MAP1 and MAP2 words whatever their MAP2
            // origin was.
            if (unchecked((short)map1) < 0
                && ((map1 >> 12) & 0xf) == 0xA
                && (mask & 0x3f) is >= 51 and <= 53)
            {
                canvas[1][index] = 0x3030;
                canvas[2][index] = 0xB0B0;
                aTypeWalls++;
                retained = true;
            }
            else if (paired && unchecked((short)map1) >= 0)
            {
                // Only paired low bytes 47, 45 and 46 survive; any other paired value is cleared.
                // Low byte 46 also counts as a gate half.
                var wallWord = mask switch { 47 => 0x3030, 45 => 0x2F2F, 46 => 0x2E2E, _ => 0 };
                if (wallWord != 0)
                {
                    canvas[1][index] = wallWord;
                    // Keeps only bits 0x8080 of the MAP2 origin. Example: origin 0x0080 gives MAP2
                    // 0x30B0.
                    canvas[2][index] = 0x3030 | (origin & 0x8080);
                    ordinaryWalls++;
                    if (mask == 46) gateHalves++;
                    retained = true;
                }
            }
            // Cleared cells keep MAP1 and MAP2 at zero, as the canvas was allocated; empty MAP1
            // words land here too.
            if (!retained) cleared++;
        }
        var quarters = new Dictionary<int, GeneratedCityQuarter>();
        // Quarter ids match the forced centre templates: 1 is the top-left 64×64 of the canvas, 2
        // top-right, 3 bottom-left, 4 bottom-right.
        foreach (var (id, sourceX, sourceY) in new[] { (1, 0, 0), (2, 64, 0), (3, 0, 64), (4, 64, 64) })
        {
            var planes = RequiredLayerTags.Select(_ => new int[64 * 64]).ToArray();
            for (var layer = 0; layer < RequiredLayerTags.Length; layer++)
                for (var row = 0; row < 64; row++)
                    Array.Copy(canvas[layer], (sourceY + row) * 128 + sourceX, planes[layer], row * 64, 64);
            // The combined hash covers the three planes concatenated in FLOR, MAP1, MAP2 order;
            // the manifest also stores per-plane hashes.
            var combined = HashWords(planes.SelectMany(value => value).ToArray());
            quarters.Add(id, new GeneratedCityQuarter(id, sourceX, sourceY, planes, combined));
        }
        // The package's canonical serialization is both hashed for the manifest and carried as the
        // supplemental source bytes in Compose.
        var packageBytes = Encoding.UTF8.GetBytes(ArenaNormalizedMapImporterV02.SerializeCanonical(package));
        var packageHash = HashBytes(packageBytes);
        var supplementalFilename = $"SETTLEMENT-CITY-SKELETON-{expectedLocationId}.JSON";
        return new GeneratedSettlementBlocks(new ArenaWildernessGeneratedSettlementV01(
            GeneratedSettlementSchema, "PASS", GeneratedSettlementGeneratorId,
            package.Identity.MapId, packageHash, level.LevelId, level.Width, level.Height, cells.Length,
            populated, aTypeWalls, ordinaryWalls, gateHalves, cleared,
            quarters.Values.OrderBy(value => value.TemplateId).Select(value => new ArenaWildernessGeneratedSettlementQuarterV01(
                value.TemplateId, value.SourceX, value.SourceY,
                value.Planes.Select(HashWords).ToArray(), value.CombinedSha256)).ToArray(),
            GeneratedSettlementSourceAuthority), quarters, packageBytes, supplementalFilename);
    }

    /// <summary>
    /// Accepts exactly "0x" followed by four hex digits, e.g. "0x1A2B" returns 6699; any other
    /// length, prefix or non-hex text throws InvalidDataException naming the layer.
    /// </summary>
    private static int ParseSourceWord(string sourceWord, string layer)
    {
        if (sourceWord.Length != 6 || !sourceWord.StartsWith("0x", StringComparison.Ordinal) || !ushort.TryParse(sourceWord.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
            throw new InvalidDataException($"Wilderness settlement {layer} source word is invalid: {sourceWord}.");
        return value;
    }
    /// <summary>
    /// Line endings are normalized to "\n" with one trailing newline, so identical values serialize
    /// to identical bytes on every platform.
    /// </summary>
    public static string SerializeCanonical<T>(T value)
    {
        return JsonSerializer.Serialize(value, JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }
    private sealed record GeneratedCityQuarter(int TemplateId, int SourceX, int SourceY, int[][] Planes, string CombinedSha256);
    private sealed record GeneratedSettlementBlocks(ArenaWildernessGeneratedSettlementV01 Manifest,
        Dictionary<int, GeneratedCityQuarter> Quarters, byte[] PackageBytes, string SupplementalFilename);
    /// <summary>
    /// Cached per source identity and shared across calls; callers only read the arrays and
    /// dictionaries in it.
    /// </summary>
    private sealed record WildernessCompositionSourceCache(ArenaFileBlob BaseBlob, MifMetadata BaseMif, MifLayerGridMetadata[] BaseGrids,
        IReadOnlyDictionary<int, (ArenaFileBlob Blob, ArenaWildernessRmdDecodeResultV01 Decoded)> Templates);
    /// <summary>
    /// Uses two draws: the first picks the bucket, and the low byte of the second indexes its pool
    /// modulo PoolCount.
    /// </summary>
    private static (int Template, int BucketIndex) NextTemplate(SourceRng rng)
    {
        var totalSelector = rng.NextUInt16();
        var remaining = totalSelector;
        ArenaWildernessSelectorBucketV01? bucket = null;
        foreach (var candidate in Buckets)
        {
            if (remaining < candidate.UnsignedThreshold)
            {
                bucket = candidate;
                break;
            }
            // Subtraction only runs when remaining is at least the threshold, so it never wraps.
            // Example: selector 30000 exceeds 26214, leaving 3786, which is below 16384, so bucket
            // 1 is chosen.
            remaining = unchecked((ushort)(remaining - candidate.UnsignedThreshold));
        }
        // With the shown thresholds, anything reaching the last bucket is below 6555, under its
        // 50000 threshold, so this throw is not reached.
        if (bucket is null) throw new InvalidDataException("Wilderness weighted selector exhausted its source threshold table.");
        // Example: a draw of 0x12F3 gives low byte 243, and 243 % 12 = 3 selects the fourth id of
        // a 12-entry pool.
        var select8 = unchecked((byte)rng.NextUInt16());
        return (bucket.TemplateIds[select8 % bucket.PoolCount], bucket.BucketIndex);
    }

    /// <summary>
    /// Each set mask bit fills one 32×32 quarter of the grid with template 56: bit 0 top-left, bit
    /// 1 top-right, bit 2 bottom-left, bit 3 bottom-right. Returns how many cells it wrote.
    /// </summary>
    private static int ApplyWallMask(int[] templateIds, int mask)
    {
        var masked = 0;
        for (var quadrant = 0; quadrant < 4; quadrant++)
        {
            if ((mask & (1 << quadrant)) == 0) continue;
            var startX = (quadrant & 1) * 32;
            var startY = (quadrant >> 1) * 32;
            for (var y = startY; y < startY + 32; y++)
            {
                for (var x = startX; x < startX + 32; x++)
                {
                    templateIds[y * TemplateGridWidth + x] = WallFillTemplateId;
                    masked++;
                }
            }
        }
        return masked;
    }

    /// <summary>
    /// Keys are the normalized names from NormalizeContext; unknown names and "NONE" yield 0, so no
    /// masking happens.
    /// </summary>
    private static int ResolveWallMask(string context) => context switch
    {
        "CITYW1.MIF" => 0x04,
        "CITYW2.MIF" => 0x04,
        "CITYW3.MIF" => 0x02,
        "TOWNW1.MIF" => 0x08,
        "TOWNW2.MIF" => 0x01,
        "VILLAGW1.MIF" => 0x04,
        "VILLAGW2.MIF" => 0x02,
        _ => 0x00
    };

    /// <summary>
    /// Example: "maps/cityw1" becomes "CITYW1.MIF"; a name already ending in .MIF, after
    /// upper-casing, is left as is.
    /// </summary>
    private static string NormalizeContext(string context)
    {
        if (string.IsNullOrWhiteSpace(context)) return "NONE";
        var normalized = Path.GetFileName(context).ToUpperInvariant();
        if (!normalized.EndsWith(".MIF", StringComparison.Ordinal)) normalized += ".MIF";
        return normalized;
    }

    /// <summary>
    /// Requires WILD.MIF by name in any case and a 64-character hex hash, and limits block
    /// coordinates to 0–62 so the 2×2 window stays on the grid.
    /// </summary>
    private static void ValidateRequest(ArenaWildernessCompositionRequestV01 request)
    {
        if (request.Schema != RequestSchema
            || string.IsNullOrWhiteSpace(request.MapId)
            || string.IsNullOrWhiteSpace(request.LocationId)
            || !string.Equals(request.BaseMifName, "WILD.MIF", StringComparison.OrdinalIgnoreCase)
            || request.BaseMifSha256.Length != 64
            || !request.BaseMifSha256.All(Uri.IsHexDigit)
            || request.WindowBlockX is < 0 or >= TemplateGridWidth - 1
            || request.WindowBlockY is < 0 or >= TemplateGridHeight - 1)
            throw new InvalidDataException("Wilderness composition request is invalid.");
    }

    /// <summary>
    /// The identity joins the full directory, upper-case base name, lower-case hash, and GLOBAL.BSA
    /// length and write time. A changed archive therefore misses the cache and is re-read.
    /// </summary>
    private static WildernessCompositionSourceCache ResolveSourceCache(string arenaDirectory, string baseMifName, string baseMifSha256)
    {
        var fullDirectory = Path.GetFullPath(arenaDirectory);
        var globalPath = Path.Combine(fullDirectory, "GLOBAL.BSA");
        var globalInfo = new FileInfo(globalPath);
        if (!globalInfo.Exists) throw new FileNotFoundException("GLOBAL.BSA is required.", globalPath);
        var identity = string.Join('|', fullDirectory, Path.GetFileName(baseMifName).ToUpperInvariant(), baseMifSha256.ToLowerInvariant(), globalInfo.Length, globalInfo.LastWriteTimeUtc.Ticks);
        lock (SourceCacheLock)
        {
            // A hit returns the shared instance without touching the files or the build counter.
            if (SourceCacheByIdentity.TryGetValue(identity, out var existing)) return existing;
            var provider = ArenaFileProvider.Open(fullDirectory);
            var baseBlob = provider.ReadAllBytes(baseMifName);
            RequireHash(baseBlob, baseMifSha256, baseMifName);
            var baseMif = MifParser.Parse(baseMifName, baseBlob.Bytes);
            var baseGrids = MifLayerGridExtractor.Extract(baseBlob.Bytes).ToArray();
            // The base must parse cleanly as one level with exactly FLOR, MAP1 and MAP2 grids in
            // any order, each 128×128 and entirely zero.
            if (baseMif.Errors.Count != 0 || baseMif.ParsedLevelCount != 1 || baseGrids.Length != 3 ||
                !baseGrids.Select(value => value.LayerTag).OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(RequiredLayerTags.OrderBy(value => value, StringComparer.Ordinal)) ||
                baseGrids.Any(value => value.Width != WindowWidth || value.Height != WindowHeight || value.WordCount != WindowWidth * WindowHeight || value.Words.Any(word => word != 0)))
                throw new InvalidDataException("WILD.MIF is not the exact blank 128x128 three-plane composition base.");
            var templates = new Dictionary<int, (ArenaFileBlob Blob, ArenaWildernessRmdDecodeResultV01 Decoded)>();
            // Every id from 1 to TemplateMaximum is loaded, so the templates[templateId] lookups
            // in Compose find any id that passed ValidateGrid.
            for (var templateId = 1; templateId <= ArenaWildernessRmdCodecV01.TemplateMaximum; templateId++)
            {
                var blob = provider.ReadAllBytes($"WILD{templateId:D3}.RMD");
                templates.Add(templateId, (blob, ArenaWildernessRmdCodecV01.Decode(blob)));
            }
            var resolved = new WildernessCompositionSourceCache(baseBlob, baseMif, baseGrids, templates);
            // Keeps memory bounded by discarding all entries at once when a fifth identity
            // arrives, rather than evicting one.
            if (SourceCacheByIdentity.Count >= 4) SourceCacheByIdentity.Clear();
            SourceCacheByIdentity[identity] = resolved;
            SourceCacheBuildCount++;
            return resolved;
        }
    }

    /// <summary>
    /// Throws InvalidDataException if any header field, cell count, draw count, id range, count
    /// total or forced cell disagrees with the generator's rules.
    /// </summary>
    private static void ValidateGrid(ArenaWildernessTemplateGridV01 grid)
    {
        if (grid.Schema != GridSchema
            || grid.Result != "PASS"
            || grid.GeneratorId != GeneratorId
            || grid.Width != TemplateGridWidth
            || grid.Height != TemplateGridHeight
            || grid.TemplateIds.Count != TemplateGridCellCount
            || grid.RngDrawCount != 8192
            || grid.TemplateIds.Any(value => value is < ArenaWildernessRmdCodecV01.TemplateMinimum or > ArenaWildernessRmdCodecV01.TemplateMaximum)
            || grid.BucketSelectionCounts.Sum(value => value.SelectionCount) != TemplateGridCellCount
            || grid.FinalTemplateCounts.Sum(value => value.SelectionCount) != TemplateGridCellCount
            || grid.ForcedTemplates.Any(value =>
                grid.TemplateIds[value.BlockY * TemplateGridWidth + value.BlockX] != value.TemplateId))
            throw new InvalidDataException("Wilderness template grid failed validation.");
    }

    /// <summary>
    /// Source count is one per RMD template, plus one when a settlement was composed. Overlay ids
    /// must match the grid at their recorded blocks.
    /// </summary>
    private static void ValidateManifest(ArenaWildernessCompositionRequestV01 request, ArenaWildernessCompositeManifestV01 manifest,
        IReadOnlyList<MifLayerGridMetadata> grids, IReadOnlyList<ArenaPreparedMapSupplementalSourceV01> sources)
    {
        var expectedSources = ArenaWildernessRmdCodecV01.TemplateMaximum + (manifest.GeneratedSettlement is null ? 0 : 1);
        if (manifest.Schema != ManifestSchema
            || manifest.Result != "PASS"
            || manifest.CompilerId != CompilerId
            || manifest.MapId != request.MapId
            || manifest.LocationId != request.LocationId
            || manifest.TemplateCatalog.Count != ArenaWildernessRmdCodecV01.TemplateMaximum
            || !manifest.TemplateCatalog.Select(value => value.TemplateId).SequenceEqual(Enumerable.Range(1, ArenaWildernessRmdCodecV01.TemplateMaximum))
            || sources.Count != expectedSources
            || manifest.Overlays.Count != 4
            || grids.Count != 3
            || grids.Any(value => value.Width != WindowWidth || value.Height != WindowHeight)
            || manifest.Overlays.Any(value => value.TemplateId != manifest.TemplateGrid.TemplateIds[value.SourceBlockY * TemplateGridWidth + value.SourceBlockX]))
            throw new InvalidDataException("Wilderness composite manifest failed validation.");
        var settlement = manifest.GeneratedSettlement;
        // Also checks the settlement count identities, ordinary walls covering gate halves,
        // quarters numbered 1–4, and every hash being 64 characters.
        if (settlement is not null && (settlement.Schema != GeneratedSettlementSchema || settlement.Result != "PASS"
            || settlement.GeneratorId != GeneratedSettlementGeneratorId || settlement.SettlementPackageSha256.Length != 64
            || settlement.SettlementWidth is <= 0 or > 128 || settlement.SettlementHeight is <= 0 or > 128
            || settlement.SourceCellCount != settlement.SettlementWidth * settlement.SettlementHeight
            || settlement.RetainedOrdinaryWallCount < settlement.RetainedGateHalfCount
            || settlement.RetainedATypeWallCount + settlement.RetainedOrdinaryWallCount + settlement.ClearedMapCellCount != settlement.SourceCellCount
            || !settlement.Quarters.Select(value => value.TemplateId).SequenceEqual(Enumerable.Range(1, 4))
            || settlement.Quarters.Any(value => value.PlaneSha256.Count != 3 || value.PlaneSha256.Any(hash => hash.Length != 64) || value.CombinedSha256.Length != 64)))
            throw new InvalidDataException("Wilderness generated-settlement manifest failed validation.");
    }

    /// <summary>
    /// Compares hex digests ignoring case, since requests may give upper-case hashes.
    /// </summary>
    private static void RequireHash(ArenaFileBlob blob, string expectedSha256, string sourceName)
    {
        var actual = Hashing.Sha256Hex(blob.Bytes);
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Wilderness source hash mismatch for {sourceName}: expected {expectedSha256}, got {actual}.");
    }

    /// <summary>
    /// Hashes one line per entry, "id:sourceHash:plane1:plane2:plane3" with a three-digit id,
    /// joined by "\n" with a trailing newline.
    /// </summary>
    private static string HashCatalog(IReadOnlyList<ArenaWildernessRmdCatalogEntryV01> catalog)
    {
        var lines = catalog.Select(value => $"{value.TemplateId:D3}:{value.SourceSha256}:{string.Join(':', value.PlaneSha256)}");
        return HashBytes(Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
    }

    /// <summary>
    /// Serializes each word as two little-endian bytes before hashing, e.g. 0x3030 becomes bytes 30
    /// 30.
    /// </summary>
    private static string HashWords(IReadOnlyList<int> words)
    {
        var bytes = new byte[checked(words.Count * sizeof(ushort))];
        for (var index = 0; index < words.Count; index++)
        {
            // The unsigned cast makes negative values fail this check too.
            if ((uint)words[index] > ushort.MaxValue) throw new InvalidDataException("Wilderness composite contains a non-word value.");
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(index * sizeof(ushort), sizeof(ushort)), (ushort)words[index]);
        }
        return HashBytes(bytes);
    }

    /// <summary>
    /// Lower-case hex so the hashes compare equal as ordinal strings throughout manifests.
    /// </summary>
    private static string HashBytes(byte[] bytes) => Hashing.Sha256Hex(bytes).ToLowerInvariant();
}

/// <summary>
/// Lets Compose write a lazily taken row from any sequence straight into an array at an offset;
/// writing past the array's end throws IndexOutOfRangeException.
/// </summary>
internal static class ArenaWildernessArrayCopyExtensionsV01
{
    public static void CopyTo<T>(
        this IEnumerable<T> source, T[] destination, int destinationIndex)
    {
        foreach (var value in source)
        {
            destination[destinationIndex++] = value;
        }
    }
}
