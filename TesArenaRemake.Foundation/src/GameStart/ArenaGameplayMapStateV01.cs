/*
 * Parses three kinds of transition destination id (a map arrival anchor, a return from an interior
 * to its parent map, and a level cell with coordinates) and rejects any id that is not in its
 * exact canonical form. A cell destination goes through ParseCell and then ResolveArrival.
 * ResolveArrival checks it against a normalized map package and yields a walkable arrival cell and
 * point. The persisted per-map state validates its identity, scalar and collection fields, and can
 * be checked against a load plan. The return context is validated against the world runtime
 * state's map table.
 */
namespace TesArenaRemake.Foundation.GameStart;
/// <summary>
/// NominalTransitionCellId is the cell that was asked for. The Arrival fields name the cell
/// actually used, which differs when a neighbour was chosen, and Resolution records which of the
/// two cases applied.
/// </summary>
public sealed record ArenaMapTransitionArrivalV01(string NominalTransitionCellId, string ArrivalCellId, int ArrivalCellX, int ArrivalCellY, ArenaMapPositionV01 ArrivalPoint, string Resolution);
public sealed record ArenaMapArrivalDestinationV01(string MapId, string ArrivalAnchorId);
public sealed record ArenaMapRuntimeReturnDestinationV01(string ParentMapId, string InteriorMapId);
public static class ArenaMapTransitionDestinationRuntimeV01
{
    /// <summary>
    /// Needs exactly one ":arrival:" marker with text on both sides, and keeps the whole id as the
    /// anchor id; for example "m1:arrival:gate" gives MapId "m1" and ArrivalAnchorId
    /// "m1:arrival:gate".
    /// </summary>
    public static ArenaMapArrivalDestinationV01 ParseMapArrival(string destinationId)
    {
        if (string.IsNullOrWhiteSpace(destinationId))
            throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        int split=destinationId.IndexOf(":arrival:",StringComparison.Ordinal);
        // split <= 0 rejects a missing marker (-1) or one at the very start, comparing with
        // LastIndexOf rejects a second marker, and the length test rejects an empty anchor after
        // the marker.
        if(split<=0 || split!=destinationId.LastIndexOf(":arrival:",StringComparison.Ordinal) ||
            split+":arrival:".Length>=destinationId.Length)
            throw new InvalidOperationException("TRANSITION_MAP_ARRIVAL_DESTINATION_FORMAT_INVALID");
        var mapId=destinationId[..split];
        if(!destinationId.StartsWith(mapId + ":arrival:",StringComparison.Ordinal))
            throw new InvalidOperationException("TRANSITION_MAP_ARRIVAL_DESTINATION_CANONICAL_ID_REQUIRED");
        return new ArenaMapArrivalDestinationV01(mapId,destinationId);
    }
    /// <summary>
    /// Splits "parent:runtime-return:interior" into its two ids under the same single-marker rules
    /// as map arrivals; for example "town:runtime-return:inn" gives ParentMapId "town" and
    /// InteriorMapId "inn".
    /// </summary>
    public static ArenaMapRuntimeReturnDestinationV01 ParseRuntimeReturn(string destinationId)
    {
        if (string.IsNullOrWhiteSpace(destinationId))
            throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        const string qualifier=":runtime-return:";
        int split=destinationId.IndexOf(qualifier,StringComparison.Ordinal);
        if(split<=0 || split!=destinationId.LastIndexOf(qualifier,StringComparison.Ordinal) ||
            split+qualifier.Length>=destinationId.Length)
            throw new InvalidOperationException("TRANSITION_RUNTIME_RETURN_DESTINATION_FORMAT_INVALID");
        var parent=destinationId[..split];
        var interior=destinationId[(split+qualifier.Length)..];
        // Position checks alone let whitespace-only parts through, such as " :runtime-return:x",
        // so both halves are checked again here.
        if(string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(interior))
            throw new InvalidOperationException("TRANSITION_RUNTIME_RETURN_DESTINATION_CANONICAL_ID_REQUIRED");
        return new ArenaMapRuntimeReturnDestinationV01(parent,interior);
    }
    /// <summary>
    /// Expects "&lt;map&gt;:L&lt;level&gt;:cell:&lt;x&gt;:&lt;y&gt;". The level id is everything
    /// before the last ":cell:", and the map id is everything before the last ":L" that precedes
    /// that marker.
    /// </summary>
    public static ArenaMapCellDestinationV01 ParseCell(string destinationId)
    {
        if (string.IsNullOrWhiteSpace(destinationId))
            throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        var cellIndex = destinationId.LastIndexOf(":cell:", StringComparison.Ordinal);
        // The ":L" search only runs when ":cell:" was found, and it runs backward from that
        // marker, so an ":L" after ":cell:" is never picked up.
        var levelIndex = cellIndex < 0 ? -1 : destinationId.LastIndexOf(":L", cellIndex, StringComparison.Ordinal);
        if (cellIndex <= 0 || levelIndex <= 0 || levelIndex >= cellIndex)
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_FORMAT_INVALID");
        var mapId = destinationId[..levelIndex];
        var levelId = destinationId[..cellIndex];
        // 6 is the length of ":cell:", so this splits only the coordinate text.
        var coordinateParts = destinationId[(cellIndex + 6)..].Split(':');
        // Needs exactly two non-negative integers; a third part such as "03:07:01" fails the count
        // check.
        if (coordinateParts.Length != 2 || !int.TryParse(coordinateParts[0], out var x) ||
            !int.TryParse(coordinateParts[1], out var y) || x < 0 || y < 0)
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_COORDINATES_INVALID");
        // Round-tripping through two-digit padding forces canonical text. "m:L1:cell:3:7" fails
        // because its canonical form is "m:L1:cell:03:07", and TryParse-accepted forms such as
        // "+3" fail the same way. Values of 100 or more print unpadded with three digits and still
        // match.
        var canonicalCellId = $"{levelId}:cell:{x:D2}:{y:D2}";
        if (!string.Equals(destinationId, canonicalCellId, StringComparison.Ordinal))
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_CANONICAL_ID_REQUIRED");
        // The stored arrival position is the centre of the cell converted to arena units by the
        // coordinate bridge.
        var sample = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(x, y);
        return new ArenaMapCellDestinationV01(
            mapId,
            levelId,
            destinationId,
            x,
            y,
            new ArenaMapPositionV01(sample.X, sample.Y));
    }
    /// <summary>
    /// Uses the nominal cell when it is walkable. Otherwise it looks for exactly one walkable cell
    /// that is orthogonally adjacent on the same level and throws if there are none or several.
    /// </summary>
    public static ArenaMapTransitionArrivalV01 ResolveArrival(
        ArenaNormalizedMapPackage package,
        ArenaMapCellDestinationV01 destination)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(destination);
        // The package must be for the destination's map and must contain its level, so a cell id
        // from another package can never resolve here.
        if (!string.Equals(package.Identity.MapId, destination.MapId, StringComparison.Ordinal) ||
            !package.Levels.Any(value => string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal)))
            throw new InvalidOperationException("TRANSITION_ARRIVAL_PACKAGE_IDENTITY_MISMATCH");
        // SingleOrDefault also throws if the registry holds the same cell id twice.
        var nominal = package.CellRegistry.SingleOrDefault(value =>
            string.Equals(value.CellId, destination.CellId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("TRANSITION_NOMINAL_CELL_NOT_FOUND");
        if (IsWalkable(nominal))
            return Arrival(destination.CellId, nominal, "NOMINAL_TRANSITION_CELL_WALKABLE");
        // Manhattan distance 1 selects the four cardinal neighbours; for destination (5,5) these
        // are (5,4), (4,5), (6,5) and (5,6). Cells that are missing from the registry simply do
        // not count.
        var candidates = package.CellRegistry
            .Where(value => string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal) &&
                Math.Abs(value.X - destination.CellX) + Math.Abs(value.Y - destination.CellY) == 1 && IsWalkable(value))
            .OrderBy(value => value.Y).ThenBy(value => value.X).ToArray();
        // The message carries the cell id and the count found, such as ":0" for no approach or
        // ":2" for an ambiguous one.
        if (candidates.Length != 1)
            throw new InvalidOperationException(
                "TRANSITION_UNIQUE_WALKABLE_APPROACH_REQUIRED:" + destination.CellId + ":" + candidates.Length);
        return Arrival(destination.CellId, candidates[0], "SOURCE_TRIGGER_CELL_UNWALKABLE_UNIQUE_CARDINAL_APPROACH");
    }
    /// <summary>
    /// A cell that is walkable only with its door open counts as walkable whatever the door's
    /// current state; a solid cell never counts.
    /// </summary>
    static bool IsWalkable(ArenaNormalizedCell cell) => !cell.Solid && (cell.WalkableWithoutDoors || cell.WalkableWhenDoorOpen);
    static ArenaMapTransitionArrivalV01 Arrival(string nominalCellId,ArenaNormalizedCell cell,string resolution)
    {
        var center = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cell.X, cell.Y);
        return new(nominalCellId,cell.CellId,cell.X,cell.Y,new(center.X,center.Y),resolution);
    }
}
/// <summary>
/// Mutable, settable state kept for one map, with string ids and generation counters that tie it to
/// a specific package, compilers and session.
/// </summary>
public sealed class ArenaPersistentMapStateV01
{
    public string MapId { get; set; } = ""; public string LocationId { get; set; } = "";
    public string PackageSha256 { get; set; } = ""; public string PackageCompilerId { get; set; } = "";
    public string PresentationCompilerId { get; set; } = "ARENA_MAP_PRESENTATION_COMPILER_V02";
    public string MapFamily { get; set; } = "";
    public long GameSessionGenerationId { get; set; } public long WorldGenerationId { get; set; } public long MapGenerationId { get; set; }
    public string LastLevelId { get; set; } = ""; public string LastArrivalAnchorId { get; set; } = "";
    public ArenaMapPositionV01 PlayerPosition { get; set; }
    public int PlayerFacing { get; set; } public uint RngState { get; set; } public ulong RngConsumptionCount { get; set; }
    public long NextEncounterEventSequence { get; set; } public bool Mode4Availability191D { get; set; }
    /// <summary>
    /// The collections use ordinal comparers, so keys that differ only in case are distinct. Their
    /// setters can replace them with null, which ValidateStoredState checks for.
    /// </summary>
    public Dictionary<string,bool> DoorOpenById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string,string> ActorStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string,string> DynamicActorBlueprintById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string,string> ContainerStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string,string> ItemStateById { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> ExploredCellIds { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string,byte> AutomapRevealGradeByCellId { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> ConsumedDescriptiveEventIds { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string,string> TransitionStateById { get; set; } = new(StringComparer.Ordinal);
    public long MutationSequence { get; set; } public bool IsLoaded { get; set; }
    /// <summary>
    /// Checks run in a fixed order, identity strings then scalars then collection presence then
    /// collection contents, and each stage throws its own error code, so the first failing stage is
    /// the one reported.
    /// </summary>
    public void ValidateStoredState()
    {
        if (string.IsNullOrWhiteSpace(MapId) || string.IsNullOrWhiteSpace(LocationId) || string.IsNullOrWhiteSpace(PackageSha256) ||
            string.IsNullOrWhiteSpace(PackageCompilerId) || string.IsNullOrWhiteSpace(PresentationCompilerId) ||
            string.IsNullOrWhiteSpace(MapFamily) || string.IsNullOrWhiteSpace(LastLevelId) ||
            string.IsNullOrWhiteSpace(LastArrivalAnchorId))
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_REQUIRED_IDENTITY_MISSING");
        // All three generation ids must be positive, the position must be non-negative, and facing
        // must be within 0 to 511 inclusive (512 values).
        if (GameSessionGenerationId <= 0 || WorldGenerationId <= 0 || MapGenerationId <= 0 || PlayerPosition.X < 0 ||
            PlayerPosition.Y < 0 || PlayerFacing < 0 || PlayerFacing > 511 || NextEncounterEventSequence < 0 || MutationSequence < 0)
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_SCALAR_INVALID");
        if (DoorOpenById is null || ActorStateById is null || DynamicActorBlueprintById is null ||
            ContainerStateById is null || ItemStateById is null || ExploredCellIds is null ||
            AutomapRevealGradeByCellId is null || ConsumedDescriptiveEventIds is null || TransitionStateById is null)
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_COLLECTION_MISSING");
        // Door values are bools, so only their keys are checked. Every text-valued map needs
        // non-blank keys and values, and reveal grades may only be 7, 14 or 21, so a stored 0 is
        // rejected.
        if (DoorOpenById.Keys.Any(string.IsNullOrWhiteSpace) || InvalidTextState(ActorStateById) ||
            InvalidTextState(DynamicActorBlueprintById) ||
            InvalidTextState(ContainerStateById) || InvalidTextState(ItemStateById) || InvalidTextState(TransitionStateById) ||
            ExploredCellIds.Any(string.IsNullOrWhiteSpace) ||
            AutomapRevealGradeByCellId.Any(pair => string.IsNullOrWhiteSpace(pair.Key) ||
                pair.Value is not (7 or 14 or 21)) ||
            ConsumedDescriptiveEventIds.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_COLLECTION_INVALID");
    }
    static bool InvalidTextState(IReadOnlyDictionary<string, string> values) =>
        values.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value));
    /// <summary>
    /// Validates the stored state first, so a malformed record reports its own error before any
    /// mismatch. MapGenerationId, level, anchor and position are not part of the comparison with
    /// the plan.
    /// </summary>
    public void ValidateIdentity(ArenaProductionMapLoadPlanV01 plan)
    {
        ValidateStoredState();
        if (!string.Equals(MapId,plan.MapId,StringComparison.Ordinal) || !string.Equals(LocationId,plan.LocationId,StringComparison.Ordinal) ||
            !string.Equals(PackageSha256,plan.PackageSha256,StringComparison.Ordinal) ||
            !string.Equals(PackageCompilerId,plan.PackageCompilerId,StringComparison.Ordinal) ||
            !string.Equals(PresentationCompilerId,plan.PresentationCompilerId,StringComparison.Ordinal) ||
            !string.Equals(MapFamily,plan.MapFamily,StringComparison.Ordinal) || GameSessionGenerationId!=plan.GameSessionGenerationId ||
            WorldGenerationId!=plan.WorldGenerationId)
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_IDENTITY_MISMATCH");
    }
}
/// <summary>
/// Records where the player came from, meaning the map, location, level, transition, position and
/// facing, so a return to that place can be validated later.
/// </summary>
public sealed class ArenaMapReturnContextV01
{
    public string DestinationMapId { get; set; } = ""; public string SourceMapId { get; set; } = "";
    public string SourceLocationId { get; set; } = ""; public string SourceLevelId { get; set; } = "";
    public string SourceTransitionId { get; set; } = ""; public ArenaMapPositionV01 SourcePosition { get; set; }
    public int SourceFacing { get; set; }
    public long GameSessionGenerationId { get; set; }
    public long WorldGenerationId { get; set; }
    /// <summary>
    /// Besides its own fields needing to be non-blank and positive, the source map must exist in
    /// world.Maps with the same location and the same session and world generation ids.
    /// SourcePosition and SourceFacing are not checked here.
    /// </summary>
    public void Validate(string expectedDestinationMapId, ArenaWorldRuntimeStateV01 world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (string.IsNullOrWhiteSpace(expectedDestinationMapId) ||
            !string.Equals(DestinationMapId,expectedDestinationMapId,StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(SourceMapId) || string.IsNullOrWhiteSpace(SourceLocationId) ||
            string.IsNullOrWhiteSpace(SourceLevelId) || string.IsNullOrWhiteSpace(SourceTransitionId) ||
            GameSessionGenerationId<=0 || WorldGenerationId<=0 ||
            !world.Maps.TryGetValue(SourceMapId,out var sourceMap) ||
            !string.Equals(sourceMap.LocationId,SourceLocationId,StringComparison.Ordinal) ||
            sourceMap.GameSessionGenerationId!=GameSessionGenerationId || sourceMap.WorldGenerationId!=WorldGenerationId)
            throw new InvalidOperationException("MAP_RETURN_CONTEXT_IDENTITY_INVALID");
    }
}
