/*
 * Builds one settlement's exterior map from a base MIF by pasting fixed 20x20 detail templates
 * into its FLOR, MAP1 and MAP2 layers, then rewriting the palace facade cards on MAP1, and returns
 * a validated manifest plus a prepared map import. Compose checks the plan and the SHA-256 of
 * every source file before parsing it. It then walks the macro cells in CellIndex order, loading
 * each named template once and overwriting its region of copied base layers. After all overlays
 * are written, PreparePalaceAndGateMap1 edits the composited MAP1 in place. Layer hashes, the
 * manifest and ValidateManifest all run on those final words. Every check failure throws, so no
 * partial result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public static class ArenaSettlementMapCompositorV01
{
    public const string CompilerId = "ARENA_SETTLEMENT_MAP_COMPOSITOR_V04";
    public const string ManifestSchema = "ARENA_SETTLEMENT_COMPOSITE_MANIFEST_V02";
    /// <summary>
    /// Side length in words of every pasted detail region. Macro cell (MacroX, MacroY) lands at
    /// origin plus 20 times each index, so origin X 10 with MacroX 2 gives destination X 50.
    /// </summary>
    public const int DetailExtent = 20;
    public const string CopyAuthority = "ACD.UNPACKED.EXE:FUN_2194_0292_03A2_04DD_051A_0542";
    /// <summary>
    /// Detail templates may be one row taller than the copied region. With DetailExtent 20,
    /// MaximumDetailSourceHeight is 21, and any 21st row is never read.
    /// </summary>
    public const int MaximumIgnoredTrailingSourceRows = 1;
    public const string FixedDetailCopyDisposition = "EXACT_FIXED_20X20_SOURCE_TRAILING_ROWS_NOT_CONSUMED";
    public const string BaseMap1PostprocessDisposition = "SOURCE_EXACT_FUN_2194_05A9_PALACE_ONLY_PGATE_SOURCE_WORDS_PRESERVED";
    public const string PalaceGatePreparationAuthority = "ACD.UNPACKED.EXE:FUN_2194_05A9;MAP1_EDGE_RENDER_FUN_1000_CC63";
    /// <summary>
    /// Joins the copy and palace/gate authorities with a semicolon. The result is the authority
    /// string handed to the prepared import.
    /// </summary>
    public const string CompositeAuthority = CopyAuthority + ";" + PalaceGatePreparationAuthority;
    public const string FloorRuntimeOffsetDisposition = "NORMALIZED_TEXTURE_IDS_EXCLUDE_RUNTIME_DAT_902E_BANK_OFFSET";
    /// <summary>
    /// This order drives the per-layer copy loop, the order of the output layers and the order of
    /// the manifest layer summaries.
    /// </summary>
    private static readonly string[] RequiredLayerTags = ["FLOR", "MAP1", "MAP2"];
    /// <summary>
    /// The side labels are tied to edge coordinates exactly as ResolvePalaceSide assigns them: y 0,
    /// y max, x 0 and x max in that order.
    /// </summary>
    private const string NorthSide = "NORTH_Y0";
    private const string SouthSide = "SOUTH_YMAX";
    private const string EastSide = "EAST_X0";
    private const string WestSide = "WEST_XMAX";
    /// <summary>
    /// Gate search distances run from 1 through 7 cells inward from the palace pair.
    /// </summary>
    private const int MaximumGateDistanceExclusive = 8;
    private const int MaximumDetailSourceHeight = DetailExtent + MaximumIgnoredTrailingSourceRows;

    public static ArenaSettlementCompositeResultV01 Compose(string arenaDirectory, ArenaSettlementLocationPlanV01 plan)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory))
        {
            throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        }
        if (plan is null)
        {
            throw new ArgumentNullException(nameof(plan));
        }
        // The plan is checked before any file is opened, so a malformed plan never triggers I/O.
        ValidatePlan(plan);
        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        var baseBlob = provider.ReadAllBytes(plan.BaseMifName);
        // The hash is checked before parsing, so the parser only sees bytes that match the plan.
        RequireHash(baseBlob, plan.BaseMifSha256, plan.BaseMifName);
        var baseMif = MifParser.Parse(plan.BaseMifName, baseBlob.Bytes);
        // The base map is not held to the 20-wide detail shape, but it must still hold exactly the
        // three required layers.
        var baseGrids = RequireLayerSet(baseMif, baseBlob, requireDetailExtent: false);
        var width = baseGrids["FLOR"].Width;
        var height = baseGrids["FLOR"].Height;
        // All three base layers must share one size, and that size must equal the MHDR header's
        // MapWidth and MapHeight. Otherwise the row-major indexing below with a single width
        // stride would be wrong.
        if (baseGrids.Values.Any(value => value.Width != width || value.Height != height)
            || width != baseMif.Header.MapWidth || height != baseMif.Header.MapHeight)
        {
            throw new InvalidDataException("Settlement base layer extents disagree with MHDR: " + plan.BaseMifName + ".");
        }
        // The whole macro grid must fit inside the base. For example, origin X 8 with
        // MacroDimension 3 needs width of at least 8 + 60 = 68.
        if (plan.ExteriorOriginX + plan.MacroDimension * DetailExtent > width
            || plan.ExteriorOriginY + plan.MacroDimension * DetailExtent > height)
        {
            throw new InvalidDataException("Settlement macro grid exceeds the base logical extent: " + plan.MapId + ".");
        }
        // ToArray makes fresh arrays, so overlays and the MAP1 rewrite change these copies and
        // leave the parsed base grids as they were.
        var compositeWords = RequiredLayerTags.ToDictionary(
            tag => tag,
            tag => baseGrids[tag].Words.ToArray(),
            StringComparer.Ordinal);
        // The cache is keyed case-insensitively, so bindings that differ only in the letter case
        // of the file name share one loaded template.
        var detailSources = new Dictionary<string, DetailTemplate>(StringComparer.OrdinalIgnoreCase);
        var overlays = new List<ArenaSettlementCompositeOverlayV01>();
        var substitutedCueCount = 0;
        // CellIndex order fixes the order of the manifest's overlay list. If two cells ever map to
        // the same destination, the later cell's words win.
        foreach (var binding in plan.MacroCells.OrderBy(value => value.CellIndex))
        {
            // Category 1 cells keep the base content untouched. They are counted as reserved cells
            // in the manifest instead of as overlays.
            if (binding.CategoryId == 1)
            {
                continue;
            }
            if (!detailSources.TryGetValue(binding.SourceTemplateMifName, out var detail))
            {
                var blob = provider.ReadAllBytes(binding.SourceTemplateMifName);
                RequireHash(blob, binding.SourceTemplateSha256, binding.SourceTemplateMifName);
                var mif = MifParser.Parse(binding.SourceTemplateMifName, blob.Bytes);
                var grids = RequireLayerSet(mif, blob, requireDetailExtent: true);
                detail = new DetailTemplate(blob, mif, grids);
                detailSources.Add(binding.SourceTemplateMifName, detail);
            }
            // A cached template is re-hashed against each binding's own expected hash. Two
            // bindings that name the same file with different hashes therefore fail here rather
            // than silently sharing bytes.
            if (!string.Equals(Hashing.Sha256Hex(detail.Blob.Bytes), binding.SourceTemplateSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Settlement cell source identity changed: " + binding.StableInstanceId + ".");
            }
            var destinationX = plan.ExteriorOriginX + binding.MacroX * DetailExtent;
            var destinationY = plan.ExteriorOriginY + binding.MacroY * DetailExtent;
            var overlaySubstitutions = 0;
            foreach (var tag in RequiredLayerTags)
            {
                var source = detail.Grids[tag];
                var destination = compositeWords[tag];
                // Only the first 20 rows are copied. Source width is held to exactly 20, so y *
                // Width + x walks the region row by row.
                for (var y = 0; y < DetailExtent; y++)
                {
                    for (var x = 0; x < DetailExtent; x++)
                    {
                        var word = source.Words[y * source.Width + x];
                        // Only in FLOR, the words 0x0c00 and 0x0e00 are written as 0x0d00, and
                        // each replacement is counted per overlay. MAP1 and MAP2 words are copied
                        // unchanged.
                        if (tag == "FLOR"
                            && (word == 0x0c00
                                || word == 0x0e00))
                        {
                            word = 0x0d00;
                            overlaySubstitutions++;
                        }
                        // The destination uses the base width as its row stride. A cell at macro
                        // (1, 0) with origin (8, 4) therefore fills columns 28 to 47 of rows 4 to
                        // 23.
                        destination[(destinationY + y) * width + destinationX + x] = word;
                    }
                }
            }
            substitutedCueCount += overlaySubstitutions;
            // The ignored trailing row count is the FLOR source height minus 20, so it is either 0
            // or 1. ValidateManifest checks this again.
            overlays.Add(new ArenaSettlementCompositeOverlayV01(
                binding.StableInstanceId,
                binding.CellIndex,
                binding.MacroX,
                binding.MacroY,
                destinationX,
                destinationY,
                DetailExtent,
                DetailExtent,
                detail.Grids["FLOR"].Width,
                detail.Grids["FLOR"].Height,
                detail.Grids["FLOR"].Height - DetailExtent,
                binding.SourceTemplateMifName,
                binding.SourceTemplateRecordId,
                binding.SourceTemplateSha256,
                overlaySubstitutions,
                FixedDetailCopyDisposition));
        }
        // Runs after every overlay, so the palace pair and gate cells are searched in the
        // composited MAP1 rather than the base. It throws unless exactly one raw or prepared pair
        // and one gate pair are found.
        PreparePalaceAndGateMap1(compositeWords["MAP1"], width, height);
        // The layers are built only after the palace rewrite, so each layer hash covers the final
        // MAP1 words. The leading 0 is passed as a fixed literal.
        var layers = RequiredLayerTags.Select(tag =>
        {
            var words = compositeWords[tag];
            return new MifLayerGridMetadata(0, tag, width, height, words.Length, HashWords(words), words);
        }).ToArray();
        // Sources are sorted by ordinal key for a stable order. Names are upper-cased and hashes
        // lower-cased in the output.
        var supplementalSources = detailSources
            .OrderBy(value => value.Key, StringComparer.Ordinal)
            .Select(value => new ArenaPreparedMapSupplementalSourceV01(
                value.Key.ToUpperInvariant(),
                "SETTLEMENT_BUILDING_DETAIL_GEOMETRY_TEMPLATE",
                Hashing.Sha256Hex(value.Value.Blob.Bytes).ToLowerInvariant(),
                value.Value.Blob))
            .ToArray();
        // The reserved count repeats the category 1 test used to skip cells above. The last
        // authority entry hashes the serialized plan, which ties the manifest to the exact plan
        // content used.
        var manifest = new ArenaSettlementCompositeManifestV01(
            ManifestSchema,
            "PASS",
            CompilerId,
            plan.MapId,
            plan.LocationId,
            plan.BaseMifName,
            plan.BaseMifSha256,
            width,
            height,
            width,
            plan.ExteriorOriginX,
            plan.ExteriorOriginY,
            plan.ExteriorOriginByteOffset,
            plan.MacroDimension,
            plan.MacroCells.Count(value => value.CategoryId == 1),
            overlays.Count,
            detailSources.Count,
            substitutedCueCount,
            BaseMap1PostprocessDisposition,
            FloorRuntimeOffsetDisposition,
            overlays,
            layers.Select(value => new ArenaSettlementCompositeLayerSummaryV01(
                value.LayerTag,
                value.Width,
                value.Height,
                value.WordCount,
                value.DecodedSha256)).ToArray(),
            [
                new ArenaSettlementSourceAuthorityV01("GLOBAL.BSA#" + plan.BaseMifName, plan.BaseMifSha256, "BASE_LAYER_SOURCE"),
                new ArenaSettlementSourceAuthorityV01("ACD.UNPACKED.EXE", "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3", CopyAuthority),
                new ArenaSettlementSourceAuthorityV01("ACD.UNPACKED.EXE", "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3", PalaceGatePreparationAuthority),
                new ArenaSettlementSourceAuthorityV01("SETTLEMENT_LOCATION_PLAN", Hashing.Sha256Hex(Encoding.UTF8.GetBytes(
                    ArenaWorldMapSourceCatalogBuilderV01.Serialize(plan))).ToLowerInvariant(), "ORIGIN_CATEGORY_AND_TEMPLATE_BINDING"),
            ]);
        // This is the final consistency gate. The result is constructed only if the manifest
        // counts and overlay bounds agree with the plan.
        ValidateManifest(plan, manifest, layers, supplementalSources);
        return new ArenaSettlementCompositeResultV01(
            manifest,
            new ArenaPreparedMapImportV01(
                CompilerId,
                CompositeAuthority,
                layers,
                supplementalSources));
    }

    /// <summary>
    /// Keeps the raw blob, which is re-hashed per binding and exported as a supplemental source,
    /// together with the parsed metadata and the grids keyed by layer tag.
    /// </summary>
    private sealed record DetailTemplate(
        ArenaFileBlob Blob,
        MifMetadata Metadata,
        IReadOnlyDictionary<string, MifLayerGridMetadata> Grids);

    /// <summary>
    /// Rewrites the palace pair in the caller's array and returns a summary. Calling it again on
    /// the output sees the prepared pair, verifies it and writes nothing, so repeat calls are
    /// accepted. It throws on bad dimensions, on anything other than a single pair of cards, on a
    /// pair that is not on one perimeter side, or on anything other than one gate pair.
    /// </summary>
    public static ArenaSettlementPalaceGatePreparationResultV01 PreparePalaceAndGateMap1(int[] map1Words, int width, int height)
    {
        if (map1Words is null)
        {
            throw new ArgumentNullException(nameof(map1Words));
        }
        // At least 3 by 3 is needed for a non-corner perimeter cell to exist. The checked multiply
        // throws OverflowException rather than wrapping.
        if (width < 3 || height < 3 || map1Words.Length != checked(width * height))
        {
            throw new InvalidDataException("Settlement MAP1 dimensions are invalid for palace/gate preparation.");
        }
        var rawPalace = new List<PalaceCell>();
        var preparedPalace = new List<PalaceCell>();
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var word = map1Words[y * width + x];
                // Raw cards are matched on the full low byte. Prepared cards are matched on the
                // low 6 bits, because the orientation bits 0x40 and 0x80 sit above them. For
                // example, 0xa5b5 masks to 53.
                var textureCode = word & 0xff;
                var maskedTextureCode = word & 0x3f;
                if ((word & 0xf000) == 0x9000
                    && (textureCode == 52 || textureCode == 53))
                {
                    rawPalace.Add(new PalaceCell(x, y, word));
                }
                else if ((word & 0xff00) == 0xa500
                    && (maskedTextureCode == 52 || maskedTextureCode == 53))
                {
                    preparedPalace.Add(new PalaceCell(x, y, word));
                }
            }
        }
        bool alreadyPrepared;
        List<PalaceCell> palace;
        // Exactly two cards must be found, all in one form. A mix of raw and prepared cards, a
        // single card or three cards all throw.
        if (rawPalace.Count == 2 && preparedPalace.Count == 0)
        {
            alreadyPrepared = false;
            palace = rawPalace;
        }
        else if (rawPalace.Count == 0 && preparedPalace.Count == 2)
        {
            alreadyPrepared = true;
            palace = preparedPalace;
        }
        else
        {
            throw new InvalidDataException(
                $"Settlement MAP1 must own exactly one raw or prepared two-card palace pair; raw={rawPalace.Count}, prepared={preparedPalace.Count}.");
        }
        var side = ResolveCommonPalaceSide(palace, width, height);
        var orientation = ResolveSideOrientation(side);
        // North and west facades swap 52 and 53 with XOR 1. A raw 0x9034 on the north edge
        // therefore becomes 0xa500 | 0x80 | 53 = 0xa5b5.
        var swapPairTexture = side is NorthSide or WestSide;
        // Sorting lets the comparison ignore which card was found first in the scan.
        var expectedTextures = new[] { 52, 53 }
            .Select(textureCode => 0xa500 | orientation | (swapPairTexture ? textureCode ^ 1 : textureCode))
            .OrderBy(value => value)
            .ToArray();
        // The masked codes must be exactly one 52 and one 53, which rejects a pair of two
        // identical cards.
        if (!palace.Select(value => value.Word & 0x3f).OrderBy(value => value).SequenceEqual([52, 53]))
        {
            throw new InvalidDataException("Settlement palace pair does not preserve the exact TBK01PAL/TBK02PAL texture pair.");
        }
        // An already-prepared pair must equal, word for word, what the rewrite below would produce
        // for its side.
        if (alreadyPrepared
            && !palace.Select(value => value.Word).OrderBy(value => value).SequenceEqual(expectedTextures))
        {
            throw new InvalidDataException("Prepared settlement palace pair does not match its perimeter-facing source contract.");
        }
        var inward = ResolveInwardStep(side);
        var candidates = new List<(int Distance, int[] Cells)>();
        // Both cards are stepped the same distance inward. A card stepping outside the map clears
        // the list, so the length check rejects that distance.
        for (var distance = 1; distance < MaximumGateDistanceExclusive; distance++)
        {
            var cells = new List<int>();
            foreach (var cell in palace)
            {
                var gateX = cell.X + inward.X * distance;
                var gateY = cell.Y + inward.Y * distance;
                // The unsigned cast also treats negative coordinates as out of range.
                if ((uint)gateX >= (uint)width || (uint)gateY >= (uint)height)
                {
                    cells.Clear();
                    break;
                }
                cells.Add(gateY * width + gateX);
            }
            var array = cells.ToArray();
            if (array.Length == palace.Count && array.All(index => IsPalaceGateWord(map1Words[index])))
            {
                candidates.Add((distance, array));
            }
        }
        // Exactly one distance may hold a full gate pair. Finding none, or gates at several
        // distances, throws.
        if (candidates.Count != 1)
        {
            throw new InvalidDataException(
                $"Settlement palace must own exactly one aligned two-cell PGATE pair within the source search range; found {candidates.Count}.");
        }
        var rewrittenCells = 0;
        // Cards are rewritten only from the raw form, so the rewritten count is either 2 or 0.
        if (!alreadyPrepared)
        {
            foreach (var cell in palace)
            {
                var textureCode = cell.Word & 0x3f;
                if (swapPairTexture)
                {
                    textureCode ^= 1;
                }
                map1Words[cell.Y * width + cell.X] = 0xa500 | orientation | textureCode;
                rewrittenCells++;
            }
        }
        var gateCandidate = candidates[0];
        return new ArenaSettlementPalaceGatePreparationResultV01(
            alreadyPrepared ? "PASS_ALREADY_PREPARED" : "PASS_PREPARED",
            side,
            palace.Count,
            rewrittenCells,
            gateCandidate.Cells.Length,
            0,
            gateCandidate.Distance);
    }

    /// <summary>
    /// Both cards must map to the same side and sit next to each other along it. On north or south
    /// they share Y and their X values differ by 1; on east or west it is the reverse.
    /// </summary>
    private static string ResolveCommonPalaceSide(IReadOnlyList<PalaceCell> palace, int width, int height)
    {
        var sides = palace
            .Select(value => ResolvePalaceSide(value.X, value.Y, width, height))
            .ToArray();
        if (sides.Distinct(StringComparer.Ordinal).Count() != 1)
        {
            throw new InvalidDataException("Settlement palace cards do not share one perimeter side.");
        }
        var side = sides[0];
        var horizontal = side is NorthSide or SouthSide;
        var contiguous = horizontal
            ? palace.Max(value => value.X) - palace.Min(value => value.X) == 1
                && palace.Select(value => value.Y).Distinct().Count() == 1
            : palace.Max(value => value.Y) - palace.Min(value => value.Y) == 1
                && palace.Select(value => value.X).Distinct().Count() == 1;
        if (!contiguous)
        {
            throw new InvalidDataException("Settlement palace cards are not one adjacent two-card perimeter facade.");
        }
        return side;
    }

    /// <summary>
    /// Counts how many edges the cell touches. A corner such as (0, 0) scores 2 and an interior
    /// cell scores 0, and both throw.
    /// </summary>
    private static string ResolvePalaceSide(int x, int y, int width, int height)
    {
        var perimeterSideCount =
            (x == 0 ? 1 : 0)
            + (x == width - 1 ? 1 : 0)
            + (y == 0 ? 1 : 0)
            + (y == height - 1 ? 1 : 0);
        if (perimeterSideCount != 1)
        {
            throw new InvalidDataException("Settlement palace card must own exactly one non-corner perimeter side.");
        }
        if (y == 0)
        {
            return NorthSide;
        }
        if (y == height - 1)
        {
            return SouthSide;
        }
        // Only x 0 or x max remain at this point, because the count above was exactly 1 and
        // neither y edge matched.
        return x == 0 ? EastSide : WestSide;
    }

    /// <summary>
    /// Values occupy bits 6 and 7, the bits the 0x3f mask removes when texture codes are compared.
    /// </summary>
    private static int ResolveSideOrientation(string side)
    {
        return side switch
        {
            NorthSide => 0x0080,
            SouthSide => 0x0000,
            EastSide => 0x0040,
            WestSide => 0x00c0,
            _ => throw new InvalidDataException("Unsupported settlement palace side: " + side + "."),
        };
    }

    /// <summary>
    /// Each step points from the edge into the map. A card at y 0 searches y 1, 2 and so on.
    /// </summary>
    private static (int X, int Y) ResolveInwardStep(string side)
    {
        return side switch
        {
            NorthSide => (0, 1),
            SouthSide => (0, -1),
            EastSide => (1, 0),
            WestSide => (-1, 0),
            _ => throw new InvalidDataException("Unsupported settlement palace side: " + side + "."),
        };
    }

    /// <summary>
    /// Only the top nibble and the low 6 bits are tested, so bits 8 to 11 and the orientation bits
    /// may hold any value.
    /// </summary>
    private static bool IsPalaceGateWord(int word)
    {
        return (word & 0xf000) == 0xa000 && (word & 0x3f) == 51;
    }
    private sealed record PalaceCell(int X, int Y, int Word);
    /// <summary>
    /// Replaces CRLF with LF and appends one final newline, so the text does not depend on the
    /// platform's line endings.
    /// </summary>
    public static string SerializeCanonical(ArenaSettlementCompositeManifestV01 manifest)
    {
        return JsonSerializer.Serialize(
            manifest,
            JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }
    /// <summary>
    /// Indented output with lower snake_case property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// The origin must equal the source pair bytes, and the byte offset must equal X * 2 + Y * 256:
    /// X 10 and Y 4 give 20 + 1024 = 1044. The cell count must be MacroDimension squared.
    /// </summary>
    private static void ValidatePlan(ArenaSettlementLocationPlanV01 plan)
    {
        if (plan.Schema != "ARENA_SETTLEMENT_LOCATION_PLAN_V03" ||
            plan.Result != "PASS" ||
            plan.CompilerId != "ARENA_SETTLEMENT_LOCATION_COMPILER_V03" ||
            plan.ExteriorGeometryPolicy != "SOURCE_BASE_PLUS_20X20_DETAIL_LAYER_COMPOSITION_EXACT" ||
            plan.ExteriorOriginX != plan.SourcePair.FirstByte ||
            plan.ExteriorOriginY != plan.SourcePair.SecondByte ||
            plan.ExteriorOriginByteOffset != plan.ExteriorOriginX * 2 + plan.ExteriorOriginY * 256 ||
            plan.MacroCells.Count != plan.MacroDimension * plan.MacroDimension)
        {
            throw new InvalidDataException("Settlement composition plan identity or origin is invalid.");
        }
    }

    /// <summary>
    /// Both base and detail maps must parse with no errors and exactly one level. Detail templates
    /// must also carry no locks, triggers or info references and no tags besides the three layers.
    /// Both must yield exactly FLOR, MAP1 and MAP2 grids.
    /// </summary>
    private static IReadOnlyDictionary<string, MifLayerGridMetadata> RequireLayerSet(
        MifMetadata mif,
        ArenaFileBlob blob,
        bool requireDetailExtent)
    {
        if (mif.Errors.Count != 0 || mif.ParsedLevelCount != 1 || mif.Levels.Count != 1)
        {
            throw new InvalidDataException("Settlement source MIF must contain exactly one valid level: " + mif.Filename + ".");
        }
        var interactions = MifInteractionExtractor.Extract(blob.Bytes);
        var parsedLevel = mif.Levels[0];
        if (requireDetailExtent)
        {
            if (interactions.Any(value => value.Locks.Count != 0 || value.Triggers.Count != 0) ||
                parsedLevel.InfoReferences.Count != 0 ||
                parsedLevel.Tags.Any(value => !RequiredLayerTags.Contains(value.Tag, StringComparer.Ordinal)))
            {
                throw new InvalidDataException(
                    "Settlement detail MIF contains unsupported non-layer semantics: " + mif.Filename + ".");
            }
        }
        var grids = MifLayerGridExtractor.Extract(blob.Bytes).ToArray();
        if (grids.Length != RequiredLayerTags.Length ||
            !grids.Select(value => value.LayerTag).OrderBy(value => value, StringComparer.Ordinal)
                .SequenceEqual(RequiredLayerTags.OrderBy(value => value, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("Settlement source MIF does not contain exactly FLOR, MAP1, and MAP2: " + mif.Filename + ".");
        }
        if (requireDetailExtent)
        {
            // Detail layers must be exactly 20 wide and 20 or 21 tall, and all three layers must
            // share one size.
            if (grids.Any(value => value.Width != DetailExtent || value.Height < DetailExtent || value.Height > MaximumDetailSourceHeight)
                || grids.Select(value => (value.Width, value.Height)).Distinct().Count() != 1)
            {
                throw new InvalidDataException(
                    $"Settlement detail MIF does not provide one exact 20x20 copy region with at most {MaximumIgnoredTrailingSourceRows} source trailing row: {mif.Filename}.");
            }
        }
        return grids.ToDictionary(value => value.LayerTag, StringComparer.Ordinal);
    }

    /// <summary>
    /// Expected overlays are the cells with category 2 or above. Reserved plus overlay counts must
    /// cover every cell, and every overlay must fit inside the manifest width and height.
    /// </summary>
    private static void ValidateManifest(
        ArenaSettlementLocationPlanV01 plan,
        ArenaSettlementCompositeManifestV01 manifest,
        IReadOnlyList<MifLayerGridMetadata> grids,
        IReadOnlyList<ArenaPreparedMapSupplementalSourceV01> supplementalSources)
    {
        var expectedOverlayCount = plan.MacroCells.Count(value => value.CategoryId >= 2);
        if (manifest.Schema != ManifestSchema || manifest.Result != "PASS" || manifest.CompilerId != CompilerId
            || manifest.MapId != plan.MapId || manifest.DetailOverlayCount != expectedOverlayCount
            || manifest.BaseMap1PostprocessDisposition != BaseMap1PostprocessDisposition
            || manifest.ReservedCellCount + manifest.DetailOverlayCount != plan.MacroCells.Count
            || manifest.UniqueDetailSourceCount != supplementalSources.Count
            || grids.Count != RequiredLayerTags.Length || manifest.Layers.Count != RequiredLayerTags.Length
            || manifest.Overlays.Count != expectedOverlayCount
            || manifest.Overlays.Any(value =>
                value.Width != DetailExtent || value.Height != DetailExtent || value.SourceLogicalWidth != DetailExtent
                || value.SourceLogicalHeight < DetailExtent || value.SourceLogicalHeight > MaximumDetailSourceHeight
                || value.IgnoredTrailingSourceRows != value.SourceLogicalHeight - DetailExtent
                || value.CopyDisposition != FixedDetailCopyDisposition
                || value.DestinationX < 0 || value.DestinationY < 0
                || value.DestinationX + value.Width > manifest.Width || value.DestinationY + value.Height > manifest.Height))
        {
            throw new InvalidDataException("Settlement composite manifest failed validation: " + plan.MapId + ".");
        }
    }

    private static void RequireHash(ArenaFileBlob blob, string expectedSha256, string sourceName)
    {
        var actual = Hashing.Sha256Hex(blob.Bytes);
        // The comparison ignores letter case, and the error message reports both the expected and
        // the actual hash.
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Settlement source hash mismatch for {sourceName}: expected {expectedSha256}, got {actual}.");
        }
    }

    /// <summary>
    /// Hashes each word as two little-endian bytes and drops any bits above 16. For example, 0x0d00
    /// becomes bytes 00 0d.
    /// </summary>
    private static string HashWords(IReadOnlyList<int> words)
    {
        var bytes = new byte[checked(words.Count * 2)];
        for (var index = 0; index < words.Count; index++)
        {
            var word = words[index];
            bytes[index * 2] = unchecked((byte)word);
            bytes[index * 2 + 1] = unchecked((byte)(word >> 8));
        }
        return Hashing.Sha256Hex(bytes);
    }
}
