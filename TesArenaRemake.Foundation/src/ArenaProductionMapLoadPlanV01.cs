using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>
/// What the production loader prepared for one map: its identity, the chosen arrival, the
/// generations, the restore flags, structural counts and the fingerprint of the planned state.
/// </summary>
public sealed record ArenaProductionMapLoadPlanV01(
    string LoaderId,
    string MapId,
    string LocationId,
    string LevelId,
    string ArrivalAnchorId,
    ArenaMapPositionV01 ArrivalPoint,
    string SuppressTransitionCellId,
    string PackageSha256,
    string PackageCompilerId,
    string PresentationCompilerId,
    string MapFamily,
    long GameSessionGenerationId,
    long WorldGenerationId,
    long MapGenerationId,
    bool RestoreExistingState,
    bool PlacePlayerAtArrival,
    bool SourceBuildingPartialEdgeReturn,
    bool StateExists,
    int LevelCount,
    int CellCount,
    int DoorCount,
    int PopulationReferenceCount,
    int ContainerReferenceCount,
    int FixedItemReferenceCount,
    int LootReferenceCount,
    int AutomapLevelCount,
    int TransitionCount,
    string PlannedStateSha256);
