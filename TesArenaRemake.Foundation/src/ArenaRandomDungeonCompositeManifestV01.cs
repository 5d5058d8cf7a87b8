/*
 * Records that carry one random-dungeon build from request to result. The request names the base
 * map, template map and info file with their SHA-256 hashes and gives the initial generator state
 * and the four-level override. The generator plan holds the grid size, level count and a trace of
 * the draws. Each composed level lists the blocks filled from template levels and a summary of
 * each decoded layer. The manifest gathers these with the template catalog, transitions and source
 * authorities, and the result pairs it with the prepared map import.
 */
namespace TesArenaRemake.Foundation;

/// <summary>A request to compose a random dungeon from BLANK.MIF, RANDOM1.MIF and RD1.INF.</summary>
public sealed record ArenaRandomDungeonCompositionRequestV01(
    string Schema,
    string MapId,
    string LocationId,
    string ArrivalAnchorId,
    string BaseMifName,
    string BaseMifSha256,
    string TemplateMifName,
    string TemplateMifSha256,
    string InfoName,
    string InfoSha256,
    uint InitialRngState,
    bool HasSecondBlockRow,
    bool ForceFourLevels,
    string FourLevelOverrideAuthority);

/// <summary>One stairs connector chosen for a level, with the generator state around the draw.</summary>
public sealed record ArenaRandomDungeonConnectorSelectionV01(
    int SequenceIndex,
    string SelectionKind,
    int Selector,
    int X,
    int Y,
    int RejectedPairCount,
    uint StateBefore,
    uint StateAfter,
    int DrawCount);

/// <summary>
/// Trace of one generator run: the initial state, the raw level-count draw beside the level count
/// actually generated, whether four levels were forced and on whose authority, the state saved for
/// composition, the final state, the draw and rejection totals and each connector selection in
/// order.
/// </summary>
public sealed record ArenaRandomDungeonGeneratorTraceV01(
    uint InitialRngState,
    ushort LevelCountDraw,
    int GeneratedLevelCount,
    bool ForceFourLevels,
    string FourLevelOverrideAuthority,
    uint SavedCompositionRngState,
    uint FinalRngState,
    int DrawCount,
    int RejectedConnectorCount,
    IReadOnlyList<ArenaRandomDungeonConnectorSelectionV01> ConnectorSelections);

/// <summary>
/// Generator output before composition: the grid size in blocks, the active width and height, the
/// level count and the draw trace.
/// </summary>
public sealed record ArenaRandomDungeonGeneratorPlanV01(
    string Schema,
    string Result,
    string GeneratorId,
    int WidthBlocks,
    int HeightBlocks,
    int ActiveWidth,
    int ActiveHeight,
    int LevelCount,
    ArenaRandomDungeonGeneratorTraceV01 RngTrace,
    string Authority);

/// <summary>One of the 32 room templates of RANDOM1.MIF.</summary>
public sealed record ArenaRandomDungeonTemplateLevelV01(
    int TemplateLevel,
    string InfoName,
    string FloorSha256,
    string Map1Sha256,
    int TargetCount,
    int TriggerCount,
    int LockCount);

/// <summary>One 32x32 block of a composed level and the template level copied into it.</summary>
public sealed record ArenaRandomDungeonBlockSelectionV01(
    int LevelIndex,
    int SequenceIndex,
    int BlockX,
    int BlockY,
    int DestinationX,
    int DestinationY,
    int TemplateLevelBase,
    int TemplateLevel,
    ushort Draw,
    uint StateBefore,
    uint StateAfter,
    int TargetCount,
    int TriggerCount);

/// <summary>
/// Summary of one decoded layer of one composed level, keyed by LevelIndex and LayerTag, with its
/// size, word count and hash.
/// </summary>
public sealed record ArenaRandomDungeonCompositeLayerSummaryV01(
    int LevelIndex,
    string LayerTag,
    int Width,
    int Height,
    int WordCount,
    string DecodedSha256);

/// <summary>
/// One composed level: the generator state around its composition, the incoming and outgoing
/// connector selectors, the arrival cell, the target and trigger totals, and its blocks and layers.
/// </summary>
public sealed record ArenaRandomDungeonComposedLevelV01(
    int LevelIndex,
    uint ComposeStateBefore,
    uint ComposeStateAfter,
    int TemplateLevelBase,
    int IncomingSelector,
    int OutgoingSelector,
    int ArrivalX,
    int ArrivalY,
    int TargetCount,
    int TriggerCount,
    IReadOnlyList<ArenaRandomDungeonBlockSelectionV01> Blocks,
    IReadOnlyList<ArenaRandomDungeonCompositeLayerSummaryV01> Layers);

/// <summary>
/// Full record of one dungeon build; each Disposition string states how one part was handled: base
/// map, base fill, connectors, perimeter, targets, triggers and arrival.
/// </summary>
public sealed record ArenaRandomDungeonCompositeManifestV01(
    string Schema,
    string Result,
    string CompilerId,
    string GeneratorId,
    string MapId,
    string LocationId,
    string BaseMifName,
    string BaseMifSha256,
    string BaseMifDisposition,
    string TemplateMifName,
    string TemplateMifSha256,
    string InfoName,
    string InfoSha256,
    int TemplateLevelCount,
    int Width,
    int Height,
    int LevelCount,
    string BaseFillDisposition,
    string ConnectorDisposition,
    string PerimeterDisposition,
    string TargetDisposition,
    string TriggerDisposition,
    string ArrivalDisposition,
    ArenaRandomDungeonGeneratorTraceV01 RngTrace,
    IReadOnlyList<ArenaRandomDungeonTemplateLevelV01> TemplateCatalog,
    IReadOnlyList<ArenaRandomDungeonComposedLevelV01> Levels,
    IReadOnlyList<ArenaPreparedTransitionV01> Transitions,
    IReadOnlyList<ArenaSettlementSourceAuthorityV01> SourceAuthorities);

public sealed record ArenaRandomDungeonCompositeResultV01(
    ArenaRandomDungeonCompositeManifestV01 Manifest,
    ArenaPreparedMapImportV01 PreparedImport);
