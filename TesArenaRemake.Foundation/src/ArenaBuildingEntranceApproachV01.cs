namespace TesArenaRemake.Foundation;

/// <summary>One way to reach a door: the solid facade cell, the walkable approach cell and the direction between them.</summary>
public sealed record ArenaBuildingEntranceApproachV01(
    string TransitionId,
    string LevelId,
    int SourceX,
    int SourceY,
    int FacadeX,
    int FacadeY,
    int ApproachX,
    int ApproachY,
    int DeltaX,
    int DeltaY,
    string Direction,
    int SourceToApproachDistance,
    int ScanDistance,
    string FacadeCellId,
    string ApproachCellId,
    string Authority);

public sealed record ArenaBuildingEntranceApproachResolutionV01(
    string TransitionId,
    string MapId,
    string MapFamily,
    int CandidateCount,
    int SelectedDistance,
    IReadOnlyList<ArenaBuildingEntranceApproachV01> Approaches,
    IReadOnlyList<ArenaBuildingEntranceApproachV01> SelectedApproaches,
    string Disposition);

/// <summary>The touch box of a door, in canonical cells, just outside its facade wall.</summary>
public sealed record ArenaBuildingEntranceProxyPlacementV01(
    double CenterX,
    double CenterY,
    bool FacesEastWest,
    double Front,
    double Back,
    double WallSeparation);

/// <summary>Where, in Arena units, and facing where a player stands on coming back out of a building.</summary>
public sealed record ArenaBuildingReturnPlacementV01(
    int ArenaX,
    int ArenaY,
    int Heading512,
    string ApproachCellId,
    string Authority);

public sealed record ArenaMapEnvironmentPolicyV01(
    ArenaMapEnvironmentCategoryV01 Category,
    bool IsOutdoor);

/// <summary>Which kind of place a map family is: settlement or wilderness outdoors, a dungeon or an interior.</summary>
public static class ArenaMapEnvironmentContractV01
{
    public static ArenaMapEnvironmentPolicyV01 Resolve(string mapFamily) => mapFamily switch
    {
        "SETTLEMENT_CITY" or "SETTLEMENT_TOWN" or "SETTLEMENT_VILLAGE" =>
            new(ArenaMapEnvironmentCategoryV01.ExteriorSettlement, true),
        "WILDERNESS_COMPOSITION_BASE" => new(ArenaMapEnvironmentCategoryV01.ExteriorWilderness, true),
        "FIXED_STARTING_DUNGEON" or "FIXED_STORY_DUNGEON" or "RANDOM_DUNGEON_INSTANCE" =>
            new(ArenaMapEnvironmentCategoryV01.Dungeon, false),
        "LOCATION_OWNED_SERVICE_INTERIOR" or "LOCATION_OWNED_PALACE_INTERIOR" =>
            new(ArenaMapEnvironmentCategoryV01.Interior, false),
        _ => new(ArenaMapEnvironmentCategoryV01.OtherExplicitlyProvenCategory, false)
    };
}
