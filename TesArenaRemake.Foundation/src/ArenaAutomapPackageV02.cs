/*
 * Records for a compiled automap and for what is shown of it. A package holds one level package
 * per map level, each with cells, doors and transitions placed on its grid. A projection is one
 * level's on-screen view, with reveal grades, the player's position, pan and zoom. A reveal result
 * reports whether standing on a cell was accepted. Only the package and the reveal result carry
 * logic: Validate checks identity and the level set, and RequireLevel looks up a level by id.
 */
namespace TesArenaRemake.Foundation;

public sealed record ArenaAutomapCellV02(
    string CellId, string LevelId, int X, int Y, ArenaAutomapCellVisualV02 Visual, bool Traversable, string Authority);

public sealed record ArenaAutomapDoorV02(string DoorId, string LevelId, int X, int Y, string Orientation, string InitialState);

public sealed record ArenaAutomapTransitionV02(string TransitionId, string LevelId, int X, int Y, string Kind);

public sealed record ArenaAutomapLevelPackageV02(
    string LevelId, int LevelIndex, int Width, int Height, IReadOnlyList<ArenaAutomapCellV02> Cells,
    IReadOnlyList<ArenaAutomapDoorV02> Doors, IReadOnlyList<ArenaAutomapTransitionV02> Transitions,
    int SourceWalkableCount, int SourceWallCount);

/// <summary>The compiled automap of one normalized map, one level package per map level.</summary>
public sealed record ArenaAutomapPackageV02(
    string SchemaId, string CompilerId, string MapId, string DisplayName, string SourceSchemaId,
    IReadOnlyList<ArenaAutomapLevelPackageV02> Levels, string PersistenceOwner, string RevealPolicy,
    int MaximumRetainedVisitedLevels, int FailureCount)
{
    public void Validate()
    {
        // Throws on a schema or compiler mismatch, a blank MapId, no levels, a nonzero
        // FailureCount or repeated level ids compared ordinally. For example, ids "L1" and "L1"
        // give one distinct id for two levels.
        if (SchemaId != ArenaGenericAutomapTopologyV02.SchemaId || CompilerId != ArenaGenericAutomapTopologyV02.CompilerId
            || string.IsNullOrWhiteSpace(MapId) || Levels.Count == 0 || FailureCount != 0
            || Levels.Select(static value => value.LevelId).Distinct(StringComparer.Ordinal).Count() != Levels.Count)
            throw new InvalidDataException("Automap package identity or level set is invalid.");
    }

    /// <summary>
    /// Ordinal match, so "l1" does not find "L1". A missing id throws KeyNotFoundException, while
    /// duplicate ids, which Validate rejects, would make SingleOrDefault throw.
    /// </summary>
    public ArenaAutomapLevelPackageV02 RequireLevel(string levelId) =>
        Levels.SingleOrDefault(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
        ?? throw new KeyNotFoundException($"Automap level {levelId} is not registered for {MapId}.");
}

public sealed record ArenaAutomapProjectionCellV02(string CellId, int X, int Y, ArenaAutomapCellVisualV02 Visual, byte RevealGrade, bool IsPlayerCell);

public sealed record ArenaAutomapAnnotationProjectionV02(string StableId);

public sealed record ArenaAutomapProjectionV02(
    string Schema, string MapId, string DisplayName, string LevelId, int LevelIndex, int Width, int Height,
    int PlayerCellX, int PlayerCellY, int PlayerFacing, float PanX, float PanY, float Zoom,
    IReadOnlyList<ArenaAutomapProjectionCellV02> Cells, int RevealedCellCount, int UnrevealedWalkableCount,
    IReadOnlyList<ArenaAutomapAnnotationProjectionV02> Annotations);

/// <summary>A reveal is accepted when the player stands on a traversable cell of the level.</summary>
public sealed record ArenaAutomapRevealResultV02(
    ArenaAutomapRevealStatusV02 Status, string MapId, string LevelId, string CellId, int CellX, int CellY)
{
    /// <summary>
    /// A cell that was already revealed still counts as accepted.
    /// </summary>
    public bool Accepted => Status is ArenaAutomapRevealStatusV02.Revealed or ArenaAutomapRevealStatusV02.AlreadyRevealed;

    /// <summary>
    /// Only Nontraversable and OutsideTopology get a rejection code; every other status reads
    /// AUTOMAP_REVEAL_ACCEPTED.
    /// </summary>
    public string DiagnosticCode => Status switch
    {
        ArenaAutomapRevealStatusV02.Nontraversable => "AUTOMAP_REVEAL_CELL_NONTRAVERSABLE",
        ArenaAutomapRevealStatusV02.OutsideTopology => "AUTOMAP_REVEAL_OUTSIDE_TOPOLOGY",
        _ => "AUTOMAP_REVEAL_ACCEPTED"
    };
}
