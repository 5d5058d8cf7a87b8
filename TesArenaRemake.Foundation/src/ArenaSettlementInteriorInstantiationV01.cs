/*
 * Holds immutable records for one instantiated settlement interior: where it comes from, where the
 * player arrives, and, through a nested binding, the transition that leads back out.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// Value equality compares EntranceTransitionIds by list reference, so equal contents in separate
/// lists still make unequal instances.
/// </summary>
public sealed record ArenaSettlementInteriorInstanceV01(
    string InteriorInstanceId,
    string InteriorMapId,
    string InteriorLocationId,
    string ParentLocationId,
    string ParentMapId,
    string InteriorFamily,
    int InteriorVariant,
    string SourceMifName,
    string SourceMifSha256,
    string SourceRecordId,
    int StartingLevelIndex,
    int EntryRawX,
    int EntryRawY,
    string EntryArrivalAnchorId,
    IReadOnlyList<string> EntranceTransitionIds,
    ArenaSettlementInteriorReturnBindingV01 ReturnBinding,
    string PersistenceOwner,
    string Authority);

/// <summary>
/// SourceWord and SourceWordHex are kept as separate fields, and nothing here checks that they
/// agree.
/// </summary>
public sealed record ArenaSettlementInteriorReturnBindingV01(
    string TransitionId,
    int LevelIndex,
    int X,
    int Y,
    int SourceWord,
    string SourceWordHex,
    string SurfaceKind,
    string SourceAssetId,
    string DestinationId,
    string ActivationMode,
    string Authority);
