/*
 * Records the level-transition walls of fixed maps in stages: a per-map audit of level-up and
 * level-down marker counts, the source markers read with the hashes of the MIF and INF they came
 * from, and the runtime markers bound from those sources, summarized per map. A runtime marker
 * links back to its source through SourceMarkerId and to a partner through
 * ReciprocalSourceMarkerId, and the per-map runtime record counts the outcomes.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// Counts for one map before binding; the level-up and level-down counts are held separately from
/// MarkerCount.
/// </summary>
public sealed record ArenaFixedMapLevelTransitionMapAuditV01(
    string MapId,
    string LocationId,
    string NumericMifName,
    string SemanticMifName,
    int LevelCount,
    int LevelUpMarkerCount,
    int LevelDownMarkerCount,
    int MarkerCount,
    string PairingDisposition);

/// <summary>A *LEVELUP or *LEVELDOWN wall found in a fixed map's MAP1 layer.</summary>
public sealed record ArenaFixedMapLevelTransitionSourceMarkerV01(
    string MarkerId,
    string MapId,
    string LocationId,
    string SourceRecordId,
    string NumericMifName,
    string NumericMifSha256,
    string SemanticMifName,
    int LevelIndex,
    string InfFilename,
    string InfSha256,
    string Kind,
    string Directive,
    int VoxelTextureIndex,
    string SourceAssetId,
    int X,
    int Y,
    string SourceLayer,
    string SourceKind,
    int SourceValue,
    string SourceHexValue,
    string Authority);

/// <summary>
/// The outcome counts of one map's runtime markers, kept beside the number of source markers they
/// were bound from.
/// </summary>
public sealed record ArenaFixedMapLevelTransitionRuntimeMapV01(
    string MapId,
    string LocationId,
    string NumericMifName,
    string SemanticMifName,
    int LevelCount,
    int SourceMarkerCount,
    int ValidTransitionCount,
    int BoundaryBlockedCount,
    int ReciprocalTransitionCount,
    int SourceValidOneWayCount);

/// <summary>
/// A source marker bound for runtime. Boundary-blocked markers keep empty ids and a zero heading.
/// </summary>
public sealed record ArenaFixedMapLevelTransitionRuntimeMarkerV01(
    string SourceMarkerId,
    string TransitionId,
    string MapId,
    string LocationId,
    string SourceRecordId,
    string NumericMifName,
    string NumericMifSha256,
    string SemanticMifName,
    int LevelIndex,
    string Kind,
    string Directive,
    string SourceAssetId,
    int X,
    int Y,
    int TargetLevelIndex,
    string Disposition,
    string DestinationId,
    int SourceApproachX,
    int SourceApproachY,
    string SourceApproachDirection,
    string ActivationPolicy,
    int HeadingDelta512,
    string ReciprocityPolicy,
    string ReciprocalSourceMarkerId,
    string Authority);
