/*
 * Builds a random dungeon from one seed. A multiplicative 32-bit generator picks the level count
 * and the stair connectors. Each level is then laid out from 32x32 room templates taken from a
 * 32-level template file and copied onto a 128x128 backing grid. GeneratePlan fixes the level
 * count, the saved state that seeds layout and every connector selector, and it reads no files.
 * Compose first checks the three source files by SHA-256 hash and by shape, then calls
 * GeneratePlan. For each level it copies blocks, stamps stairs, draws the border, crops to the
 * active size and finds an arrival cell. It then links neighbouring levels with up and down
 * transitions and packs everything into a prepared import and a manifest, both validated before
 * return.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
namespace TesArenaRemake.Foundation;

public static class ArenaRandomDungeonMapCompositorV01
{
    /// <summary>
    /// These identifiers are compared verbatim: ValidateRequest requires RequestSchema, and
    /// ValidatePlan and ValidateManifest reject a plan or manifest that carries any other schema or
    /// id.
    /// </summary>
    public const string RequestSchema = "ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01";
    public const string PlanSchema = "ARENA_RANDOM_DUNGEON_GENERATOR_PLAN_V01";
    public const string ManifestSchema = "ARENA_RANDOM_DUNGEON_COMPOSITE_MANIFEST_V01";
    public const string CompilerId = "ARENA_RANDOM_DUNGEON_MAP_COMPOSITOR_V01";
    public const string GeneratorId = "ARENA_RANDOM_DUNGEON_GENERATOR_V01";
    public const string ArenaExecutableSha256 = "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    public const string LevelCountAuthority =
        "ACD.UNPACKED.EXE:3294:0ED4-0F10 plus 1000:6EEA-6F01";
    public const string CompositionAuthority =
        "ACD.UNPACKED.EXE:1000:28BC-2CC5";
    public const string ParserAuthority =
        "ACD.UNPACKED.EXE:1000:2A73-2CC5";
    /// <summary>
    /// This is the only authority string that is compared: ValidateOverride requires it exactly,
    /// ordinal, whenever four levels are forced.
    /// </summary>
    public const string FourLevelOverrideAuthority =
        "ACD.UNPACKED.EXE:3294:0EE1-0F10:SPECIAL_SOURCE_COORDINATE_MATCH";

    /// <summary>
    /// Each draw multiplies the 32-bit state by this value with wraparound and returns the high 16
    /// bits (see SourceRng).
    /// </summary>
    public const uint RngMultiplier = 7_143_469U;
    /// <summary>
    /// Side of the square plane each level is built on before cropping; planes are row-major with
    /// this stride.
    /// </summary>
    public const int BackingExtent = 128;
    public const int TemplateExtent = 32;
    public const int TemplateLevelCount = 32;
    /// <summary>
    /// The active width is always two blocks (64 cells); the height is one or two blocks (32 or 64
    /// cells).
    /// </summary>
    public const int WidthBlocks = 2;
    /// <summary>
    /// Fills every MAP1 cell before templates are copied. The blocks cover the whole active extent,
    /// so this value only remains outside it, and the crop drops that area.
    /// </summary>
    public const int BaseMap1Word = 0x0101;
    /// <summary>
    /// Written over the whole perimeter of the active extent after the connectors are stamped.
    /// </summary>
    public const int BorderMap1Word = 0x7800;
    /// <summary>
    /// Stamped at every level's incoming connector cell; the outgoing word is stamped on every
    /// level except the last.
    /// </summary>
    public const int IncomingConnectorWord = 0x1D1D;
    public const int OutgoingConnectorWord = 0x1C1C;
    public const string IncomingConnectorVisualAssetId = "STAIRUP.IMG";
    public const string OutgoingConnectorVisualAssetId = "STAIRDWN.IMG";
    private static readonly string[] PreparedLayerTags = ["FLOR", "MAP1", "MAP2"];

    /// <summary>
    /// Neighbour order for the arrival search: up (0,-1), then +x, +y, -x. It decides which cell
    /// wins when several are equally near.
    /// </summary>
    private static readonly (int Dx, int Dy)[] CardinalSearchOrder =
    [
        (0, -1), (1, 0), (0, 1), (-1, 0)
    ];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Holds the generator state and counts draws, so plans can record the state before and after
    /// each selection and how many draws it took.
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
        /// Multiplies modulo 2^32 inside unchecked, so overflow wraps instead of throwing, then
        /// returns the upper 16 bits. Example: state 1 becomes 7143469 (0x006D002D) and the draw
        /// returns 0x006D = 109.
        /// </summary>
        public ushort NextUInt16()
        {
            unchecked
            {
                State *= RngMultiplier;
                DrawCount++;
            }
            return (ushort)(State >> 16);
        }
    }

    /// <summary>
    /// Derives the whole level-count and connector plan from one seed. Forcing four levels still
    /// consumes the level-count draw, so all later states match the unforced run. Selections
    /// alternate: first an initial incoming connector, then for each level an outgoing one that
    /// differs from that level's incoming connector, copied as the next level's incoming connector.
    /// This gives exactly two entries per level.
    /// </summary>
    public static ArenaRandomDungeonGeneratorPlanV01 GeneratePlan(
        uint initialRngState,
        bool hasSecondBlockRow,
        bool forceFourLevels,
        string fourLevelOverrideAuthority)
    {
        // Rejects a force flag and authority that disagree before any draw is made.
        ValidateOverride(forceFourLevels, fourLevelOverrideAuthority);
        var rng = new SourceRng(initialRngState);
        ushort levelCountDraw = rng.NextUInt16();
        // Gives 1 or 2 levels; with seed 1 the draw is 109, and 1 + 109 % 2 = 2.
        int generatedLevelCount = 1 + levelCountDraw % 2;
        int levelCount = forceFourLevels ? 4 : generatedLevelCount;
        // Layout does not continue from the connector draws; each level later reseeds from this
        // saved state plus its own index.
        uint savedComposeRngState = rng.State;
        int heightBlocks = hasSecondBlockRow ? 2 : 1;
        var selections = new List<ArenaRandomDungeonConnectorSelectionV01>(levelCount * 2);
        int rejected = 0;

        // The initial selection has no previous selector, so it never rejects; it becomes level
        // 0's incoming connector.
        selections.Add(SelectConnector(
            rng,
            WidthBlocks,
            heightBlocks,
            selections.Count,
            "SOURCE_INITIAL",
            null,
            out int initialRejected));
        rejected += initialRejected;

        for (int level = 0; level < levelCount; level++)
        {
            // Must differ from the last entry, which is this level's incoming connector. Each
            // attempt costs two draws.
            ArenaRandomDungeonConnectorSelectionV01 outgoing = SelectConnector(
                rng,
                WidthBlocks,
                heightBlocks,
                selections.Count,
                "SOURCE_ADJACENT_DIFFERENT",
                selections[^1].Selector,
                out int outgoingRejected);
            rejected += outgoingRejected;
            selections.Add(outgoing);

            // The final level gets no copy, so the list ends with its outgoing entry. For 2 levels
            // the list is initial, out0, copy, out1: four entries, numbered 0 to 3.
            if (level != levelCount - 1)
            {
                // The copy consumes no draws, so it records zero rejections, zero draws, and the
                // current state as both its before and after state.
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

        var trace = new ArenaRandomDungeonGeneratorTraceV01(
            initialRngState,
            levelCountDraw,
            generatedLevelCount,
            forceFourLevels,
            fourLevelOverrideAuthority,
            savedComposeRngState,
            rng.State,
            rng.DrawCount,
            rejected,
            selections);

        var plan = new ArenaRandomDungeonGeneratorPlanV01(
            PlanSchema,
            "PASS",
            GeneratorId,
            WidthBlocks,
            heightBlocks,
            WidthBlocks * TemplateExtent,
            heightBlocks * TemplateExtent,
            levelCount,
            trace,
            "ACD.UNPACKED.EXE:3294:0ED4-0F10 plus 1000:6EEA-6F01;ACD.UNPACKED.EXE:1000:28BC-2CC5");
        // Checks the plan's own invariants here, so a broken generator change fails now rather
        // than during layout.
        ValidatePlan(plan);
        return plan;
    }

    /// <summary>
    /// Loads and verifies BLANK.MIF, RANDOM1.MIF and the info file, draws the plan and lays out
    /// each level. It then links the levels and returns a validated manifest together with the
    /// prepared import. Any mismatch in hashes, shapes, names or counts throws instead of producing
    /// partial output.
    /// </summary>
    public static ArenaRandomDungeonCompositeResultV01 Compose(
        string arenaDirectory,
        ArenaRandomDungeonCompositionRequestV01 request)
    {
        if (string.IsNullOrWhiteSpace(arenaDirectory))
        {
            throw new ArgumentException("Arena directory is required.", nameof(arenaDirectory));
        }
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The request identity and hash syntax are checked before any file is read.
        ValidateRequest(request);
        var provider = ArenaFileProvider.Open(Path.GetFullPath(arenaDirectory));
        ArenaFileBlob baseMifBlob = provider.ReadAllBytes(request.BaseMifName);
        ArenaFileBlob templateMifBlob = provider.ReadAllBytes(request.TemplateMifName);
        ArenaFileBlob infoBlob = provider.ReadAllBytes(request.InfoName);
        // Hashes are verified before parsing, so the parsers and shape checks below only ever see
        // bytes matching the request's hashes.
        RequireHash(baseMifBlob, request.BaseMifSha256, request.BaseMifName);
        RequireHash(templateMifBlob, request.TemplateMifSha256, request.TemplateMifName);
        RequireHash(infoBlob, request.InfoSha256, request.InfoName);

        MifMetadata baseMif = MifParser.Parse(request.BaseMifName, baseMifBlob.Bytes);
        var baseLayers = MifLayerGridExtractor.Extract(baseMifBlob.Bytes).ToArray();
        // The base must parse without errors as one 128x128 level holding exactly the FLOR and
        // MAP1 planes. The tags are sorted ordinally before comparison, so their order in the file
        // does not matter.
        if (baseMif.Errors.Count != 0 ||
            baseMif.ParsedLevelCount != 1 ||
            baseMif.Header.MapWidth != BackingExtent ||
            baseMif.Header.MapHeight != BackingExtent ||
            baseLayers.Length != 2 ||
            !baseLayers.Select(static value => value.LayerTag).OrderBy(static value => value, StringComparer.Ordinal).SequenceEqual(["FLOR", "MAP1"]) ||
            baseLayers.Any(static value => value.Width != BackingExtent || value.Height != BackingExtent))
        {
            throw new InvalidDataException("BLANK.MIF is not the exact 128x128 two-plane random-dungeon source record; MAP2 is initialized by the executable compositor.");
        }

        MifMetadata templateMif = MifParser.Parse(request.TemplateMifName, templateMifBlob.Bytes);
        var templateLayers = MifLayerGridExtractor.Extract(templateMifBlob.Bytes).ToArray();
        var templateInteractions = MifInteractionExtractor.Extract(templateMifBlob.Bytes).ToArray();
        // The template file must have 32 levels, each with exactly one 32x32 FLOR plane and one
        // 32x32 MAP1 plane, one info reference matching the request after normalization, and no
        // locks.
        if (templateMif.Errors.Count != 0 ||
            templateMif.ParsedLevelCount != TemplateLevelCount ||
            templateMif.Levels.Count != TemplateLevelCount ||
            templateInteractions.Length != TemplateLevelCount ||
            templateLayers.Length != TemplateLevelCount * 2 ||
            templateLayers.Any(static value => value.Width != TemplateExtent || value.Height != TemplateExtent || value.LayerTag is not ("FLOR" or "MAP1")) ||
            templateMif.Levels.Any(value => value.InfoReferences.Count != 1 || !string.Equals(NormalizeInfoName(value.InfoReferences[0]), NormalizeInfoName(request.InfoName), StringComparison.OrdinalIgnoreCase)) ||
            templateInteractions.Any(value => value.Locks.Count != 0))
        {
            throw new InvalidDataException("RANDOM1.MIF does not match the exact 32-level FLOR/MAP1 room-template contract.");
        }

        // Keyed by (level, tag). ToDictionary throws on a duplicate pair, and the lookups below
        // throw if a level lacks either plane.
        var sourceLayers = templateLayers.ToDictionary(
            value => (value.LevelIndex, value.LayerTag));
        // The manifest records, for every template level, its info name, its lowercase FLOR and
        // MAP1 plane hashes and its interaction counts.
        var templateCatalog = Enumerable.Range(0, TemplateLevelCount)
            .Select(level => new ArenaRandomDungeonTemplateLevelV01(
                level,
                NormalizeInfoName(templateMif.Levels[level].InfoReferences.Single()),
                sourceLayers[(level, "FLOR")].DecodedSha256.ToLowerInvariant(),
                sourceLayers[(level, "MAP1")].DecodedSha256.ToLowerInvariant(),
                templateInteractions[level].Targets.Count,
                templateInteractions[level].Triggers.Count,
                templateInteractions[level].Locks.Count))
            .ToArray();

        // Runs after all source checks. The plan depends only on the request's seed and flags.
        var plan = GeneratePlan(
            request.InitialRngState,
            request.HasSecondBlockRow,
            request.ForceFourLevels,
            request.FourLevelOverrideAuthority);
        int heightBlocks = plan.HeightBlocks;
        int levelCount = plan.LevelCount;

        var composedLayers = new List<MifLayerGridMetadata>(levelCount * 3);
        var itemizedInteractions = new List<MifInteractionMetadata>(levelCount);
        var composedLevels = new List<ArenaRandomDungeonComposedLevelV01>(levelCount);
        var transitions = new List<ArenaPreparedTransitionV01>(Math.Max(0, (levelCount - 1) * 2));
        // Indexed by level. Arrivals and departures hold connector cells; arrivalCells holds the
        // walkable cell found near each incoming connector.
        var connectorArrivals = new (int X, int Y)[levelCount];
        var connectorDepartures = new (int X, int Y)[levelCount];
        var arrivalCells = new (int X, int Y)[levelCount];

        for (int levelIndex = 0; levelIndex < levelCount; levelIndex++)
        {
            // Each level gets fresh full-size planes; MAP2 stays all zero.
            var flor = new int[BackingExtent * BackingExtent];
            var map1 = new int[BackingExtent * BackingExtent];
            var map2 = new int[BackingExtent * BackingExtent];
            Array.Fill(map1, BaseMap1Word);

            // Example: with saved state S, level 2 seeds from S + 2, so no level's layout depends
            // on another level's draws.
            uint composeStateBefore = plan.RngTrace.SavedCompositionRngState + (uint)levelIndex;
            var composeRng = new SourceRng(composeStateBefore);
            // The low two bits of the first draw pick a group of eight templates with base 0, 8,
            // 16 or 24. Example: draw 0x0006 gives 2 << 3 = 16.
            int blockLevelBase = (composeRng.NextUInt16() & 0b11) << 3;
            var blocks = new List<ArenaRandomDungeonBlockSelectionV01>(WidthBlocks * heightBlocks);
            var targets = new List<MifTargetRecordMetadata>();
            var triggers = new List<MifTriggerRecordMetadata>();
            int sequenceIndex = 0;

            // Blocks are drawn row by row, left to right, one draw each, so the draw order fixes
            // which template lands where.
            for (int blockY = 0; blockY < heightBlocks; blockY++)
            {
                for (int blockX = 0; blockX < WidthBlocks; blockX++)
                {
                    uint stateBefore = composeRng.State;
                    ushort draw = composeRng.NextUInt16();
                    // The low three bits pick a template within the group, so templateLevel stays
                    // in 0..31. Example: base 16 and draw 0x000D give 16 + 5 = 21.
                    int templateLevel = blockLevelBase + (draw & 0b111);
                    int destinationX = blockX * TemplateExtent;
                    int destinationY = blockY * TemplateExtent;
                    // Template words overwrite the base fill. The two blocks in a row cover x
                    // 0..63, so every cell of the active extent comes from a template.
                    CopyTemplate(sourceLayers[(templateLevel, "FLOR")].Words, flor, destinationX, destinationY);
                    CopyTemplate(sourceLayers[(templateLevel, "MAP1")].Words, map1, destinationX, destinationY);
                    var templateInteraction = templateInteractions[templateLevel];
                    // Target coordinates are template-local, so they are shifted by the block
                    // origin; trigger records are appended unchanged.
                    foreach (var target in templateInteraction.Targets)
                    {
                        targets.Add(new MifTargetRecordMetadata(target.X + destinationX, target.Y + destinationY));
                    }
                    triggers.AddRange(templateInteraction.Triggers);
                    blocks.Add(new ArenaRandomDungeonBlockSelectionV01(
                        levelIndex,
                        sequenceIndex++,
                        blockX,
                        blockY,
                        destinationX,
                        destinationY,
                        blockLevelBase,
                        templateLevel,
                        draw,
                        stateBefore,
                        composeRng.State,
                        templateInteraction.Targets.Count,
                        templateInteraction.Triggers.Count));
                }
            }

            // Selection 2n is level n's incoming connector and 2n+1 its outgoing one, following
            // GeneratePlan's layout.
            ArenaRandomDungeonConnectorSelectionV01 incoming =
                plan.RngTrace.ConnectorSelections[levelIndex * 2];
            ArenaRandomDungeonConnectorSelectionV01 outgoing =
                plan.RngTrace.ConnectorSelections[(levelIndex * 2) + 1];
            connectorArrivals[levelIndex] = (incoming.X, incoming.Y);
            connectorDepartures[levelIndex] = (outgoing.X, outgoing.Y);
            // The connector overwrites the copied template word. The index uses the 128 stride
            // because map1 is still full size.
            map1[(incoming.Y * BackingExtent) + incoming.X] = IncomingConnectorWord;
            // The last level has no level below it, so its outgoing selection is drawn but not
            // stamped.
            if (levelIndex != levelCount - 1)
            {
                map1[(outgoing.Y * BackingExtent) + outgoing.X] = OutgoingConnectorWord;
            }

            // The border is drawn after the connectors. Connector coordinates are 10 or 42, never
            // on the perimeter of a 64-wide extent that is 32 or 64 cells high, so both survive.
            ApplyBorder(map1, plan.ActiveWidth, plan.ActiveHeight);
            // Cropping keeps the top-left active rectangle and switches the stride from 128 to the
            // active width; the arrival search below relies on that stride.
            int[] activeFlor = Crop(flor, plan.ActiveWidth, plan.ActiveHeight);
            int[] activeMap1 = Crop(map1, plan.ActiveWidth, plan.ActiveHeight);
            int[] activeMap2 = Crop(map2, plan.ActiveWidth, plan.ActiveHeight);
            arrivalCells[levelIndex] = FindNearestWalkable(
                activeFlor,
                activeMap1,
                plan.ActiveWidth,
                plan.ActiveHeight,
                incoming.X,
                incoming.Y);

            var generatedGrids = new[]
            {
                BuildGrid(levelIndex, "FLOR", plan.ActiveWidth, plan.ActiveHeight, activeFlor),
                BuildGrid(levelIndex, "MAP1", plan.ActiveWidth, plan.ActiveHeight, activeMap1),
                BuildGrid(levelIndex, "MAP2", plan.ActiveWidth, plan.ActiveHeight, activeMap2)
            };
            composedLayers.AddRange(generatedGrids);
            // Each level's interaction override has no locks, the raw triggers and the
            // block-shifted targets.
            itemizedInteractions.Add(new MifInteractionMetadata(
                levelIndex,
                [],
                triggers)
            {
                Targets = targets
            });
            composedLevels.Add(new ArenaRandomDungeonComposedLevelV01(
                levelIndex,
                composeStateBefore,
                composeRng.State,
                blockLevelBase,
                incoming.Selector,
                outgoing.Selector,
                arrivalCells[levelIndex].X,
                arrivalCells[levelIndex].Y,
                targets.Count,
                triggers.Count,
                blocks,
                generatedGrids.Select(static value => new ArenaRandomDungeonCompositeLayerSummaryV01(value.LevelIndex, value.LayerTag, value.Width, value.Height, value.WordCount, value.DecodedSha256)).ToArray()));
        }

        for (int level = 0; level < levelCount; level++)
        {
            // The up transition sits on this level's incoming connector and points at the previous
            // level's outgoing connector cell, not at its arrival cell.
            if (level > 0)
            {
                var current = connectorArrivals[level];
                var previous = connectorDepartures[level - 1];
                transitions.Add(new ArenaPreparedTransitionV01(
                    level,
                    current.X,
                    current.Y,
                    "LEVEL_UP",
                    CellId(request.MapId, level - 1, previous.X, previous.Y),
                    IncomingConnectorVisualAssetId,
                    CompositionAuthority));
            }
            // The down transition sits on this level's outgoing connector and points at the next
            // level's incoming connector cell, giving 2(n-1) transitions in total.
            if (level < levelCount - 1)
            {
                var current = connectorDepartures[level];
                var next = connectorArrivals[level + 1];
                transitions.Add(new ArenaPreparedTransitionV01(
                    level,
                    current.X,
                    current.Y,
                    "LEVEL_DOWN",
                    CellId(request.MapId, level + 1, next.X, next.Y),
                    OutgoingConnectorVisualAssetId,
                    CompositionAuthority));
            }
        }

        // All four start points sit on level 0's arrival cell; the second pair of coordinates is
        // the cell centre, so cell 11 gives 11.5.
        var (startX, startY) = arrivalCells[0];
        MifStartPointMetadata[] startPoints = Enumerable.Range(0, 4)
            .Select(index => new MifStartPointMetadata(index,
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(startX),
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(startY),
                startX + 0.5,
                startY + 0.5))
            .ToArray();
        // Each logical level names the normalized info file and a source reference such as
        // RANDOM1.MIF#LEVL:03 for level 3.
        var logicalMap = new ArenaPreparedLogicalMapV01(
            plan.ActiveWidth,
            plan.ActiveHeight,
            0,
            startPoints,
            Enumerable.Range(0, levelCount)
                .Select(level => new ArenaPreparedLogicalLevelV01(
                    level,
                    NormalizeInfoName(request.InfoName),
                    request.TemplateMifName.ToUpperInvariant() + "#LEVL:" + level.ToString("D2")))
                .ToArray(),
            CompositionAuthority);
        var prepared = new ArenaPreparedMapImportV01(
            CompilerId,
            CompositionAuthority + ";" + ParserAuthority,
            composedLayers,
            [new ArenaPreparedMapSupplementalSourceV01(
                request.TemplateMifName.ToUpperInvariant(),
                "RANDOM_DUNGEON_ROOM_TEMPLATE_SET",
                request.TemplateMifSha256.ToLowerInvariant(),
                templateMifBlob)])
        {
            LogicalMap = logicalMap,
            InteractionOverrides = itemizedInteractions,
            TransitionOverrides = transitions
        };

        var manifest = new ArenaRandomDungeonCompositeManifestV01(
            ManifestSchema,
            "PASS",
            CompilerId,
            GeneratorId,
            request.MapId,
            request.LocationId,
            request.BaseMifName.ToUpperInvariant(),
            request.BaseMifSha256.ToLowerInvariant(),
            "SOURCE_128X128_COMPOSITION_BASE_IDENTITY_VERIFIED_ACTIVE_EXTENT_REPLACED_BY_RANDOM1_BLOCKS",
            request.TemplateMifName.ToUpperInvariant(),
            request.TemplateMifSha256.ToLowerInvariant(),
            NormalizeInfoName(request.InfoName),
            request.InfoSha256.ToLowerInvariant(),
            TemplateLevelCount,
            plan.ActiveWidth,
            plan.ActiveHeight,
            levelCount,
            "128X128_MAP1_WORD_0101_BEFORE_EXACT_BLOCK_OVERLAY",
            "INCOMING_1D1D_OUTGOING_1C1C_EXCEPT_FINAL_LEVEL",
            "ACTIVE_EXTENT_MAP1_PERIMETER_7800",
            "TARG_PACKED_XY_OFFSET_BY_SELECTED_32X32_BLOCK_ORIGIN",
            "TRIG_FOUR_BYTE_RECORDS_PRESERVED_RAW_WITHOUT_BLOCK_OFFSET",
            "SOURCE_NEAREST_WALKABLE_CELL_TO_INCOMING_CONNECTOR_WITH_SESSION_HEADING_CAPTURE_RESTORE",
            plan.RngTrace,
            templateCatalog,
            composedLevels,
            transitions,
            [
                new ArenaSettlementSourceAuthorityV01("GLOBAL.BSA#BLANK.MIF", request.BaseMifSha256.ToLowerInvariant(), "RANDOM_DUNGEON_COMPOSITION_BASE"),
                new ArenaSettlementSourceAuthorityV01("ARENA_ORIGINAL/RANDOM1.MIF", request.TemplateMifSha256.ToLowerInvariant(), "32_LEVEL_32X32_RANDOM_DUNGEON_ROOM_TEMPLATE_SET"),
                new ArenaSettlementSourceAuthorityV01("GLOBAL.BSA#" + NormalizeInfoName(request.InfoName), request.InfoSha256.ToLowerInvariant(), "RANDOM_DUNGEON_TEXTURE_FLAT_AND_ENTITY_BINDINGS"),
                new ArenaSettlementSourceAuthorityV01("ACD.UNPACKED.EXE", ArenaExecutableSha256,
                    "ACD.UNPACKED.EXE:3294:0ED4-0F10 plus 1000:6EEA-6F01;ACD.UNPACKED.EXE:1000:28BC-2CC5;ACD.UNPACKED.EXE:1000:2A73-2CC5;ACD.UNPACKED.EXE:FUN_317B_04DC DS:C3DA_TO_DS:0614;FUN_317B_0084 DS:0614_TO_DS:C3DA;FUN_1000_28BC_NO_HEADING_WRITE")
            ]);
        // Cross-checks the manifest's counts against the prepared import before anything is
        // returned.
        ValidateManifest(request, manifest, prepared);
        return new ArenaRandomDungeonCompositeResultV01(manifest, prepared);
    }

    /// <summary>
    /// A selector encodes row*8 + column*2, so 0, 2, 8 and 10 map to offset 10 inside the top-left,
    /// top-right, bottom-left and bottom-right 32x32 blocks. Any other value throws.
    /// </summary>
    public static (int X, int Y) ResolveConnectorCoordinate(int selector) => selector switch
    {
        0 => (10, 10),
        2 => (42, 10),
        8 => (10, 42),
        10 => (42, 42),
        _ => throw new InvalidDataException($"Random-dungeon connector selector is not source-valid: {selector}.")
    };

    /// <summary>
    /// Produces indented snake_case JSON with CRLF replaced by LF and a single trailing newline, so
    /// the line endings in the output do not depend on the platform.
    /// </summary>
    public static string SerializeCanonical<T>(T value)
        => JsonSerializer.Serialize(value, JsonOptions)
            .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";

    /// <summary>
    /// Draws a row, then a column, combines them into a selector, and redraws while the selector
    /// equals previous. Example with two rows: draws 5 and 4 give row 1, column 0, selector 8, cell
    /// (10, 42). Returns the cell, the rejection count, the states around the whole loop and the
    /// draws used, two per attempt.
    /// </summary>
    private static ArenaRandomDungeonConnectorSelectionV01 SelectConnector(
        SourceRng rng,
        int widthBlocks,
        int heightBlocks,
        int sequenceIndex,
        string selectionKind,
        int? previous,
        out int rejected)
    {
        uint stateBefore = rng.State;
        int drawBefore = rng.DrawCount;
        // Bits above bit 16 never reach bit 16 under the multiply, so the low 17 bits alone decide
        // every later selector; once they repeat, the selectors repeat too.
        uint lowBitsBefore = stateBefore & 0x1FFFF;
        rejected = 0;
        int selector;
        do
        {
            // With one block row, row is always 0, so only selectors 0 and 2 occur and a rejection
            // leaves exactly one alternative.
            int row = rng.NextUInt16() % heightBlocks;
            int column = rng.NextUInt16() % widthBlocks;
            selector = (row * 8) + (column * 2);
            if (previous.HasValue && selector == previous.Value)
            {
                rejected++;
                // Tested only after a rejection. If the low bits are back at their starting value,
                // the loop would replay the same selectors forever, so it throws instead.
                if ((rng.State & 0x1FFFF) == lowBitsBefore)
                {
                    throw new InvalidDataException("Random-dungeon generator state cannot yield a different connector selector.");
                }
            }
        }
        while (previous.HasValue && selector == previous.Value);
        (int x, int y) = ResolveConnectorCoordinate(selector);
        return new ArenaRandomDungeonConnectorSelectionV01(
            sequenceIndex,
            selectionKind,
            selector,
            x,
            y,
            rejected,
            stateBefore,
            rng.State,
            rng.DrawCount - drawBefore);
    }

    /// <summary>
    /// Copies a 32x32 row-major template into the 128-stride plane at the given origin. Callers
    /// pass origins of 0 or 32, which keep every write inside the 128x128 plane.
    /// </summary>
    private static void CopyTemplate(
        IReadOnlyList<int> source,
        int[] destination,
        int destinationX,
        int destinationY)
    {
        if (source.Count != TemplateExtent * TemplateExtent)
        {
            throw new InvalidDataException("Random-dungeon source template is not exactly 32x32 words.");
        }
        for (int local = 0; local < TemplateExtent; local++)
        {
            for (int x = 0; x < TemplateExtent; x++)
            {
                destination[((destinationY + local) * BackingExtent) + destinationX + x] =
                    source[(local * TemplateExtent) + x];
            }
        }
    }

    /// <summary>
    /// Writes the border word along the first and last row and column of the active rectangle,
    /// using the 128 stride of the uncropped plane. Example with width 64 and height 32: rows 0 and
    /// 31 and columns 0 and 63.
    /// </summary>
    private static void ApplyBorder(int[] map1, int width, int height)
    {
        for (int x = 0; x < width; x++)
        {
            map1[x] = BorderMap1Word;
            map1[((height - 1) * BackingExtent) + x] = BorderMap1Word;
        }
        for (int y = 0; y < height; y++)
        {
            map1[y * BackingExtent] = BorderMap1Word;
            map1[(y * BackingExtent) + width - 1] = BorderMap1Word;
        }
    }

    /// <summary>
    /// Copies the first height rows, width words each, from the 128-stride plane into a compact
    /// row-major array. Example: width 64 and height 32 yield 2048 words.
    /// </summary>
    private static int[] Crop(int[] source, int width, int height)
    {
        int[] result = checked(new int[width * height]);
        for (int y = 0; y < height; y++)
        {
            Array.Copy(source, y * BackingExtent, result, y * width, width);
        }
        return result;
    }

    /// <summary>
    /// Breadth-first search from the origin over interior cells. It expands through every cell,
    /// walkable or not, and returns the first cell other than the origin that IsWalkable accepts.
    /// Cells are dequeued in order of step distance, and neighbours are tried in
    /// CardinalSearchOrder, so ties go to the cell enqueued first. If no interior cell qualifies,
    /// it throws.
    /// </summary>
    private static (int X, int Y) FindNearestWalkable(
        IReadOnlyList<int> flor,
        IReadOnlyList<int> map1,
        int width,
        int height,
        int originX,
        int originY)
    {
        var queue = new Queue<(int X, int Y)>();
        var visited = new HashSet<(int X, int Y)>();
        queue.Enqueue((originX, originY));
        visited.Add((originX, originY));

        while (queue.Count != 0)
        {
            (int x, int y) = queue.Dequeue();
            // The origin is skipped even if it would pass, so the arrival never lands on the
            // connector cell itself.
            if ((x != originX || y != originY) && IsWalkable(flor[y * width + x], map1[y * width + x]))
            {
                return (x, y);
            }
            foreach (var offset in CardinalSearchOrder)
            {
                int nextX = x + offset.Dx;
                int nextY = y + offset.Dy;
                // Perimeter cells and anything outside them are never enqueued, which keeps the
                // result inside the border and every index in range.
                if (nextX <= 0 || nextY <= 0 || nextX >= width - 1 || nextY >= height - 1)
                {
                    continue;
                }
                if (!visited.Add((nextX, nextY)))
                {
                    continue;
                }
                queue.Enqueue((nextX, nextY));
            }
        }

        throw new InvalidDataException("Random-dungeon incoming connector has no reachable walkable arrival cell in the active extent.");
    }

    /// <summary>
    /// The floor word's high byte must not be 12 or 14, and the map word must be 0 or have top
    /// nibble 8 or 11. Example: 0xB123 has nibble 11 and passes, while 0x0101 and 0x7800 fail.
    /// </summary>
    private static bool IsWalkable(int floorWord, int mapWord)
    {
        int tile = (floorWord >> 8) & 0xFF;
        bool floorWalkable = tile != 12 && tile != 14;
        int upperNibble = (mapWord >> 12) & 0xF;
        bool mapPassable = mapWord == 0 || upperNibble == 8 || upperNibble == 11;
        return floorWalkable && mapPassable;
    }

    private static MifLayerGridMetadata BuildGrid(
        int levelIndex,
        string tag,
        int width,
        int height,
        int[] words)
        => new(
            levelIndex,
            tag,
            width,
            height,
            words.Length,
            HashWords(words),
            words);

    /// <summary>
    /// Example: map "m", level 1, cell (10, 42) gives m:L001:cell:10:42. Coordinates are
    /// zero-padded to two digits, so 5 prints as 05.
    /// </summary>
    private static string CellId(string mapId, int level, int x, int y)
        => $"{mapId}:L{level:D3}:cell:{x:D2}:{y:D2}";

    /// <summary>
    /// Requires the fixed schema, non-blank ids and an arrival anchor equal to MapId +
    /// ":arrival:WORLD_TRAVEL". The three file names must match case-insensitively; the info name
    /// is compared after normalization, so "rd1" also passes. All three hashes must be 64 hex
    /// digits, and the override must be consistent.
    /// </summary>
    private static void ValidateRequest(ArenaRandomDungeonCompositionRequestV01 request)
    {
        if (request.Schema != RequestSchema ||
            string.IsNullOrWhiteSpace(request.MapId) ||
            string.IsNullOrWhiteSpace(request.LocationId) ||
            request.ArrivalAnchorId != request.MapId + ":arrival:WORLD_TRAVEL" ||
            !string.Equals(request.BaseMifName, "BLANK.MIF", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(request.TemplateMifName, "RANDOM1.MIF", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(NormalizeInfoName(request.InfoName), "RD1.INF", StringComparison.OrdinalIgnoreCase) ||
            !IsSha256(request.BaseMifSha256) ||
            !IsSha256(request.TemplateMifSha256) ||
            !IsSha256(request.InfoSha256))
        {
            throw new InvalidDataException("Random-dungeon composition request identity or source hashes are invalid.");
        }
        ValidateOverride(request.ForceFourLevels, request.FourLevelOverrideAuthority);
    }

    /// <summary>
    /// The force flag and authority must agree exactly (ordinal). Forcing needs
    /// FourLevelOverrideAuthority, not forcing needs NOT_APPLICABLE, and a null authority fails
    /// either way.
    /// </summary>
    private static void ValidateOverride(bool forceFourLevels, string authority)
    {
        if (forceFourLevels && !string.Equals(authority, FourLevelOverrideAuthority, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Four-level random dungeon override lacks the exact source-coordinate authority identity.");
        }
        if (!forceFourLevels && !string.Equals(authority, "NOT_APPLICABLE", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Ordinary random dungeon generation must not claim a four-level source-coordinate override.");
        }
    }

    /// <summary>
    /// Rechecks layout invariants: dimensions equal blocks times 32; there are 1 to 4 levels; there
    /// are exactly two selections per level, numbered from 0; every selector is legal for the
    /// height. Each level's incoming and outgoing selectors must differ, and each outgoing selector
    /// must equal the next level's incoming one.
    /// </summary>
    private static void ValidatePlan(ArenaRandomDungeonGeneratorPlanV01 plan)
    {
        // Selectors 8 and 10 address the second block row, so they are legal only when that row
        // exists.
        int[] validSelectors = plan.HeightBlocks == 2 ? [0, 2, 8, 10] : [0, 2];
        if (plan.Schema != PlanSchema ||
            plan.Result != "PASS" ||
            plan.GeneratorId != GeneratorId ||
            plan.WidthBlocks != WidthBlocks ||
            plan.HeightBlocks is < 1 or > 2 ||
            plan.ActiveWidth != plan.WidthBlocks * TemplateExtent ||
            plan.ActiveHeight != plan.HeightBlocks * TemplateExtent ||
            plan.LevelCount is < 1 or > 4 ||
            plan.RngTrace.ConnectorSelections.Count != plan.LevelCount * 2 ||
            !plan.RngTrace.ConnectorSelections.Select(static value => value.SequenceIndex).SequenceEqual(Enumerable.Range(0, plan.LevelCount * 2)) ||
            plan.RngTrace.ConnectorSelections.Any(value => !validSelectors.Contains(value.Selector)) ||
            Enumerable.Range(0, plan.LevelCount).Any(level => plan.RngTrace.ConnectorSelections[level * 2].Selector == plan.RngTrace.ConnectorSelections[level * 2 + 1].Selector) ||
            Enumerable.Range(0, plan.LevelCount - 1).Any(level => plan.RngTrace.ConnectorSelections[level * 2 + 1].Selector != plan.RngTrace.ConnectorSelections[level * 2 + 2].Selector))
        {
            throw new InvalidDataException("Random-dungeon generator plan failed source-invariant validation.");
        }
    }

    /// <summary>
    /// Confirms the counts line up: one level per selection pair, and three grids plus one
    /// interaction override per level. It also requires 2(n-1) transitions, a single RANDOM1.MIF
    /// supplemental source and every grid at the active size. Each level needs one block per
    /// template cell and three layer summaries.
    /// </summary>
    private static void ValidateManifest(
        ArenaRandomDungeonCompositionRequestV01 request,
        ArenaRandomDungeonCompositeManifestV01 manifest,
        ArenaPreparedMapImportV01 prepared)
    {
        if (manifest.Schema != ManifestSchema ||
            manifest.Result != "PASS" ||
            manifest.CompilerId != CompilerId ||
            manifest.GeneratorId != GeneratorId ||
            manifest.MapId != request.MapId ||
            manifest.LocationId != request.LocationId ||
            manifest.TemplateLevelCount != TemplateLevelCount ||
            manifest.TemplateCatalog.Count != TemplateLevelCount ||
            manifest.ArrivalDisposition != "SOURCE_NEAREST_WALKABLE_CELL_TO_INCOMING_CONNECTOR_WITH_SESSION_HEADING_CAPTURE_RESTORE" ||
            manifest.Levels.Count != manifest.LevelCount ||
            manifest.LevelCount != manifest.RngTrace.ConnectorSelections.Count / 2 ||
            prepared.LogicalMap is null ||
            prepared.LogicalMap.Levels.Count != manifest.LevelCount ||
            prepared.LayerGrids.Count != manifest.LevelCount * 3 ||
            prepared.InteractionOverrides is null ||
            prepared.InteractionOverrides.Count != manifest.LevelCount ||
            prepared.TransitionOverrides.Count != Math.Max(0, (manifest.LevelCount - 1) * 2) ||
            prepared.SupplementalSources.Count != 1 ||
            !string.Equals(prepared.SupplementalSources[0].Filename, "RANDOM1.MIF", StringComparison.OrdinalIgnoreCase) ||
            prepared.LayerGrids.Any(value => value.Width != manifest.Width || value.Height != manifest.Height) ||
            manifest.Levels.Any(level => level.Blocks.Count != WidthBlocks * (request.HasSecondBlockRow ? 2 : 1) || level.Layers.Count != 3))
        {
            throw new InvalidDataException("Random-dungeon composite manifest failed validation.");
        }
    }

    /// <summary>
    /// The hex comparison ignores case, so request hashes in either case match; a mismatch reports
    /// both values.
    /// </summary>
    private static void RequireHash(ArenaFileBlob blob, string expectedSha256, string sourceName)
    {
        string actual = Hashing.Sha256Hex(blob.Bytes);
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Random-dungeon source hash mismatch for {sourceName}: expected {expectedSha256}, got {actual}.");
        }
    }

    /// <summary>
    /// Writes each word as two little-endian bytes and hashes the result, so 0x7800 contributes
    /// bytes 00 78. The uint cast turns negative values into large ones, so they are rejected along
    /// with anything above 0xFFFF.
    /// </summary>
    private static string HashWords(IReadOnlyList<int> words)
    {
        byte[] payload = new byte[checked(words.Count * 2)];
        for (int index = 0; index < words.Count; index++)
        {
            if ((uint)words[index] > 0xFFFF)
            {
                throw new InvalidDataException("Random-dungeon composite contains a non-word value.");
            }
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(index * 2, 2), (ushort)words[index]);
        }
        return Hashing.Sha256Hex(payload).ToLowerInvariant();
    }

    /// <summary>
    /// Exactly 64 hexadecimal digits, in either case.
    /// </summary>
    private static bool IsSha256(string value)
        => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Uppercases and appends .INF only when it is missing: "rd1" becomes RD1.INF and "rd1.inf"
    /// becomes RD1.INF.
    /// </summary>
    private static string NormalizeInfoName(string value)
        => value.EndsWith(".INF", StringComparison.OrdinalIgnoreCase)
            ? value.ToUpperInvariant()
            : value.ToUpperInvariant() + ".INF";
}
