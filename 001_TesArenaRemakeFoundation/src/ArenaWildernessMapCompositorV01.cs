/*
 * Generates a deterministic 64x64 grid of wilderness template ids from a seed, then builds a
 * 128x128 three-plane map by pasting four decoded 64x64 template planes into it.
 * GenerateTemplateGrid fills every cell from SourceRng through the weighted buckets in
 * NextTemplate. It then overwrites whole 32x32 quadrants with the wall template according to the
 * settlement context, and finally forces the four central blocks. Compose checks the request and
 * the blank WILD.MIF base, and decodes all 70 RMD templates. It then copies the 2x2 block window
 * chosen by the request into the planes, and returns a manifest plus layer grids. Every produced
 * object is re-checked by a Validate method before it is returned.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Reproduces Arena's global Wilderness template grid and assembles the
/// normalized center composition from FLOR, MAP1, and MAP2 template planes.
/// </summary>
public static class ArenaWildernessMapCompositorV01
{
    /// <summary>
    /// These schema and id strings are stamped into the grid and manifest and compared again by
    /// ValidateRequest, ValidateGrid and ValidateManifest, so changing one here changes what those
    /// checks accept.
    /// </summary>
    public const string RequestSchema = "ARENA_WILDERNESS_COMPOSITION_REQUEST_V01";
    public const string GridSchema = "ARENA_WILDERNESS_TEMPLATE_GRID_V01";
    public const string ManifestSchema = "ARENA_WILDERNESS_COMPOSITE_MANIFEST_V01";
    public const string CompilerId = "ARENA_WILDERNESS_MAP_COMPOSITOR_V01";
    public const string GeneratorId = "ARENA_WILDERNESS_TEMPLATE_GRID_GENERATOR_V01";
    public const string ArenaExecutableSha256 =
        "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const string SourceAuthority =
        "ACD.UNPACKED.EXE:317B:0004_0506_052C;1000:6E10_6EA4;"
        + "4BA0:3882_38F8_3900_3963";
    public const string PlaneMapping =
        "RMD_PLANE_0_FLOR_PLANE_1_MAP1_PLANE_2_MAP2";
    public const string RuntimeFloorOffsetDisposition =
        "NORMALIZED_FLOR_WORDS_EXCLUDE_RUNTIME_DAT_902E_TEXTURE_BANK_OFFSET";
    public const string BaseMifDisposition =
        "SOURCE_BLANK_128X128_THREE_PLANE_COMPOSITION_BASE";
    /// <summary>
    /// SourceRng multiplies its 32-bit state by this value on every draw, with wraparound modulo
    /// 2^32.
    /// </summary>
    public const uint RngMultiplier = 7_143_469;
    public const int TemplateGridWidth = 64;
    public const int TemplateGridHeight = 64;
    /// <summary>
    /// Equals TemplateGridWidth times TemplateGridHeight, which is 64 * 64; ValidateGrid also
    /// expects twice this many RNG draws.
    /// </summary>
    public const int TemplateGridCellCount = 4096;
    public const int WindowWidth = 128;
    public const int WindowHeight = 128;
    /// <summary>
    /// ApplyWallMask writes this id into every cell of each masked quadrant.
    /// </summary>
    public const int WallFillTemplateId = 56;
    private static readonly string[] RequiredLayerTags = ["FLOR", "MAP1", "MAP2"];
    /// <summary>
    /// Target offsets in the 128x128 composite, indexed by quadrant: bit 0 adds 64 to x and bit 1
    /// adds 64 to y. This matches how Compose derives the source block from the same quadrant bits.
    /// </summary>
    private static readonly (int X, int Y)[] WindowQuadrants =
    [
        (0, 0), (64, 0), (0, 64), (64, 64)
    ];
    /// <summary>
    /// These four blocks form the 2x2 centre of the 64x64 grid and touch all four 32x32 quadrants.
    /// GenerateTemplateGrid writes them after the wall mask, so they survive any mask.
    /// </summary>
    private static readonly (int BlockX, int BlockY, int TemplateId, string SourceAuthority)[]
        ForcedCentralTemplates =
    [
        (31, 31, 1, "ACD.UNPACKED.EXE:317B:0043/F7DF"),
        (32, 31, 2, "ACD.UNPACKED.EXE:317B:0048/F7E0"),
        (31, 32, 3, "ACD.UNPACKED.EXE:317B:004D/F81F"),
        (32, 32, 4, "ACD.UNPACKED.EXE:317B:0052/F820")
    ];
    /// <summary>
    /// NextTemplate walks these buckets in array order and subtracts each UnsignedThreshold from
    /// the selector until one threshold exceeds what is left. The order is therefore part of the
    /// selection result.
    /// </summary>
    private static readonly ArenaWildernessSelectorBucketV01[] Buckets =
    [
        new(0, 26_214, 14_612, 24,
            [5, 6, 11, 12, 13, 14, 20, 24, 26, 28, 29, 32, 33, 34,
             35, 39, 42, 43, 44, 45, 46, 47, 48, 49]),
        new(1, 16_384, 14_637, 12,
            [7, 15, 19, 21, 23, 28, 29, 31, 38, 53, 62, 63]),
        new(2, 9_830, 14_650, 12,
            [10, 17, 49, 51, 55, 57, 64, 65, 66, 67, 68, 69]),
        new(3, 6_553, 14_663, 10,
            [9, 16, 25, 30, 32, 37, 52, 58, 59, 60]),
        new(4, 50_000, 14_674, 11,
            [8, 18, 22, 27, 30, 34, 36, 40, 54, 61, 70])
    ];
    /// <summary>
    /// Snake-case indented output is what SerializeCanonical normalises into its canonical text
    /// form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static IReadOnlyList<ArenaWildernessSelectorBucketV01> SelectorBuckets => Buckets;

    /// <summary>
    /// The result depends only on the seed and the normalised context. Each of the 4096 cells is
    /// filled in row-major order, index = y * 64 + x, by exactly two RNG draws, so the final State
    /// and DrawCount of 8192 are reproducible for a given seed.
    /// </summary>
    public static ArenaWildernessTemplateGridV01 GenerateTemplateGrid(
        uint seed,
        string settlementBaseMifContext)
    {
        var rng = new SourceRng(seed);
        var templateIds = new int[TemplateGridCellCount];
        var bucketCounts = new int[Buckets.Length];
        for (var cell = 0; cell < templateIds.Length; cell++)
        {
            // The bucket index is recorded before masking, so bucket counts describe raw draws,
            // while the final template counts are taken after the mask and forced blocks.
            var (templateId, bucket) = NextTemplate(rng);
            templateIds[cell] = templateId;
            bucketCounts[bucket]++;
        }

        var context = NormalizeContext(settlementBaseMifContext);
        var mask = ResolveWallMask(context);
        // The mask must run before the forced templates; otherwise a masked quadrant would
        // overwrite the central blocks with template 56.
        var forcedWallReplacementCount = ApplyWallMask(templateIds, mask);
        foreach (var forced in ForcedCentralTemplates)
        {
            templateIds[forced.BlockY * TemplateGridWidth + forced.BlockX] =
                forced.TemplateId;
        }

        var grid = new ArenaWildernessTemplateGridV01(
            GridSchema,
            "PASS",
            GeneratorId,
            TemplateGridWidth,
            TemplateGridHeight,
            seed,
            rng.State,
            rng.DrawCount,
            context,
            mask,
            forcedWallReplacementCount,
            WallFillTemplateId,
            HashBytes([.. templateIds.Select(value => checked((byte)value))]),
            templateIds,
            [.. bucketCounts.Select((count, index) =>
                new ArenaWildernessBucketSelectionCountV01(index, count))],
            [.. templateIds.GroupBy(value => value).OrderBy(group => group.Key)
                .Select(group => new ArenaWildernessTemplateSelectionCountV01(
                    group.Key, group.Count()))],
            [.. ForcedCentralTemplates.Select(value =>
                new ArenaWildernessForcedTemplateV01(
                    value.BlockX,
                    value.BlockY,
                    value.TemplateId,
                    value.SourceAuthority))],
            SourceAuthority);
        // The grid is rejected rather than returned if any structural invariant, such as an id
        // outside 1..70 or a forced block mismatch, does not hold.
        ValidateGrid(grid);
        return grid;
    }

    /// <summary>
    /// The steps run in this order: argument checks, request validation, base hash and blankness
    /// check, grid generation, decoding of all templates, composition, then manifest building and
    /// validation. Any failure throws before a result is produced.
    /// </summary>
    public static ArenaWildernessCompositeResultV01 Compose(
        string arenaDirectory,
        ArenaWildernessCompositionRequestV01 request)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory))
        {
            throw new ArgumentException(
                "Arena directory is required.", nameof(arenaDirectory));
        }
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        // The request is validated before the directory is opened. A bad window or hash format
        // therefore fails without any file being read.
        ValidateRequest(request);

        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        var baseBlob = provider.ReadAllBytes(request.BaseMifName);
        RequireHash(baseBlob, request.BaseMifSha256, request.BaseMifName);
        var metadata = MifParser.Parse(request.BaseMifName, baseBlob.Bytes);
        var baseGrids = MifLayerGridExtractor.Extract(baseBlob.Bytes).ToArray();
        var baseTags = baseGrids.Select(value => value.LayerTag)
            .OrderBy(value => value, StringComparer.Ordinal);
        // The base must be exactly one parsed level with three 128x128 layers tagged FLOR, MAP1
        // and MAP2, compared after ordinal sorting so order is ignored. Every one of its 16,384
        // words per layer must be zero. Its contents are only checked and never copied.
        if (metadata.Errors.Count != 0 || metadata.ParsedLevelCount != 1
            || baseGrids.Length != 3
            || !baseTags.SequenceEqual(RequiredLayerTags.OrderBy(
                value => value, StringComparer.Ordinal))
            || baseGrids.Any(value => value.Width != WindowWidth
                || value.Height != WindowHeight || value.WordCount != 16_384
                || value.Words.Any(word => word != 0)))
        {
            throw new InvalidDataException(
                "WILD.MIF is not the exact blank 128x128 three-plane composition base.");
        }

        var grid = GenerateTemplateGrid(
            request.GeneratorSeed, request.SettlementBaseMifContext);
        var decoded = new Dictionary<int,
            (ArenaFileBlob Blob, ArenaWildernessRmdDecodeResultV01 Result)>();
        // All 70 templates are read and decoded even though only four are pasted, because the
        // manifest catalog and the supplemental sources must list all 70.
        for (var templateId = 1; templateId <= 70; templateId++)
        {
            var blob = provider.ReadAllBytes(
                $"WILD{templateId:D3}.RMD");
            var result = ArenaWildernessRmdCodecV01.Decode(blob);
            decoded.Add(templateId, (blob, result));
        }

        // Composite plane i corresponds to RequiredLayerTags[i] and is filled from decoded plane
        // i, following the FLOR, MAP1, MAP2 order in PlaneMapping.
        var composite = RequiredLayerTags.Select(_ => new int[16_384]).ToArray();
        var overlays = new List<ArenaWildernessWindowOverlayV01>();
        for (var quadrant = 0; quadrant < WindowQuadrants.Length; quadrant++)
        {
            // Quadrant bits select the block. With WindowBlockX = 31 and WindowBlockY = 31,
            // quadrants 0..3 read blocks (31,31), (32,31), (31,32) and (32,32), which are the
            // forced templates 1 to 4.
            var blockX = request.WindowBlockX + (quadrant & 1);
            var blockY = request.WindowBlockY + (quadrant >> 1);
            var templateId = grid.TemplateIds[blockY * TemplateGridWidth + blockX];
            var result = decoded[templateId].Result;
            var (targetX, targetY) = WindowQuadrants[quadrant];
            for (var plane = 0; plane < RequiredLayerTags.Length; plane++)
            {
                var sourceWords = result.Planes[plane].Words;
                var target = composite[plane];
                // Source row r starts at word r * 64 and lands at (targetY + r) * 128 + targetX.
                // For quadrant 3, row 0 starts at 64 * 128 + 64 = 8256.
                for (var row = 0; row < 64; row++)
                {
                    sourceWords.Skip(row * 64).Take(64).CopyTo(
                        target, (targetY + row) * WindowWidth + targetX);
                }
            }
            overlays.Add(new ArenaWildernessWindowOverlayV01(
                quadrant,
                blockX,
                blockY,
                targetX,
                targetY,
                templateId,
                result.SourceFilename,
                result.SourceSha256,
                "EXACT_64X64_WORD_PLANE_COPY_NO_ROTATION_NO_REFLECTION"));
        }

        // HashWords rejects any composite value outside 0..65535 here, before a layer is created.
        var layerGrids = RequiredLayerTags.Select((tag, planeIndex) =>
        {
            var words = composite[planeIndex];
            return new MifLayerGridMetadata(
                0, tag, WindowWidth, WindowHeight, words.Length,
                HashWords(words), words);
        }).ToArray();
        // Sorting by template id keeps the source list and the catalog in the same 001..070 order
        // that ValidateManifest and HashCatalog depend on.
        var supplementalSources = decoded.OrderBy(value => value.Key).Select(value =>
            new ArenaPreparedMapSupplementalSourceV01(
                value.Value.Result.SourceFilename,
                "WILDERNESS_RMD_TEMPLATE_CATALOG",
                value.Value.Result.SourceSha256,
                value.Value.Blob)).ToArray();
        var catalog = decoded.OrderBy(value => value.Key)
            .Select(value => new ArenaWildernessRmdCatalogEntryV01(
                value.Key,
                value.Value.Result.SourceFilename,
                value.Value.Result.SourceSha256,
                value.Value.Result.SourceByteCount,
                value.Value.Result.Encoding,
                value.Value.Result.ConsumedByteCount,
                value.Value.Result.TrailingByteCount,
                value.Value.Result.TrailingBytesSha256,
                value.Value.Result.Planes.Select(plane => plane.DecodedSha256)
                    .ToArray())).ToArray();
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
            layerGrids.Select(value => new ArenaWildernessCompositeLayerSummaryV01(
                value.LayerTag, value.Width, value.Height, value.WordCount,
                value.DecodedSha256)).ToArray(),
            new[]
            {
                new ArenaSettlementSourceAuthorityV01("GLOBAL.BSA#WILD.MIF",
                    request.BaseMifSha256.ToLowerInvariant(), BaseMifDisposition),
                new ArenaSettlementSourceAuthorityV01("GLOBAL.BSA#WILD001.RMD..WILD070.RMD",
                    HashCatalog(catalog), "ACD.UNPACKED.EXE:317B:0189_RAW_IDS_001_004;"
                    + "3294:0CBD_SIGNED_WORD_RLE"),
                new ArenaSettlementSourceAuthorityV01("ACD.UNPACKED.EXE",
                    ArenaExecutableSha256, SourceAuthority)
            });
        // The returned import reuses the same layerGrids and supplementalSources arrays that were
        // just validated.
        ValidateManifest(request, manifest, layerGrids, supplementalSources);
        return new ArenaWildernessCompositeResultV01(
            manifest,
            new ArenaPreparedMapImportV01(
                CompilerId,
                SourceAuthority,
                layerGrids,
                supplementalSources));
    }

    /// <summary>
    /// Replacing CRLF with LF and appending one newline makes the serialized text identical across
    /// platforms, so hashes of the JSON can be compared.
    /// </summary>
    public static string SerializeCanonical<T>(T value) =>
        JsonSerializer.Serialize(value, JsonOptions)
            .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

    /// <summary>
    /// Example: selector 30000 is not below 26214, so it drops to 3786, which is below 16384 and
    /// selects bucket 1. A second draw then picks the position within that bucket.
    /// </summary>
    private static (int TemplateId, int BucketIndex) NextTemplate(SourceRng rng)
    {
        var selector = rng.NextUInt16();
        ArenaWildernessSelectorBucketV01? bucket = null;
        foreach (var candidate in Buckets)
        {
            if (selector < candidate.UnsignedThreshold)
            {
                bucket = candidate;
                break;
            }
            // The subtraction only runs when the selector is at least the threshold, so the result
            // never wraps.
            selector = unchecked((ushort)(selector - candidate.UnsignedThreshold));
        }
        // With the current thresholds, a selector that reaches bucket 4 is below 65536 - 58981 =
        // 6555, which is under 50000. The last bucket therefore always matches, and this throw can
        // only fire if the table changes.
        if (bucket is null)
        {
            throw new InvalidDataException(
                "Wilderness weighted selector exhausted its source threshold table.");
        }
        // Only the low 8 bits of the second draw are kept, giving 0..255, and the remainder modulo
        // PoolCount indexes into TemplateIds.
        var offset = (byte)rng.NextUInt16();
        return (bucket.TemplateIds[offset % bucket.PoolCount], bucket.BucketIndex);
    }

    /// <summary>
    /// A multiply-only 32-bit generator that returns bits 16..31 of the new state. For example,
    /// seed 1 becomes 7,143,469, and 7,143,469 &gt;&gt; 16 = 109.
    /// </summary>
    private sealed class SourceRng(uint seed)
    {
        public uint State { get; private set; } = seed;
        public int DrawCount { get; private set; }

        public ushort NextUInt16()
        {
            State = unchecked(State * RngMultiplier);
            DrawCount++;
            return unchecked((ushort)(State >> 16));
        }
    }

    /// <summary>
    /// Bit q of the mask selects a 32x32 quadrant: bit 0 covers x 0-31 and y 0-31, bit 1 covers x
    /// 32-63, bit 2 covers y 32-63, and bit 3 covers both. Each set bit adds 1024 to the returned
    /// count, even when a cell already held 56.
    /// </summary>
    private static int ApplyWallMask(int[] templateIds, int mask)
    {
        var replaced = 0;
        for (var quadrant = 0; quadrant < 4; quadrant++)
        {
            if ((mask & (1 << quadrant)) == 0)
            {
                continue;
            }
            var startX = (quadrant & 1) * 32;
            var startY = (quadrant >> 1) * 32;
            for (var y = startY; y < startY + 32; y++)
            {
                for (var x = startX; x < startX + 32; x++)
                {
                    templateIds[y * TemplateGridWidth + x] = WallFillTemplateId;
                    replaced++;
                }
            }
        }
        return replaced;
    }

    /// <summary>
    /// The context must already be normalised by NormalizeContext. Unknown names, including "NONE",
    /// produce mask 0, which leaves the grid untouched.
    /// </summary>
    private static int ResolveWallMask(string context) => context switch
    {
        "CITYW1.MIF" => 0b0100,
        "CITYW2.MIF" => 0b0100,
        "CITYW3.MIF" => 0b0010,
        "TOWNW1.MIF" => 0b1000,
        "TOWNW2.MIF" => 0b0001,
        "VILLAGW1.MIF" => 0b0100,
        "VILLAGW2.MIF" => 0b0010,
        _ => 0
    };

    /// <summary>
    /// Null or whitespace becomes "NONE". Otherwise any directory part is dropped, the name is
    /// uppercased, and ".MIF" is added if missing, so "data/townw2" becomes "TOWNW2.MIF".
    /// </summary>
    private static string NormalizeContext(string context)
    {
        if (string.IsNullOrWhiteSpace(context))
        {
            return "NONE";
        }
        var normalized = Path.GetFileName(context).ToUpperInvariant();
        return normalized.EndsWith(".MIF", StringComparison.Ordinal)
            ? normalized : normalized + ".MIF";
    }

    /// <summary>
    /// Window coordinates must stay in 0..62 so that the +1 neighbour block still lies inside the
    /// 64-wide grid. The hash must be 64 hex digits in either case.
    /// </summary>
    private static void ValidateRequest(ArenaWildernessCompositionRequestV01 request)
    {
        if (request.Schema != RequestSchema
            || string.IsNullOrWhiteSpace(request.MapId)
            || string.IsNullOrWhiteSpace(request.LocationId)
            || !string.Equals(request.BaseMifName, "WILD.MIF",
                StringComparison.OrdinalIgnoreCase)
            || request.BaseMifSha256.Length != 64
            || !request.BaseMifSha256.All(Uri.IsHexDigit)
            || request.WindowBlockX is < 0 or >= 63
            || request.WindowBlockY is < 0 or >= 63)
        {
            throw new InvalidDataException("Wilderness composition request is invalid.");
        }
    }

    /// <summary>
    /// Besides checking identity fields, this requires 8192 RNG draws, every id in 1..70, both
    /// count tables summing to 4096, and each forced block still holding its template.
    /// </summary>
    private static void ValidateGrid(ArenaWildernessTemplateGridV01 grid)
    {
        if (grid.Schema != GridSchema
            || grid.Result != "PASS"
            || grid.GeneratorId != GeneratorId
            || grid.Width != TemplateGridWidth
            || grid.Height != TemplateGridHeight
            || grid.TemplateIds.Count != TemplateGridCellCount
            || grid.RngDrawCount != TemplateGridCellCount * 2
            || grid.TemplateIds.Any(value => value is < 1 or > 70)
            || grid.BucketSelectionCounts.Sum(value => value.SelectionCount)
                != TemplateGridCellCount
            || grid.FinalTemplateCounts.Sum(value => value.SelectionCount)
                != TemplateGridCellCount
            || grid.ForcedTemplates.Any(value =>
                grid.TemplateIds[value.BlockY * TemplateGridWidth + value.BlockX]
                    != value.TemplateId))
        {
            throw new InvalidDataException("Wilderness template grid failed validation.");
        }
    }

    /// <summary>
    /// Each of the four overlays must name the template that the grid actually holds at its source
    /// block. The catalog must list ids 1..70 in exact order.
    /// </summary>
    private static void ValidateManifest(
        ArenaWildernessCompositionRequestV01 request,
        ArenaWildernessCompositeManifestV01 manifest,
        IReadOnlyList<MifLayerGridMetadata> grids,
        IReadOnlyList<ArenaPreparedMapSupplementalSourceV01> sources)
    {
        if (manifest.Schema != ManifestSchema
            || manifest.Result != "PASS"
            || manifest.CompilerId != CompilerId
            || manifest.MapId != request.MapId
            || manifest.LocationId != request.LocationId
            || manifest.TemplateCatalog.Count != 70
            || !manifest.TemplateCatalog.Select(value => value.TemplateId)
                .SequenceEqual(Enumerable.Range(1, 70))
            || sources.Count != 70
            || manifest.Overlays.Count != 4
            || grids.Count != 3
            || grids.Any(value => value.Width != WindowWidth || value.Height != WindowHeight)
            || manifest.Overlays.Any(value => value.TemplateId
                != manifest.TemplateGrid.TemplateIds[
                    value.SourceBlockY * TemplateGridWidth + value.SourceBlockX]))
        {
            throw new InvalidDataException(
                "Wilderness composite manifest failed validation.");
        }
    }

    /// <summary>
    /// The comparison ignores case, so a request hash in uppercase hex still matches the lowercase
    /// digest.
    /// </summary>
    private static void RequireHash(
        ArenaFileBlob blob, string expectedSha256, string sourceName)
    {
        var actual = Hashing.Sha256Hex(blob.Bytes);
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Wilderness source hash mismatch for {sourceName}: expected "
                + $"{expectedSha256}, got {actual}.");
        }
    }

    /// <summary>
    /// Each catalog entry becomes a line of the form "001:sha:plane0:plane1:plane2". Lines are
    /// joined with '\n' plus a final '\n', and the UTF-8 bytes are hashed.
    /// </summary>
    private static string HashCatalog(
        IReadOnlyList<ArenaWildernessRmdCatalogEntryV01> catalog) =>
        HashBytes(Encoding.UTF8.GetBytes(string.Join(
            '\n',
            catalog.Select(value =>
                $"{value.TemplateId:D3}:{value.SourceSha256}:"
                + $"{string.Join(':', value.PlaneSha256)}")) + '\n'));

    /// <summary>
    /// Each word is written as two little-endian bytes, so a 16,384-word plane hashes 32,768 bytes.
    /// </summary>
    private static string HashWords(IReadOnlyList<int> words)
    {
        var bytes = new byte[checked(words.Count * sizeof(ushort))];
        for (var index = 0; index < words.Count; index++)
        {
            // The cast to uint makes negative values very large, so they are rejected along with
            // values above 65535.
            if ((uint)words[index] > ushort.MaxValue)
            {
                throw new InvalidDataException("Wilderness composite contains a non-word value.");
            }
            BinaryPrimitives.WriteUInt16LittleEndian(
                bytes.AsSpan(index * sizeof(ushort), sizeof(ushort)),
                unchecked((ushort)words[index]));
        }
        return HashBytes(bytes);
    }

    /// <summary>
    /// Lowercasing keeps hash text consistent wherever hashes are compared as strings.
    /// </summary>
    private static string HashBytes(byte[] bytes) =>
        Hashing.Sha256Hex(bytes).ToLowerInvariant();
}

/// <summary>
/// Provides the streaming CopyTo that Compose uses to place a Skip/Take row into the composite
/// array.
/// </summary>
internal static class ArenaWildernessArrayCopyExtensionsV01
{
    /// <summary>
    /// Values are written one after another from destinationIndex. Array bounds checking throws if
    /// the source runs past the end of the destination.
    /// </summary>
    public static void CopyTo<T>(
        this IEnumerable<T> source, T[] destination, int destinationIndex)
    {
        foreach (var value in source)
        {
            destination[destinationIndex++] = value;
        }
    }
}
