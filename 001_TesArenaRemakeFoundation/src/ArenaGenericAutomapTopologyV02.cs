/*
 * Turns a normalized map package into a per-level automap package, records the player's current
 * cell as explored, and builds a drawable view of one level. Compile runs once per map: it checks
 * that the automap ids, door and transition lists and cell counts agree with the map records, and
 * gives each cell a visual. TryRevealCurrentCell adds to ExploredCellIds on the shared
 * ArenaPersistentMapStateV01. Project reads that set and the door-open flags against a compiled
 * package, so a cell shows only after it has been revealed. RecordVisitedLevel keeps a bounded
 * visit history with the newest entry last.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public static class ArenaGenericAutomapTopologyV02
{
    public const string SchemaId = "ARENA_GENERIC_AUTOMAP_TOPOLOGY_V02";
    public const string CompilerId = "ARENA_AUTOMAP_COMPILER_V02";
    public const string CompilerRevision = "ARENA_AUTOMAP_COMPILER_V02_REVISION_20260723_01";
    /// <summary>
    /// Caps the history kept by RecordVisitedLevel and is also written into every compiled package.
    /// </summary>
    public const int MaximumRetainedVisitedLevels = 16;

    public static ArenaAutomapPackageV02 Compile(ArenaNormalizedMapPackage package)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        // The count check and the Single call below work together so that each level has exactly
        // one topology: Single throws when a level has none or several.
        if (package.Levels.Count == 0 || package.AutomapTopology.Count != package.Levels.Count)
            throw new InvalidDataException("Normalized map does not expose exactly one automap topology per level.");
        var levels = new List<ArenaAutomapLevelPackageV02>(package.Levels.Count);
        // Levels are compiled in LevelIndex order, so the output list follows the index whatever
        // order the input uses.
        foreach (var sourceLevel in package.Levels.OrderBy(value => value.LevelIndex))
        {
            var topology = package.AutomapTopology.Single(value => value.LevelId == sourceLevel.LevelId);
            // Cells are sorted row by row (Y, then X) so projected cells come out in a stable
            // order; the dictionary below throws if a CellId repeats within the level.
            var cells = package.CellRegistry.Where(value => value.LevelId == sourceLevel.LevelId)
                .OrderBy(value => value.Y).ThenBy(value => value.X).ToArray();
            var ownedCells = cells.ToDictionary(value => value.CellId, StringComparer.Ordinal);
            RequireOwnedIds(topology.WalkableCellIds, ownedCells, sourceLevel.LevelId, "walkable");
            RequireOwnedIds(topology.WallCellIds, ownedCells, sourceLevel.LevelId, "wall");
            // A coordinate counts as liquid when a floor descriptor on it names a non-blank liquid
            // region or family.
            var floorHeights = package.FloorDescriptors
                .Where(value => value.LevelId == sourceLevel.LevelId &&
                    (!string.IsNullOrWhiteSpace(value.LiquidRegionId) ||
                     !string.IsNullOrWhiteSpace(value.LiquidFamilyId)))
                .Select(value => (value.X, value.Y)).ToHashSet();
            // Only the exact Kind "Raised" with a height index present marks a raised floor.
            var raisedHeights = package.WallDescriptors
                .Where(value => value.LevelId == sourceLevel.LevelId &&
                    value.Kind == "Raised" && value.RaisedHeightIndex is not null)
                .Select(value => (value.X, value.Y)).ToHashSet();
            // When several doors share a cell, the one with the ordinally smallest DoorId is kept;
            // below, only the presence of a door is used.
            var doorsByCell = package.DoorDescriptors.Where(value => value.LevelId == sourceLevel.LevelId)
                .GroupBy(value => (value.X, value.Y))
                .ToDictionary(group => group.Key,
                    group => group.OrderBy(value => value.DoorId, StringComparer.Ordinal).First());
            var transitionsByCell = package.LevelTransitions.Where(value => value.LevelId == sourceLevel.LevelId)
                .GroupBy(value => (value.X, value.Y))
                .ToDictionary(group => group.Key,
                    group => group.OrderBy(value => value.TransitionId, StringComparer.Ordinal).First());
            var walkable = topology.WalkableCellIds.ToHashSet(StringComparer.Ordinal);
            var wall = topology.WallCellIds.ToHashSet(StringComparer.Ordinal);
            var projectedCells = new List<ArenaAutomapCellV02>(cells.Length);
            foreach (var cell in cells)
            {
                // Precedence is liquid, then raised, then wall, then plain floor. A door then
                // overrides that, and a transition overrides everything: a wall cell holding both
                // a door and a transition ends as Transition.
                var visual = floorHeights.Contains((cell.X, cell.Y)) ? ArenaAutomapCellVisualV02.LiquidFloor
                    : raisedHeights.Contains((cell.X, cell.Y)) ? ArenaAutomapCellVisualV02.RaisedFloor
                    : wall.Contains(cell.CellId) ? ArenaAutomapCellVisualV02.Wall
                    : ArenaAutomapCellVisualV02.Floor;
                if (doorsByCell.ContainsKey((cell.X, cell.Y))) visual = ArenaAutomapCellVisualV02.DoorClosed;
                if (transitionsByCell.ContainsKey((cell.X, cell.Y))) visual = ArenaAutomapCellVisualV02.Transition;
                projectedCells.Add(new ArenaAutomapCellV02(cell.CellId, cell.LevelId, cell.X, cell.Y, visual,
                    cell.WalkableWhenDoorOpen, "NORMALIZED_MAP_AUTOMAP_TOPOLOGY_V01"));
            }
            var doors = package.DoorDescriptors.Where(value => value.LevelId == sourceLevel.LevelId)
                .OrderBy(value => value.DoorId, StringComparer.Ordinal)
                .Select(value => new ArenaAutomapDoorV02(value.DoorId, value.LevelId, value.X, value.Y,
                    value.Orientation, value.InitialState)).ToArray();
            var transitions = package.LevelTransitions.Where(value => value.LevelId == sourceLevel.LevelId)
                .OrderBy(value => value.TransitionId, StringComparer.Ordinal)
                .Select(value => new ArenaAutomapTransitionV02(value.TransitionId, value.LevelId, value.X, value.Y, value.Kind))
                .ToArray();
            // Both sides are compared as ordinally sorted sequences, so a repeated id in the
            // topology makes the lengths differ and fails the check.
            if (!topology.DoorIds.OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(doors.Select(value => value.DoorId), StringComparer.Ordinal) ||
                !topology.TransitionIds.OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(transitions.Select(value => value.TransitionId), StringComparer.Ordinal))
                throw new InvalidDataException($"Normalized automap references disagree with map records for {sourceLevel.LevelId}.");
            // Only totals are compared here: the distinct walkable and wall id counts against the
            // cells flagged WalkableWhenDoorOpen and Solid.
            if (walkable.Count != cells.Count(value => value.WalkableWhenDoorOpen) ||
                wall.Count != cells.Count(value => value.Solid))
                throw new InvalidDataException($"Normalized automap cell classification disagrees with map topology for {sourceLevel.LevelId}.");
            levels.Add(new ArenaAutomapLevelPackageV02(sourceLevel.LevelId, sourceLevel.LevelIndex,
                sourceLevel.Width, sourceLevel.Height, projectedCells, doors, transitions,
                walkable.Count, wall.Count));
        }
        // The two descriptive strings are stored as they are, naming where explored ids live and
        // the reveal policy.
        var compiled = new ArenaAutomapPackageV02(SchemaId, CompilerId, package.Identity.MapId,
            package.Identity.DisplayName, package.Identity.SchemaId, levels,
            "ARENA_WORLD_RUNTIME_STATE_V01.MAPS[MAP_ID].EXPLORED_CELL_IDS",
            "CURRENT_CANONICAL_PLAYER_CELL_ONLY; STRUCTURAL_BOUNDARY_PROJECTED_READ_ONLY",
            MaximumRetainedVisitedLevels);
        // Validation runs on the finished package, so a failure throws instead of returning a
        // package.
        compiled.Validate();
        return compiled;
    }

    public static string RevealCurrentCell(ArenaNormalizedMapPackage package, string levelId,
        TesArenaRemake.Foundation.GameStart.ArenaPersistentMapStateV01 persistentState,
        int playerArenaX, int playerArenaY)
    {
        var result = TryRevealCurrentCell(package, levelId, persistentState, playerArenaX, playerArenaY);
        // A throwing wrapper: any result that is not accepted raises InvalidOperationException
        // carrying its DiagnosticCode.
        return result.Accepted ? result.CellId! : throw new InvalidOperationException(result.DiagnosticCode);
    }

    public static ArenaAutomapRevealResultV02 TryRevealCurrentCell(ArenaNormalizedMapPackage package, string levelId,
        TesArenaRemake.Foundation.GameStart.ArenaPersistentMapStateV01 persistentState,
        int playerArenaX, int playerArenaY)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (persistentState is null) throw new ArgumentNullException(nameof(persistentState));
        // An unknown level or a state belonging to another map throws rather than returning a
        // status.
        if (string.IsNullOrWhiteSpace(levelId) || !package.Levels.Any(value => value.LevelId == levelId))
            throw new KeyNotFoundException($"Automap level {levelId} is not registered for {package.Identity.MapId}.");
        if (!string.Equals(package.Identity.MapId, persistentState.MapId, StringComparison.Ordinal))
            throw new InvalidOperationException("AUTOMAP_PERSISTENT_MAP_OWNER_MISMATCH");
        // The package coordinate contract is checked before arena units are converted to cell
        // indices.
        ArenaCoordinateBridgeV01.ValidatePackageCoordinateContract(
            package.CoordinateSystem.ArenaUnitsPerCell, package.CoordinateSystem.Origin,
            package.CoordinateSystem.XAxis, package.CoordinateSystem.YAxis);
        var cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaX);
        var cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaY);
        // SingleOrDefault throws if two registry cells share this level and coordinate.
        var cell = package.CellRegistry.SingleOrDefault(value => value.LevelId == levelId &&
            value.X == cellX && value.Y == cellY);
        // Positions off the registry return OutsideTopology with an empty cell id but still report
        // the computed cell coordinates.
        if (cell is null)
            return new ArenaAutomapRevealResultV02(ArenaAutomapRevealStatusV02.OutsideTopology,
                package.Identity.MapId, levelId, "", cellX, cellY);
        // Non-walkable cells are never recorded. Add returning false means the id was already
        // explored, so repeated calls leave the state unchanged and report DuplicateIdempotent.
        var status = !cell.WalkableWhenDoorOpen ? ArenaAutomapRevealStatusV02.Nontraversable
            : persistentState.ExploredCellIds.Add(cell.CellId)
                ? ArenaAutomapRevealStatusV02.Revealed
                : ArenaAutomapRevealStatusV02.DuplicateIdempotent;
        return new ArenaAutomapRevealResultV02(status, package.Identity.MapId,
            levelId, cell.CellId, cellX, cellY);
    }

    public static ArenaAutomapProjectionV02 Project(ArenaNormalizedMapPackage sourcePackage,
        ArenaAutomapPackageV02 automapPackage, string levelId,
        TesArenaRemake.Foundation.GameStart.ArenaPersistentMapStateV01 persistentState,
        int playerArenaX, int playerArenaY,
        int playerFacing, float panX, float panY, float zoom,
        IEnumerable<ArenaAutomapAnnotationProjectionV02>? annotations = null)
    {
        automapPackage.Validate();
        if (!string.Equals(sourcePackage.Identity.MapId, automapPackage.MapId, StringComparison.Ordinal) ||
            !string.Equals(persistentState.MapId, automapPackage.MapId, StringComparison.Ordinal))
            throw new InvalidOperationException("AUTOMAP_PROJECTION_OWNER_MISMATCH");
        var level = automapPackage.RequireLevel(levelId);
        ArenaCoordinateBridgeV01.ValidatePackageCoordinateContract(
            sourcePackage.CoordinateSystem.ArenaUnitsPerCell, sourcePackage.CoordinateSystem.Origin,
            sourcePackage.CoordinateSystem.XAxis, sourcePackage.CoordinateSystem.YAxis);
        // Unlike the reveal path, the player cell is clamped into the grid: with width 64, cell -1
        // becomes 0 and cell 70 becomes 63.
        var playerCellX = Math.Clamp(ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaX), 0, level.Width - 1);
        var playerCellY = Math.Clamp(ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaY), 0, level.Height - 1);
        // Explored ids from other levels in the shared state are dropped, so counts cover this
        // level only.
        var revealed = persistentState.ExploredCellIds.Where(value => level.Cells.Any(cell => cell.CellId == value))
            .ToHashSet(StringComparer.Ordinal);
        // Keyed by coordinate, so two compiled cells at one position would throw here.
        var cells = level.Cells.ToDictionary(value => (value.X, value.Y));
        var boundary = new HashSet<(int X, int Y)>();
        // The visible set is every revealed cell plus its orthogonal neighbours whose compiled
        // visual is Wall. Unrevealed floor neighbours stay hidden.
        foreach (var cell in level.Cells.Where(value => revealed.Contains(value.CellId)))
        {
            boundary.Add((cell.X, cell.Y));
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                // Keeps only the four orthogonal offsets (Manhattan distance 1) and skips the
                // centre and the diagonals.
                if (Math.Abs(dx) + Math.Abs(dy) != 1) continue;
                if (cells.TryGetValue((cell.X + dx, cell.Y + dy), out var neighbor) &&
                    neighbor.Visual == ArenaAutomapCellVisualV02.Wall)
                    boundary.Add((neighbor.X, neighbor.Y));
            }
        }
        // Compiled doors are already ordered by DoorId, so the first in each cell is the smallest
        // id.
        var doors = level.Doors.GroupBy(value => (value.X, value.Y))
            .ToDictionary(group => group.Key, group => group.First());
        var transitions = level.Transitions.GroupBy(value => (value.X, value.Y))
            .ToDictionary(group => group.Key, group => group.First());
        var projectedCells = new List<ArenaAutomapProjectionCellV02>();
        foreach (var coordinate in boundary.OrderBy(value => value.Y).ThenBy(value => value.X))
        {
            var cell = cells[coordinate];
            var visual = cell.Visual;
            // The persisted flag for the DoorId wins. Without one, the door is open only if
            // InitialState is "OPEN", compared case-insensitively.
            if (doors.TryGetValue(coordinate, out var door))
                visual = persistentState.DoorOpenById.GetValueOrDefault(door.DoorId,
                    string.Equals(door.InitialState, "OPEN", StringComparison.OrdinalIgnoreCase))
                    ? ArenaAutomapCellVisualV02.DoorOpen : ArenaAutomapCellVisualV02.DoorClosed;
            // A transition on a revealed cell overrides the door visual set just above.
            if (transitions.ContainsKey(coordinate) && revealed.Contains(cell.CellId))
                visual = ArenaAutomapCellVisualV02.Transition;
            projectedCells.Add(new ArenaAutomapProjectionCellV02(cell.CellId, cell.X, cell.Y, visual,
                cell.X == playerCellX && cell.Y == playerCellY));
        }
        // A null annotation list is treated as empty, and annotations are sorted by StableId for a
        // stable order.
        var projectedAnnotations = (annotations ?? Array.Empty<ArenaAutomapAnnotationProjectionV02>())
            .OrderBy(value => value.StableId, StringComparer.Ordinal).ToArray();
        // Facing is clamped to 0..511, zoom to 0.5..3 and pan to ±dimension. Remaining cells are
        // source walkable minus revealed, floored at 0: 120 walkable and 30 revealed leaves 90.
        return new ArenaAutomapProjectionV02("ARENA_AUTOMAP_PROJECTION_V02",
            automapPackage.MapId, automapPackage.DisplayName, level.LevelId, level.LevelIndex,
            level.Width, level.Height, playerCellX, playerCellY, Math.Clamp(playerFacing, 0, 511),
            ClampPan(panX, level.Width), ClampPan(panY, level.Height), Math.Clamp(zoom, 0.5f, 3f),
            projectedCells, revealed.Count, Math.Max(0, level.SourceWalkableCount - revealed.Count),
            projectedAnnotations);
    }

    /// <summary>
    /// Earlier entries for the same map and level are removed before appending, so each pair
    /// appears once and the newest is last. The oldest entries are then trimmed from the front: a
    /// 17th distinct entry drops index 0. visitSequence is stored without being checked.
    /// </summary>
    public static void RecordVisitedLevel(IList<ArenaAutomapVisitedLevelV02> history,
        string mapId, string levelId, long visitSequence)
    {
        for (var index = history.Count - 1; index >= 0; index--)
            if (history[index].MapId == mapId && history[index].LevelId == levelId) history.RemoveAt(index);
        history.Add(new ArenaAutomapVisitedLevelV02(mapId, levelId, visitSequence));
        while (history.Count > MaximumRetainedVisitedLevels) history.RemoveAt(0);
    }

    /// <summary>
    /// Throws when the ids contain an ordinal duplicate or an id that is not among this level's
    /// cells.
    /// </summary>
    private static void RequireOwnedIds(IEnumerable<string> ids,
        IReadOnlyDictionary<string, ArenaNormalizedCell> owned, string levelId, string role)
    {
        var values = ids.ToArray();
        if (values.Distinct(StringComparer.Ordinal).Count() != values.Length || values.Any(value => !owned.ContainsKey(value)))
            throw new InvalidDataException($"Automap {role} IDs are invalid for {levelId}.");
    }

    /// <summary>
    /// NaN or infinity becomes 0; otherwise the value is clamped to ±dimension, so with dimension
    /// 64 a pan of 100 becomes 64.
    /// </summary>
    private static float ClampPan(float value, int dimension) =>
        Math.Clamp(float.IsFinite(value) ? value : 0f, -dimension, dimension);
}
