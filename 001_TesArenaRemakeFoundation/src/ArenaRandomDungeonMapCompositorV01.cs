/*
 * Builds a multi-level random dungeon map from a blank 128x128 base record and a 32-level set of
 * 32x32 room templates, driven by a seeded multiplicative generator. GeneratePlan draws the level
 * count and a chain of connector selectors first. Compose verifies the three source files by
 * SHA-256 and shape, reruns GeneratePlan on the request's seed, then for each level reseeds from
 * the plan's saved state, tiles templates into blocks, stamps connectors and a border, crops the
 * active extent and finds an arrival cell. Levels are then linked by up and down transitions, and
 * the prepared import and manifest are both validated before they are returned.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation;

/// <summary>
/// All members are static and each call builds its own SourceRng, so a plan or composite depends
/// only on its arguments and the source file bytes.
/// </summary>
public static class ArenaRandomDungeonMapCompositorV01
{
    public const string RequestSchema = "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01";
    public const string PlanSchema = "ARENA_RANDOM_DUNGEON_GENERATOR_PLAN_V01";
    public const string ManifestSchema = "ARENA_RANDOM_DUNGEON_COMPOSITE_MANIFEST_V01";
    public const string CompilerId = "ARENA_RANDOM_DUNGEON_MAP_COMPOSITOR_V01";
    public const string GeneratorId = "ARENA_RANDOM_DUNGEON_GENERATOR_V01";
    public const string ArenaExecutableSha256 = "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const string LevelCountAuthority = "ACD.UNPACKED.EXE:3294:0ED4-0F10 plus 1000:6EEA-6F01";
    public const string CompositionAuthority = "ACD.UNPACKED.EXE:1000:28BC-2CC5";
    public const string ParserAuthority = "ACD.UNPACKED.EXE:1000:2A73-2CC5";
    public const string FourLevelOverrideAuthority = "ACD.UNPACKED.EXE:3294:0EE1-0F10:SPECIAL_SOURCE_COORDINATE_MATCH";
    /// <summary>
    /// Each draw multiplies the 32-bit state by this constant modulo 2^32 and returns the upper 16
    /// bits.
    /// </summary>
    public const uint RngMultiplier = 0x006D002D;
    /// <summary>
    /// Levels are assembled in 128x128 backing buffers, but only the top-left active extent (64x32
    /// or 64x64, two blocks wide and one or two high) is kept after cropping.
    /// </summary>
    public const int BackingExtent = 128;
    public const int TemplateExtent = 32;
    public const int TemplateLevelCount = 32;
    public const int WidthBlocks = 2;
    /// <summary>
    /// Written to every MAP1 cell of a fresh level buffer before the template blocks are copied
    /// over it.
    /// </summary>
    public const int BaseMap1Word = 0x0101;
    public const int BorderMap1Word = 0x7800;
    /// <summary>
    /// Stamped on the incoming connector cell of every level; the outgoing word is stamped on every
    /// level except the last.
    /// </summary>
    public const int IncomingConnectorWord = 0x1D1D;
    public const int OutgoingConnectorWord = 0x1C1C;
    public const string IncomingConnectorVisualAssetId = "STAIRUP.IMG";
    public const string OutgoingConnectorVisualAssetId = "STAIRDWN.IMG";

    /// <summary>
    /// Only the first two entries are used, compared in ordinal order against the sorted tags of
    /// the base record's grids.
    /// </summary>
    private static readonly string[] PreparedLayerTags = ["FLOR", "MAP1", "MAP2"];
    /// <summary>
    /// North, east, south, west; this order breaks ties between equally distant cells in
    /// FindNearestWalkable.
    /// </summary>
    private static readonly (int dx, int dy)[] CardinalSearchOrder = [(0, -1), (1, 0), (0, 1), (-1, 0)];
    /// <summary>
    /// Used by SerializeCanonical so manifests serialize with snake_case names and indentation.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Produces the level count and 2 * levelCount connector selections, stored as incoming and
    /// outgoing pairs per level, and validates them before returning.
    /// </summary>
    public static ArenaRandomDungeonGeneratorPlanV01 GeneratePlan(
        uint initialRngState,
        bool hasSecondBlockRow,
        bool forceFourLevels,
        string fourLevelOverrideAuthority)
    {
        // Runs before any draw, so a mismatched override flag and authority throws without
        // touching the generator.
        ValidateOverride(forceFourLevels, fourLevelOverrideAuthority);
        var rng = new SourceRng(initialRngState);
        ushort levelClassWord = rng.NextUInt16();
        // The first draw fixes the natural count at one or two levels; for example, a word of
        // 0x1235 is odd, giving 1 + 1 = 2 levels.
        int naturalLevels = 1 + levelClassWord % 2;
        // When forced to four, the level-class draw is still consumed, so the connector draws
        // start from the same state either way.
        int levelCount = forceFourLevels ? 4 : naturalLevels;
        // Captured after the level-class draw and before any connector draw; Compose derives every
        // level's template seed from this value, so connector rejections never shift template
        // choices.
        uint savedState = rng.State;
        int heightBlocks = hasSecondBlockRow ? 2 : 1;
        var selections = new List<ArenaRandomDungeonConnectorSelectionV01>(levelCount * 2);
        int rejected = 0;
        // The first level's incoming connector has no previous selector, so it is never rejected.
        selections.Add(SelectConnector(rng, 2, heightBlocks, selections.Count, "SOURCE_INITIAL", null, out int initialRejected));
        rejected += initialRejected;
        for (int level = 0; level < levelCount; level++)
        {
            int outgoingRejected;
            // Each outgoing connector must differ from the last entry, which is always this
            // level's incoming connector.
            var outgoing = SelectConnector(
                rng, 2, heightBlocks, selections.Count, "SOURCE_ADJACENT_DIFFERENT", selections[^1].Selector, out outgoingRejected);
            rejected += outgoingRejected;
            selections.Add(outgoing);
            // Between levels the outgoing selection is copied as the next level's incoming one
            // with no draws (start and end state equal), so stairs line up. With two levels the
            // list is: initial, out L0, copy, out L1.
            if (level != levelCount - 1)
            {
                selections.Add(new ArenaRandomDungeonConnectorSelectionV01(
                    selections.Count,
                    "SOURCE_DUPLICATED_BETWEEN_ADJACENT_LEVELS",
                    outgoing.Selector,
                    outgoing.X,
                    outgoing.Y,
                    0,
                    rng.State,
                    rng.State,
                    0));
            }
        }

        // The trace records both the saved composition state and the final state, the total draw
        // count and how many selections were rejected.
        ArenaRandomDungeonGeneratorTraceV01 trace = new(
            initialRngState, levelClassWord, naturalLevels, forceFourLevels, fourLevelOverrideAuthority,
            savedState, rng.State, rng.DrawCount, rejected, selections);
        // Active size is blocks times 32: 64x32 with one block row, 64x64 with two.
        var plan = new ArenaRandomDungeonGeneratorPlanV01(
            PlanSchema, "PASS", GeneratorId, WidthBlocks, heightBlocks,
            WidthBlocks * TemplateExtent, heightBlocks * TemplateExtent, levelCount, trace,
            $"{LevelCountAuthority};{CompositionAuthority}");
        ValidatePlan(plan);
        return plan;
    }

    public static ArenaRandomDungeonCompositeResultV01 Compose(
        string arenaDirectory,
        ArenaRandomDungeonCompositionRequestV01 request)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory)) throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);
        // The directory is resolved to a full path before files are opened through the provider.
        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        ArenaFileBlob baseMif = provider.ReadAllBytes(request.BaseMifName);
        ArenaFileBlob templateMif = provider.ReadAllBytes(request.TemplateMifName);
        ArenaFileBlob info = provider.ReadAllBytes(request.InfoName);
        // All three sources must match their request hashes before any parsing, so shape checks
        // only ever see the expected bytes.
        RequireHash(baseMif, request.BaseMifSha256, request.BaseMifName);
        RequireHash(templateMif, request.TemplateMifSha256, request.TemplateMifName);
        RequireHash(info, request.InfoSha256, request.InfoName);

        // The base record is checked for identity and shape only; the level buffers below are
        // built fresh rather than copied from its grids.
        MifMetadata baseMetadata = MifParser.Parse(request.BaseMifName, baseMif.Bytes);
        MifLayerGridMetadata[] baseGrids = MifLayerGridExtractor.Extract(baseMif.Bytes).ToArray();
        // Requires one parsed level at 128x128 and exactly two 128x128 grids tagged FLOR and MAP1.
        if (baseMetadata.Errors.Count != 0 || baseMetadata.ParsedLevelCount != 1 ||
            baseMetadata.Header.MapWidth != BackingExtent || baseMetadata.Header.MapHeight != BackingExtent ||
            baseGrids.Length != 2 ||
            !baseGrids.Select(value => value.LayerTag).OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(PreparedLayerTags.Take(2)) ||
            baseGrids.Any(value => value.Width != BackingExtent || value.Height != BackingExtent))
            throw new InvalidDataException("BLANK.MIF is not the exact 128x128 two-plane random-dungeon source record; MAP2 is initialized by the executable compositor.");

        MifMetadata templateMetadata = MifParser.Parse(request.TemplateMifName, templateMif.Bytes);
        MifLayerGridMetadata[] templateGrids = MifLayerGridExtractor.Extract(templateMif.Bytes).ToArray();
        MifInteractionMetadata[] templateInteractions = MifInteractionExtractor.Extract(templateMif.Bytes).ToArray();
        // Requires 32 levels, 64 grids of 32x32 each tagged FLOR or MAP1, one interaction record
        // per level without locks, and every level referencing the request's info file after
        // normalization.
        if (templateMetadata.Errors.Count != 0 || templateMetadata.ParsedLevelCount != TemplateLevelCount ||
            templateMetadata.Levels.Count != TemplateLevelCount || templateInteractions.Length != TemplateLevelCount ||
            templateGrids.Length != TemplateLevelCount * 2 ||
            templateGrids.Any(value => value.Width != TemplateExtent || value.Height != TemplateExtent ||
                value.LayerTag is not ("FLOR" or "MAP1")) ||
            templateMetadata.Levels.Any(value => value.InfoReferences.Count != 1 ||
                !string.Equals(NormalizeInfoName(value.InfoReferences[0]), NormalizeInfoName(request.InfoName), StringComparison.OrdinalIgnoreCase)) ||
            templateInteractions.Any(value => value.Locks.Count != 0))
            throw new InvalidDataException("RANDOM1.MIF does not match the exact 32-level FLOR/MAP1 room-template contract.");

        // Keyed by (level, tag); ToDictionary throws if any level has two grids with the same tag,
        // so each lookup below hits exactly one grid.
        var sourceLayers = templateGrids.ToDictionary(value => (value.LevelIndex, value.LayerTag));
        // The catalog lists every template's info name, decoded layer hashes and interaction
        // counts for the manifest.
        var templates = Enumerable.Range(0, TemplateLevelCount).Select(level =>
            new ArenaRandomDungeonTemplateLevelV01(
                level,
                NormalizeInfoName(templateMetadata.Levels[level].InfoReferences.Single()),
                sourceLayers[(level, "FLOR")].DecodedSha256.ToLowerInvariant(),
                sourceLayers[(level, "MAP1")].DecodedSha256.ToLowerInvariant(),
                templateInteractions[level].Targets.Count,
                templateInteractions[level].Triggers.Count,
                templateInteractions[level].Locks.Count)).ToArray();

        // The plan is regenerated from the request fields, so the same seed and flags always give
        // the same connectors and level count.
        ArenaRandomDungeonGeneratorPlanV01 plan = GeneratePlan(
            request.InitialRngState, request.HasSecondBlockRow, request.ForceFourLevels, request.FourLevelOverrideAuthority);
        var layers = new List<MifLayerGridMetadata>(plan.LevelCount * 3);
        var interactions = new List<MifInteractionMetadata>(plan.LevelCount);
        var levels = new List<ArenaRandomDungeonComposedLevelV01>(plan.LevelCount);
        var transitions = new List<ArenaPreparedTransitionV01>(Math.Max(0, (plan.LevelCount - 1) * 2));
        // Connector and arrival coordinates are kept per level so the transition pass can link
        // neighbouring levels after all levels are built.
        var incoming = new (int x, int y)[plan.LevelCount];
        var outgoing = new (int x, int y)[plan.LevelCount];
        var arrivals = new (int x, int y)[plan.LevelCount];

        for (int levelIndex = 0; levelIndex < plan.LevelCount; levelIndex++)
        {
            // FLOR and MAP2 start at zero; MAP2 gets no template data and is emitted all zero.
            var flor = new int[BackingExtent * BackingExtent];
            var map1 = new int[BackingExtent * BackingExtent];
            var map2 = new int[BackingExtent * BackingExtent];
            Array.Fill(map1, BaseMap1Word);
            // Each level gets its own seed: with a saved state of 0x1000, level 2 starts from
            // 0x1002.
            uint levelSavedState = plan.RngTrace.SavedCompositionRngState + (uint)levelIndex;
            var levelRng = new SourceRng(levelSavedState);
            // The low two bits pick one of four banks of eight templates, giving offsets 0, 8, 16
            // or 24.
            int templateOffset = (levelRng.NextUInt16() & 3) << 3;
            var blocks = new List<ArenaRandomDungeonBlockSelectionV01>(plan.WidthBlocks * plan.HeightBlocks);
            var targets = new List<MifTargetRecordMetadata>();
            var triggers = new List<MifTriggerRecordMetadata>();
            int allocation = 0;
            // Blocks are filled row by row, left to right, and allocation numbers them 0 to 3 in
            // that order.
            for (int blockY = 0; blockY < plan.HeightBlocks; blockY++)
            for (int blockX = 0; blockX < plan.WidthBlocks; blockX++)
            {
                uint savedState = levelRng.State;
                ushort jitterWord = levelRng.NextUInt16();
                // The low three bits pick a template within the bank; with offset 16 and a jitter
                // word ending in 5, template 21 is copied.
                int templateLevel = templateOffset + (jitterWord & 7);
                int destinationX = blockX * TemplateExtent;
                int destinationY = blockY * TemplateExtent;
                // Each template overwrites a full 32x32 area at its block origin, e.g. (32, 0) for
                // blockX 1 in row 0.
                CopyTemplate(sourceLayers[(templateLevel, "FLOR")].Words, flor, destinationX, destinationY);
                CopyTemplate(sourceLayers[(templateLevel, "MAP1")].Words, map1, destinationX, destinationY);
                var template = templateInteractions[templateLevel];
                // Target coordinates are shifted by the block origin so they point into the
                // composite map.
                foreach (var target in template.Targets)
                    targets.Add(new MifTargetRecordMetadata(target.X + destinationX, target.Y + destinationY));
                // Trigger records are carried over unchanged, without the block offset.
                triggers.AddRange(template.Triggers);
                blocks.Add(new ArenaRandomDungeonBlockSelectionV01(
                    levelIndex, allocation++, blockX, blockY, destinationX, destinationY,
                    templateOffset, templateLevel, jitterWord, savedState, levelRng.State,
                    template.Targets.Count, template.Triggers.Count));
            }

            // The plan stores selections as pairs, so index levelIndex * 2 is this level's
            // incoming and the next index its outgoing connector.
            var incomingSelection = plan.RngTrace.ConnectorSelections[levelIndex * 2];
            var outgoingSelection = plan.RngTrace.ConnectorSelections[levelIndex * 2 + 1];
            incoming[levelIndex] = (incomingSelection.X, incomingSelection.Y);
            outgoing[levelIndex] = (outgoingSelection.X, outgoingSelection.Y);
            map1[incomingSelection.Y * BackingExtent + incomingSelection.X] = IncomingConnectorWord;
            // The last level has no level below it, so its outgoing selection is never stamped.
            if (levelIndex != plan.LevelCount - 1)
                map1[outgoingSelection.Y * BackingExtent + outgoingSelection.X] = OutgoingConnectorWord;

            // The border goes on after the connectors; connector coordinates are 10 or 42, never
            // on the perimeter of a 32- or 64-cell extent, so no connector is overwritten.
            ApplyBorder(map1, plan.ActiveWidth, plan.ActiveHeight);
            // Cropping turns stride-128 buffers into width-by-height arrays; all later indexing
            // uses the active width as stride.
            var croppedFlor = Crop(flor, plan.ActiveWidth, plan.ActiveHeight);
            var croppedMap1 = Crop(map1, plan.ActiveWidth, plan.ActiveHeight);
            var croppedMap2 = Crop(map2, plan.ActiveWidth, plan.ActiveHeight);
            // Searches outward from the incoming connector cell for the nearest cell where a
            // player can stand.
            arrivals[levelIndex] = FindNearestWalkable(
                croppedFlor, croppedMap1, plan.ActiveWidth, plan.ActiveHeight,
                incomingSelection.X, incomingSelection.Y);
            var generatedLayers = new[]
            {
                BuildGrid(levelIndex, "FLOR", plan.ActiveWidth, plan.ActiveHeight, croppedFlor),
                BuildGrid(levelIndex, "MAP1", plan.ActiveWidth, plan.ActiveHeight, croppedMap1),
                BuildGrid(levelIndex, "MAP2", plan.ActiveWidth, plan.ActiveHeight, croppedMap2)
            };
            layers.AddRange(generatedLayers);
            // Locks are always empty because the templates were required to have none.
            interactions.Add(new MifInteractionMetadata(levelIndex, [], triggers) { Targets = targets });
            levels.Add(new ArenaRandomDungeonComposedLevelV01(
                levelIndex, levelSavedState, levelRng.State, templateOffset,
                incomingSelection.Selector, outgoingSelection.Selector, arrivals[levelIndex].x,
                arrivals[levelIndex].y, targets.Count, triggers.Count, blocks,
                generatedLayers.Select(value => new ArenaRandomDungeonCompositeLayerSummaryV01(
                    levelIndex, value.LayerTag, value.Width, value.Height, value.WordCount, value.DecodedSha256)).ToArray()));
        }

        // Links each level to its neighbours, giving 2 * (levelCount - 1) transitions and none for
        // a single-level dungeon.
        for (int level = 0; level < plan.LevelCount; level++)
        {
            if (level > 0)
            {
                var (x, y) = incoming[level];
                var (parentX, parentY) = outgoing[level - 1];
                // The up transition sits on this level's incoming stair and points to the parent's
                // outgoing cell, which the plan guarantees has the same coordinates.
                transitions.Add(new ArenaPreparedTransitionV01(
                    level, x, y, "LEVEL_UP", CellId(request.MapId, level - 1, parentX, parentY),
                    IncomingConnectorVisualAssetId, CompositionAuthority));
            }
            if (level < plan.LevelCount - 1)
            {
                var (x, y) = outgoing[level];
                var (childX, childY) = incoming[level + 1];
                // The down transition points to the child's incoming cell, e.g.
                // map:L001:cell:42:10 for level 1 at (42, 10).
                transitions.Add(new ArenaPreparedTransitionV01(
                    level, x, y, "LEVEL_DOWN", CellId(request.MapId, level + 1, childX, childY),
                    OutgoingConnectorVisualAssetId, CompositionAuthority));
            }
        }

        // All four start points are the same: the centre of level 0's arrival cell, given both in
        // Arena units and as cell coordinates plus 0.5.
        var (startX, startY) = arrivals[0];
        var startPoints = Enumerable.Range(0, 4).Select(index => new MifStartPointMetadata(
            index,
            ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(startX),
            ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(startY),
            startX + 0.5,
            startY + 0.5)).ToArray();
        // Each logical level names the normalized info file and a template reference such as
        // RANDOM1.MIF#LEVL:03.
        var logicalMap = new ArenaPreparedLogicalMapV01(
            plan.ActiveWidth, plan.ActiveHeight, 0, startPoints,
            Enumerable.Range(0, plan.LevelCount).Select(level => new ArenaPreparedLogicalLevelV01(
                level,
                NormalizeInfoName(request.InfoName),
                request.TemplateMifName.ToUpperInvariant() + "#LEVL:" + level.ToString("D2"))).ToArray(),
            CompositionAuthority);
        // The template file is carried as the one supplemental source; the manifest check requires
        // exactly this entry.
        var supplemental = new[]
        {
            new ArenaPreparedMapSupplementalSourceV01(
                request.TemplateMifName.ToUpperInvariant(),
                "RANDOM_DUNGEON_ROOM_TEMPLATE_SET",
                request.TemplateMifSha256.ToLowerInvariant(),
                templateMif)
        };
        var prepared = new ArenaPreparedMapImportV01(
            CompilerId, $"{CompositionAuthority};{ParserAuthority}", layers, supplemental)
        {
            LogicalMap = logicalMap,
            InteractionOverrides = interactions,
            TransitionOverrides = transitions
        };
        // Source names and hashes are normalized (upper-case names, lower-case hashes) so
        // manifests compare byte for byte.
        var manifest = new ArenaRandomDungeonCompositeManifestV01(
            ManifestSchema, "PASS", CompilerId, GeneratorId, request.MapId, request.LocationId,
            request.BaseMifName.ToUpperInvariant(), request.BaseMifSha256.ToLowerInvariant(),
            "SOURCE_128X128_COMPOSITION_BASE_IDENTITY_VERIFIED_ACTIVE_EXTENT_REPLACED_BY_RANDOM1_BLOCKS",
            request.TemplateMifName.ToUpperInvariant(), request.TemplateMifSha256.ToLowerInvariant(),
            NormalizeInfoName(request.InfoName), request.InfoSha256.ToLowerInvariant(),
            TemplateLevelCount, plan.ActiveWidth, plan.ActiveHeight, plan.LevelCount,
            "128X128_MAP1_WORD_0101_BEFORE_EXACT_BLOCK_OVERLAY",
            "INCOMING_1D1D_OUTGOING_1C1C_EXCEPT_FINAL_LEVEL",
            "ACTIVE_EXTENT_MAP1_PERIMETER_7800",
            "TARG_PACKED_XY_OFFSET_BY_SELECTED_32X32_BLOCK_ORIGIN",
            "TRIG_FOUR_BYTE_RECORDS_PRESERVED_RAW_WITHOUT_BLOCK_OFFSET",
            "BOUNDED_NEAREST_WALKABLE_CELL_TO_SOURCE_INCOMING_CONNECTOR_EXACT_FACING_PENDING",
            plan.RngTrace, templates, levels, transitions,
            [
                new ArenaSettlementSourceAuthorityV01(
                    "GLOBAL.BSA#BLANK.MIF", request.BaseMifSha256.ToLowerInvariant(),
                    "RANDOM_DUNGEON_COMPOSITION_BASE"),
                new ArenaSettlementSourceAuthorityV01(
                    "ARENA_ORIGINAL/RANDOM1.MIF", request.TemplateMifSha256.ToLowerInvariant(),
                    "32_LEVEL_32X32_RANDOM_DUNGEON_ROOM_TEMPLATE_SET"),
                new ArenaSettlementSourceAuthorityV01(
                    $"GLOBAL.BSA#{NormalizeInfoName(request.InfoName)}", request.InfoSha256.ToLowerInvariant(),
                    "RANDOM_DUNGEON_TEXTURE_FLAT_AND_ENTITY_BINDINGS"),
                new ArenaSettlementSourceAuthorityV01(
                    "ACD.UNPACKED.EXE", ArenaExecutableSha256,
                    $"{LevelCountAuthority};{CompositionAuthority};{ParserAuthority}")
            ]);
        // Cross-checks counts and sizes between request, manifest and import before anything is
        // returned.
        ValidateManifest(request, manifest, prepared);
        return new ArenaRandomDungeonCompositeResultV01(manifest, prepared);
    }

    /// <summary>
    /// Selectors encode row * 8 + column * 2; each block's connector sits 10 cells in from its
    /// origin, so selector 8 (row 1, column 0) gives (10, 42).
    /// </summary>
    public static (int x, int y) ResolveConnectorCoordinate(int selector) => selector switch
    {
        0 => (10, 10),
        2 => (42, 10),
        8 => (10, 42),
        10 => (42, 42),
        _ => throw new InvalidDataException($"Random-dungeon connector selector is not source-valid: {selector}.")
    };

    /// <summary>
    /// Line endings are normalized to LF and a trailing newline added, so output is identical
    /// across platforms.
    /// </summary>
    public static string SerializeCanonical<T>(T value) =>
        JsonSerializer.Serialize(value, JsonOptions).Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

    /// <summary>
    /// Draws a row and a column, two draws per attempt, and retries while the selector equals the
    /// previous one; the rejection count and draws used are recorded.
    /// </summary>
    private static ArenaRandomDungeonConnectorSelectionV01 SelectConnector(
        SourceRng rng, int widthBlocks, int heightBlocks, int sequenceIndex,
        string selectionKind, int? previous, out int rejected)
    {
        uint savedState = rng.State;
        int savedDraws = rng.DrawCount;
        // Bits above bit 16 never reach bit 16 under the multiply, so the low 17 bits alone decide
        // every later selector; once they repeat, the selectors repeat too.
        uint lowBitsBefore = savedState & 0x1FFFF;
        rejected = 0;
        int selector;
        do
        {
            // With one block row every value modulo 1 is 0, but the row draw is still consumed so
            // the stream position does not depend on height.
            int blockRow = rng.NextUInt16() % heightBlocks;
            int blockColumn = rng.NextUInt16() % widthBlocks;
            // For example, row 1 and column 1 give selector 8 + 2 = 10, which resolves to (42,
            // 42).
            selector = blockRow * 8 + blockColumn * 2;
            if (previous is not null && selector == previous.Value)
            {
                rejected++;
                if ((rng.State & 0x1FFFF) == lowBitsBefore)
                    throw new InvalidDataException("Random-dungeon generator state cannot yield a different connector selector.");
            }
        } while (previous is not null && selector == previous.Value);
        var (x, y) = ResolveConnectorCoordinate(selector);
        return new ArenaRandomDungeonConnectorSelectionV01(
            sequenceIndex, selectionKind, selector, x, y, rejected, savedState,
            rng.State, rng.DrawCount - savedDraws);
    }

    /// <summary>
    /// Copies a 32x32 template row by row into the 128-stride backing buffer at the given origin;
    /// the caller keeps origins within the buffer.
    /// </summary>
    private static void CopyTemplate(IReadOnlyList<int> source, int[] destination, int destinationX, int destinationY)
    {
        if (source.Count != TemplateExtent * TemplateExtent)
            throw new InvalidDataException("Random-dungeon source template is not exactly 32x32 words.");
        for (int y = 0; y < TemplateExtent; y++)
        for (int x = 0; x < TemplateExtent; x++)
            destination[(destinationY + y) * BackingExtent + destinationX + x] = source[y * TemplateExtent + x];
    }

    /// <summary>
    /// Writes the border word on the outer ring of the active extent only, using the 128 stride
    /// because it runs before cropping.
    /// </summary>
    private static void ApplyBorder(int[] map1, int width, int height)
    {
        for (int x = 0; x < width; x++)
        {
            map1[x] = BorderMap1Word;
            map1[(height - 1) * BackingExtent + x] = BorderMap1Word;
        }
        for (int y = 0; y < height; y++)
        {
            map1[y * BackingExtent] = BorderMap1Word;
            map1[y * BackingExtent + width - 1] = BorderMap1Word;
        }
    }

    /// <summary>
    /// Copies the first width words of each of the first height rows; checked multiplication makes
    /// an overflowing size throw.
    /// </summary>
    private static int[] Crop(int[] source, int width, int height)
    {
        var result = new int[checked(width * height)];
        for (int y = 0; y < height; y++)
            Array.Copy(source, y * BackingExtent, result, y * width, width);
        return result;
    }

    /// <summary>
    /// Breadth-first search over the cropped grids, excluding the origin itself, so the result is
    /// the closest walkable interior cell by step count, with ties broken by CardinalSearchOrder.
    /// </summary>
    private static (int x, int y) FindNearestWalkable(
        IReadOnlyList<int> flor, IReadOnlyList<int> map1,
        int width, int height, int originX, int originY)
    {
        var queue = new Queue<(int x, int y)>();
        var visited = new HashSet<(int x, int y)>();
        queue.Enqueue((originX, originY));
        visited.Add((originX, originY));
        while (queue.Count != 0)
        {
            var (x, y) = queue.Dequeue();
            // The origin is the connector cell and is skipped even if it would pass IsWalkable.
            if ((x != originX || y != originY) && IsWalkable(flor[y * width + x], map1[y * width + x]))
                return (x, y);
            foreach (var (dx, dy) in CardinalSearchOrder)
            {
                int nextX = x + dx, nextY = y + dy;
                // Perimeter cells are never visited, so the search expands through any interior
                // cell, walkable or not, and can never return a border cell.
                if (nextX <= 0 || nextY <= 0 || nextX >= width - 1 || nextY >= height - 1) continue;
                if (visited.Add((nextX, nextY))) queue.Enqueue((nextX, nextY));
            }
        }
        // Reached only when no interior cell other than the origin passes IsWalkable.
        throw new InvalidDataException("Random-dungeon incoming connector has no reachable walkable arrival cell in the active extent.");
    }

    private static bool IsWalkable(int floorWord, int mapWord)
    {
        // Bits 8 to 15 of the floor word and the top four bits of the MAP1 word decide
        // walkability: floor types 12 and 14 are excluded, and MAP1 must be zero or have object
        // type 8 or 11.
        int floorType = floorWord >> 8 & 0xFF;
        int objectType = mapWord >> 12 & 0x0F;
        return floorType is not 12 and not 14 && (mapWord == 0 || objectType is 8 or 11);
    }

    /// <summary>
    /// Word count and hash are taken from the cropped words, so every layer summary matches the
    /// emitted grid.
    /// </summary>
    private static MifLayerGridMetadata BuildGrid(int levelIndex, string tag, int width, int height, int[] words) =>
        new(levelIndex, tag, width, height, words.Length, HashWords(words), words);

    /// <summary>
    /// Levels are padded to three digits and coordinates to two, e.g. L002 and 10.
    /// </summary>
    private static string CellId(string mapId, int level, int x, int y) =>
        $"{mapId}:L{level:D3}:cell:{x:D2}:{y:D2}";

    private static void ValidateRequest(ArenaRandomDungeonCompositionRequestV01 request)
    {
        // Fixes the request to BLANK.MIF, RANDOM1.MIF and RD1.INF (names compared without case),
        // requires the arrival anchor to be the map id plus ":arrival:WORLD_TRAVEL", and requires
        // well-formed hashes.
        if (request.Schema != RequestSchema || string.IsNullOrWhiteSpace(request.MapId) ||
            string.IsNullOrWhiteSpace(request.LocationId) ||
            request.ArrivalAnchorId != $"{request.MapId}:arrival:WORLD_TRAVEL" ||
            !string.Equals(request.BaseMifName, "BLANK.MIF", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(request.TemplateMifName, "RANDOM1.MIF", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NormalizeInfoName(request.InfoName), "RD1.INF", StringComparison.OrdinalIgnoreCase) ||
            !IsSha256(request.BaseMifSha256) || !IsSha256(request.TemplateMifSha256) || !IsSha256(request.InfoSha256))
            throw new InvalidDataException("Random-dungeon composition request identity or source hashes are invalid.");
        ValidateOverride(request.ForceFourLevels, request.FourLevelOverrideAuthority);
    }

    /// <summary>
    /// The override flag and authority must agree exactly: forcing four levels needs the exact
    /// authority constant, and ordinary generation needs the exact string NOT_APPLICABLE.
    /// </summary>
    private static void ValidateOverride(bool forceFourLevels, string authority)
    {
        if (forceFourLevels && !string.Equals(authority, FourLevelOverrideAuthority, StringComparison.Ordinal))
            throw new InvalidDataException("Four-level random dungeon override lacks the exact source-coordinate authority identity.");
        if (!forceFourLevels && !string.Equals(authority, "NOT_APPLICABLE", StringComparison.Ordinal))
            throw new InvalidDataException("Ordinary random dungeon generation must not claim a four-level source-coordinate override.");
    }

    private static void ValidatePlan(ArenaRandomDungeonGeneratorPlanV01 plan)
    {
        // With one block row only selectors 0 and 2 can be drawn, so 8 and 10 are rejected as
        // well.
        int[] validSelectors = plan.HeightBlocks == 2 ? [0, 2, 8, 10] : [0, 2];
        // Besides shape and count checks, requires sequence indices 0 to 2n-1 in order, a
        // different incoming and outgoing selector on every level, and each outgoing selector
        // equal to the next level's incoming one.
        if (plan.Schema != PlanSchema || plan.Result != "PASS" || plan.GeneratorId != GeneratorId ||
            plan.WidthBlocks != 2 || plan.HeightBlocks is < 1 or > 2 ||
            plan.ActiveWidth != plan.WidthBlocks * TemplateExtent ||
            plan.ActiveHeight != plan.HeightBlocks * TemplateExtent ||
            plan.LevelCount is < 1 or > 4 || plan.RngTrace.ConnectorSelections.Count != plan.LevelCount * 2 ||
            !plan.RngTrace.ConnectorSelections.Select(value => value.SequenceIndex).SequenceEqual(Enumerable.Range(0, plan.LevelCount * 2)) ||
            plan.RngTrace.ConnectorSelections.Any(value => !validSelectors.Contains(value.Selector)) ||
            Enumerable.Range(0, plan.LevelCount).Any(level =>
                plan.RngTrace.ConnectorSelections[level * 2].Selector == plan.RngTrace.ConnectorSelections[level * 2 + 1].Selector) ||
            Enumerable.Range(0, plan.LevelCount - 1).Any(level =>
                plan.RngTrace.ConnectorSelections[level * 2 + 1].Selector != plan.RngTrace.ConnectorSelections[level * 2 + 2].Selector))
            throw new InvalidDataException("Random-dungeon generator plan failed source-invariant validation.");
    }

    /// <summary>
    /// Checks counts only: three layers and one interaction record per level, the expected
    /// transitions, the right block count per level, and every grid at the manifest's size.
    /// </summary>
    private static void ValidateManifest(
        ArenaRandomDungeonCompositionRequestV01 request,
        ArenaRandomDungeonCompositeManifestV01 manifest,
        ArenaPreparedMapImportV01 prepared)
    {
        if (manifest.Schema != ManifestSchema || manifest.Result != "PASS" ||
            manifest.CompilerId != CompilerId || manifest.GeneratorId != GeneratorId ||
            manifest.MapId != request.MapId || manifest.LocationId != request.LocationId ||
            manifest.TemplateLevelCount != TemplateLevelCount || manifest.TemplateCatalog.Count != TemplateLevelCount ||
            manifest.Levels.Count != manifest.LevelCount ||
            manifest.LevelCount != manifest.RngTrace.ConnectorSelections.Count / 2 ||
            prepared.LogicalMap is null || prepared.LogicalMap.Levels.Count != manifest.LevelCount ||
            prepared.LayerGrids.Count != manifest.LevelCount * 3 ||
            prepared.InteractionOverrides is null || prepared.InteractionOverrides.Count != manifest.LevelCount ||
            prepared.TransitionOverrides.Count != Math.Max(0, (manifest.LevelCount - 1) * 2) ||
            prepared.SupplementalSources.Count != 1 ||
            !string.Equals(prepared.SupplementalSources[0].Filename, "RANDOM1.MIF", StringComparison.OrdinalIgnoreCase) ||
            prepared.LayerGrids.Any(value => value.Width != manifest.Width || value.Height != manifest.Height) ||
            manifest.Levels.Any(level => level.Blocks.Count != WidthBlocks * (request.HasSecondBlockRow ? 2 : 1) || level.Layers.Count != 3))
            throw new InvalidDataException("Random-dungeon composite manifest failed validation.");
    }

    private static void RequireHash(ArenaFileBlob blob, string expectedSha256, string sourceName)
    {
        // Hex digits are compared without case, so upper- or lower-case hashes in the request both
        // match.
        string actual = Hashing.Sha256Hex(blob.Bytes);
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Random-dungeon source hash mismatch for {sourceName}: expected {expectedSha256}, got {actual}.");
    }

    /// <summary>
    /// Serializes words as 16-bit little-endian values before hashing, so the hash covers exactly
    /// two bytes per cell.
    /// </summary>
    private static string HashWords(IReadOnlyList<int> words)
    {
        var bytes = new byte[checked(words.Count * 2)];
        for (int i = 0; i < words.Count; i++)
        {
            // Casting to uint turns negatives into large values, so any word outside 0 to 65535
            // throws.
            if ((uint)words[i] > ushort.MaxValue) throw new InvalidDataException("Random-dungeon composite contains a non-word value.");
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * 2, 2), (ushort)words[i]);
        }
        return Hashing.Sha256Hex(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; shorter, longer or non-hex strings fail.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Upper-cases the name and appends .INF when missing, so "rd1" and "RD1.inf" both become
    /// RD1.INF.
    /// </summary>
    private static string NormalizeInfoName(string value) =>
        value.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? value.ToUpperInvariant() : value.ToUpperInvariant() + ".INF";

    /// <summary>
    /// Holds the generator state and counts draws so selections and blocks can record the states
    /// they started and ended on.
    /// </summary>
    private sealed class SourceRng
    {
        public uint State { get; private set; }
        public int DrawCount { get; private set; }
        public SourceRng(uint seed) => State = seed;
        public ushort NextUInt16()
        {
            // Multiplication wraps modulo 2^32 whatever the project's overflow-checking setting.
            unchecked { State *= RngMultiplier; }
            DrawCount++;
            // Only the upper 16 bits are returned; callers use low bits of this word (modulo, & 3,
            // & 7) for choices.
            return (ushort)(State >> 16);
        }
    }
}
