/*
 * Turns a normalized map package into a per-level automap package, reveals cells as the player
 * moves, and projects one level's revealed cells for display. Compile checks each level's automap
 * topology against its cells, doors and transitions and gives every cell a visual kind.
 * TryRevealCurrentCell writes reveal grades into the persistent map state, and Project reads those
 * grades back. Grades only ever rise. Every revealed cell ID is also added to the older
 * explored-ID collection, and IDs that appear only there are read as fully revealed. Coordinate
 * lookups used by reveals are cached per cell registry object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>Runtime automap topology attached to the same package as actual map geometry.</summary>
public static class ArenaGenericAutomapTopologyV02
{
    public const string SchemaId = "ARENA_GENERIC_AUTOMAP_TOPOLOGY_V02";
    public const string CompilerId = "ARENA_AUTOMAP_COMPILER_V02";
    public const string CompilerRevision = "ARENA_AUTOMAP_COMPILER_V02_REVISION_20260809_02";
    /// <summary>Monotonic reveal scale observed in ACD.UNPACKED.EXE.</summary>
    public const byte RevealGradeDim = 7;
    public const byte RevealGradeMedium = 14;
    public const byte RevealGradeFull = 21;
    /// <summary>Explicit presentation/memory budget, not a one-level daily-map invariant.</summary>
    public const int MaximumRetainedVisitedLevels = 16;
    /// <summary>
    /// A 9x9 kernel stored row by row and centred on the player's cell at index 40 (row 4, column
    /// 4). A 3x3 core gets the full grade, a ring around it gets medium, the outer band gets dim,
    /// and the zero corners leave cells untouched. For example, row 0 column 3 is dim and lands one
    /// cell left of and four cells above the player.
    /// </summary>
    private static readonly byte[] RevealKernel =
    [
        0, 0, 0, R07, R07, R07, 0, 0, 0,
        0, R07, R07, R14, R14, R14, R07, R07, 0,
        0, R07, R14, R14, R14, R14, R14, R07, 0,
        R07, R07, R14, R21, R21, R21, R14, R07, R07,
        R07, R07, R14, R21, R21, R21, R14, R07, R07,
        R07, R07, R14, R21, R21, R21, R14, R07, R07,
        0, R07, R14, R14, R14, R14, R14, R07, 0,
        0, R07, R07, R07, R07, R07, R07, R07, 0,
        0, 0, 0, R07, R07, R07, 0, 0, 0
    ];
    /// <summary>
    /// These are compile-time constants, so the kernel initializer above sees their real values
    /// even though they are declared after it.
    /// </summary>
    private const byte R14 = RevealGradeMedium;
    private const byte R21 = RevealGradeFull;
    private const byte R07 = RevealGradeDim;
    /// <summary>
    /// Keyed by the registry object itself, so the index is built from the registry's contents on
    /// the first reveal for that object. It is then reused for as long as the object is alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, ArenaAutomapCellIndexV02> RevealCellIndexByRegistry = new();

    public static ArenaAutomapPackageV02 Compile(ArenaNormalizedMapPackage package)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        // The count check alone does not pair topologies with levels; the Single lookup below
        // throws when a level has zero or several topologies.
        if (package.Levels.Count == 0 || package.AutomapTopology.Count != package.Levels.Count)
            throw new InvalidDataException("Normalized map does not expose exactly one automap topology per level.");
        List<ArenaAutomapLevelPackageV02> levels = new(package.Levels.Count);
        // Levels are emitted in LevelIndex order, so the package layout does not depend on the
        // source list's order.
        foreach (ArenaNormalizedLevel sourceLevel in package.Levels.OrderBy(static value => value.LevelIndex))
        {
            ArenaNormalizedAutomap topology = package.AutomapTopology.Single(value => value.LevelId == sourceLevel.LevelId);
            // Cells are sorted row-major (Y, then X). ToDictionary below throws if two cells of
            // the level share a CellId.
            ArenaNormalizedCell[] cells = package.CellRegistry.Where(value => value.LevelId == sourceLevel.LevelId).OrderBy(static value => value.Y).ThenBy(static value => value.X).ToArray();
            Dictionary<string, ArenaNormalizedCell> cellById = cells.ToDictionary(static value => value.CellId, StringComparer.Ordinal);
            RequireOwnedIds(topology.WalkableCellIds, cellById, sourceLevel.LevelId, "walkable");
            RequireOwnedIds(topology.WallCellIds, cellById, sourceLevel.LevelId, "wall");
            // A floor counts as a water channel when either its liquid region or its liquid family
            // is set.
            HashSet<(int X, int Y)> floorChannelCoordinates = package.FloorDescriptors.Where(value => value.LevelId == sourceLevel.LevelId && (!string.IsNullOrWhiteSpace(value.LiquidRegionId) || !string.IsNullOrWhiteSpace(value.LiquidFamilyId))).Select(static value => (value.X, value.Y)).ToHashSet();
            HashSet<(int X, int Y)> raisedCoordinates = package.WallDescriptors.Where(value => value.LevelId == sourceLevel.LevelId && value.Kind == "Raised" && value.RaisedHeightIndex is not null).Select(static value => (value.X, value.Y)).ToHashSet();
            // When several doors share a coordinate, the one with the lowest ordinal DoorId is
            // kept. Transitions below follow the same rule.
            Dictionary<(int X, int Y), ArenaNormalizedDoor> doorsByCoordinate = package.DoorDescriptors.Where(value => value.LevelId == sourceLevel.LevelId).GroupBy(static value => (value.X, value.Y)).ToDictionary(static group => group.Key, static group => group.OrderBy(static value => value.DoorId, StringComparer.Ordinal).First());
            Dictionary<(int X, int Y), ArenaNormalizedTransition> transitionsByCoordinate = package.LevelTransitions.Where(value => value.LevelId == sourceLevel.LevelId).GroupBy(static value => (value.X, value.Y)).ToDictionary(static group => group.Key, static group => group.OrderBy(static value => value.TransitionId, StringComparer.Ordinal).First());
            HashSet<string> walkableIds = topology.WalkableCellIds.ToHashSet(StringComparer.Ordinal);
            HashSet<string> wallIds = topology.WallCellIds.ToHashSet(StringComparer.Ordinal);
            List<ArenaAutomapCellV02> automapCells = new(cells.Length);
            foreach (ArenaNormalizedCell cell in cells)
            {
                // Precedence is water, then raised, then wall, then walkable. A door at the
                // coordinate then overrides that, and a transition overrides even a door. So a
                // wall cell holding both a door and a transition ends up as Transition.
                ArenaAutomapCellVisualV02 visual = floorChannelCoordinates.Contains((cell.X, cell.Y)) ? ArenaAutomapCellVisualV02.Water : raisedCoordinates.Contains((cell.X, cell.Y)) ? ArenaAutomapCellVisualV02.Raised : wallIds.Contains(cell.CellId) ? ArenaAutomapCellVisualV02.Wall : ArenaAutomapCellVisualV02.Walkable;
                if (doorsByCoordinate.ContainsKey((cell.X, cell.Y))) visual = ArenaAutomapCellVisualV02.DoorClosed;
                if (transitionsByCoordinate.ContainsKey((cell.X, cell.Y))) visual = ArenaAutomapCellVisualV02.Transition;
                // A cell is marked traversable when it is walkable with its door open or when wet.
                // This is the same test the walkable count check below relies on.
                automapCells.Add(new ArenaAutomapCellV02(cell.CellId, cell.LevelId, cell.X, cell.Y, visual, cell.WalkableWhenDoorOpen || cell.WalkableWhenWet, "NORMALIZED_MAP_AUTOMAP_TOPOLOGY_V01"));
            }
            ArenaAutomapDoorV02[] doors = package.DoorDescriptors.Where(value => value.LevelId == sourceLevel.LevelId).OrderBy(static value => value.DoorId, StringComparer.Ordinal).Select(static value => new ArenaAutomapDoorV02(value.DoorId, value.LevelId, value.X, value.Y, value.Orientation, value.InitialState)).ToArray();
            ArenaAutomapTransitionV02[] transitions = package.LevelTransitions.Where(value => value.LevelId == sourceLevel.LevelId).OrderBy(static value => value.TransitionId, StringComparer.Ordinal).Select(static value => new ArenaAutomapTransitionV02(value.TransitionId, value.LevelId, value.X, value.Y, value.Kind)).ToArray();
            // Both ID lists are sorted ordinally before comparison, so their order in the topology
            // is irrelevant. A missing or extra ID still fails.
            if (!topology.DoorIds.OrderBy(static value => value, StringComparer.Ordinal).SequenceEqual(doors.Select(static value => value.DoorId), StringComparer.Ordinal) ||
                !topology.TransitionIds.OrderBy(static value => value, StringComparer.Ordinal).SequenceEqual(transitions.Select(static value => value.TransitionId), StringComparer.Ordinal)) throw new InvalidDataException($"Normalized automap references disagree with map records for {sourceLevel.LevelId}.");
            // Membership and uniqueness were already checked by RequireOwnedIds, so this compares
            // only counts. Walkable IDs must equal the number of traversable cells, and wall IDs
            // the number of solid cells.
            if (walkableIds.Count != cells.Count(static value => value.WalkableWhenDoorOpen || value.WalkableWhenWet) || wallIds.Count != cells.Count(static value => value.Solid)) throw new InvalidDataException($"Normalized automap cell classification disagrees with map topology for {sourceLevel.LevelId}.");
            levels.Add(new(sourceLevel.LevelId, sourceLevel.LevelIndex, sourceLevel.Width, sourceLevel.Height, automapCells, doors, transitions, walkableIds.Count, wallIds.Count));
        }
        ArenaAutomapPackageV02 result = new(SchemaId, CompilerId, package.Identity.MapId, package.Identity.DisplayName, package.Identity.SchemaId, levels, "ARENA_WORLD_RUNTIME_STATE_V01.MAPS[MAP_ID].AUTOMAP_REVEAL_GRADE_BY_CELL_ID; EXPLORED_CELL_IDS retained for legacy-save compatibility", "ACD.UNPACKED.EXE:1000:3491-34E2 FIXED_9X9_MONOTONIC_GRADES_7_14_21; ENVIRONMENT_MODE_05E6_4_FULL_LEVEL_REVEAL", MaximumRetainedVisitedLevels, 0);
        result.Validate();
        return result;
    }

    public static ArenaAutomapProjectionV02 Project(ArenaNormalizedMapPackage sourcePackage, ArenaAutomapPackageV02 automapPackage, string levelId, ArenaPersistentMapStateV01 persistentState, int playerArenaX, int playerArenaY, int playerFacing, float panX, float panY, float zoom, IEnumerable<ArenaAutomapAnnotationProjectionV02>? annotations = null)
    {
        // Package validation runs first, so a malformed automap package fails before any state is
        // read.
        automapPackage.Validate();
        // The source package, the automap package and the persistent state must all name the same
        // map.
        if (!string.Equals(sourcePackage.Identity.MapId, automapPackage.MapId, StringComparison.Ordinal) || !string.Equals(persistentState.MapId, automapPackage.MapId, StringComparison.Ordinal)) throw new InvalidOperationException("AUTOMAP_PROJECTION_OWNER_MISMATCH");
        ArenaAutomapLevelPackageV02 level = automapPackage.RequireLevel(levelId);
        ArenaCoordinateBridgeV01.ValidatePackageCoordinateContract(sourcePackage.CoordinateSystem.ArenaUnitsPerCell, sourcePackage.CoordinateSystem.Origin, sourcePackage.CoordinateSystem.XAxis, sourcePackage.CoordinateSystem.YAxis);
        // Unlike a reveal, projection clamps the player into the level bounds, so a position off
        // the grid is drawn on the nearest edge cell.
        int playerCellX = Math.Clamp(ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaX), 0, level.Width - 1);
        int playerCellY = Math.Clamp(ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaY), 0, level.Height - 1);
        // These grades are already filtered to this level and to valid grade values, and include
        // legacy explored cells at the full grade.
        IReadOnlyDictionary<string, byte> revealedCells = RevealGradesForLevel(level, persistentState);
        Dictionary<(int X, int Y), ArenaAutomapCellV02> cellsByCoordinate = level.Cells.ToDictionary(static value => (value.X, value.Y));
        var revealed = level.Cells.Where(value => revealedCells.ContainsKey(value.CellId)).Select(static value => (value.X, value.Y)).ToHashSet();
        // Doors were stored in DoorId order by Compile, so First picks the same door per
        // coordinate that Compile did.
        var doorsByCoordinate = level.Doors.GroupBy(static value => (value.X, value.Y)).ToDictionary(static group => group.Key, static group => group.First());
        var transitionsByCoordinate = level.Transitions.GroupBy(static value => (value.X, value.Y)).ToDictionary(static group => group.Key, static group => group.First());
        List<ArenaAutomapProjectionCellV02> cells = [];
        foreach ((int X, int Y) in revealed.OrderBy(static value => value.Y).ThenBy(static value => value.X))
        {
            ArenaAutomapCellV02 cell = cellsByCoordinate[(X, Y)];
            ArenaAutomapCellVisualV02 visual = cell.Visual;
            // A door's live open state comes from persistent state. A door with no entry falls
            // back to whether its initial state is "OPEN", compared without regard to case.
            if (doorsByCoordinate.TryGetValue((X, Y), out ArenaAutomapDoorV02 door)) visual = persistentState.DoorOpenById.GetValueOrDefault(door.DoorId, string.Equals(door.InitialState, "OPEN", StringComparison.OrdinalIgnoreCase)) ? ArenaAutomapCellVisualV02.DoorOpen : ArenaAutomapCellVisualV02.DoorClosed;
            // A transition outranks the door state, matching the precedence used in Compile.
            if (transitionsByCoordinate.ContainsKey((X, Y))) visual = ArenaAutomapCellVisualV02.Transition;
            // The grade is copied per cell so the renderer can shade by 7, 14 or 21, and the last
            // flag marks the player's cell.
            cells.Add(new(cell.CellId, cell.X, cell.Y, visual, revealedCells[cell.CellId], cell.X == playerCellX && cell.Y == playerCellY));
        }
        // Null annotations become an empty set. They are sorted by StableId so output order is
        // repeatable.
        ArenaAutomapAnnotationProjectionV02[] safeAnnotations = (annotations ?? []).OrderBy(static value => value.StableId, StringComparer.Ordinal).ToArray();
        // Facing is clamped to 0..511 and zoom to 0.5..3. The final count is the source walkable
        // total minus revealed traversable cells, floored at zero: 120 walkable with 30 revealed
        // gives 90.
        return new("ARENA_AUTOMAP_PROJECTION_V02", automapPackage.MapId, automapPackage.DisplayName, level.LevelId, level.LevelIndex, level.Width, level.Height, playerCellX, playerCellY, Math.Clamp(playerFacing, 0, 511), ClampPan(panX, level.Width), ClampPan(panY, level.Height), Math.Clamp(zoom, 0.5f, 3.0f), cells, revealedCells.Count, Math.Max(0, level.SourceWalkableCount - level.Cells.Count(value => revealedCells.ContainsKey(value.CellId) && value.Traversable)), safeAnnotations);
    }

    public static string RevealCurrentCell(ArenaNormalizedMapPackage package, string levelId, ArenaPersistentMapStateV01 persistentState, int playerArenaX, int playerArenaY)
    {
        ArenaAutomapRevealResultV02 result = TryRevealCurrentCell(package, levelId, persistentState, playerArenaX, playerArenaY);
        // A rejected reveal becomes an exception whose message is the result's diagnostic code.
        return result.Accepted ? result.CellId : throw new InvalidOperationException(result.DiagnosticCode);
    }

    public static ArenaAutomapRevealResultV02 TryRevealCurrentCell(ArenaNormalizedMapPackage package, string levelId, ArenaPersistentMapStateV01 persistentState, int playerArenaX, int playerArenaY)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (persistentState is null) throw new ArgumentNullException(nameof(persistentState));
        // The level must be listed in the package. A listed level that has no cells in the
        // registry still throws later, from the cached index.
        if (string.IsNullOrWhiteSpace(levelId) || !package.Levels.Any(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal))) throw new KeyNotFoundException($"Automap level {levelId} is not registered for {package.Identity.MapId}.");
        if (!string.Equals(package.Identity.MapId, persistentState.MapId, StringComparison.Ordinal)) throw new InvalidOperationException("AUTOMAP_PERSISTENT_MAP_OWNER_MISMATCH");
        ArenaCoordinateBridgeV01.ValidatePackageCoordinateContract(package.CoordinateSystem.ArenaUnitsPerCell, package.CoordinateSystem.Origin, package.CoordinateSystem.XAxis, package.CoordinateSystem.YAxis);
        // No clamping here: a position off the grid misses the index and is reported as
        // OutsideTopology with an empty cell ID.
        int playerCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaX);
        int playerCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaY);
        IReadOnlyDictionary<(int X, int Y), ArenaNormalizedCell> cellIndex = RevealCellIndexByRegistry.GetValue(package.CellRegistry, _ => new ArenaAutomapCellIndexV02(package.CellRegistry)).RequireLevel(levelId);
        if (!cellIndex.TryGetValue((playerCellX, playerCellY), out ArenaNormalizedCell? currentCell))
            return new(ArenaAutomapRevealStatusV02.OutsideTopology, package.Identity.MapId, levelId, "", playerCellX, playerCellY);
        // Standing on a cell that is neither door-open walkable nor wet walkable is rejected
        // without touching persistent state.
        if (!currentCell.WalkableWhenDoorOpen && !currentCell.WalkableWhenWet)
            return new(ArenaAutomapRevealStatusV02.Nontraversable, package.Identity.MapId, levelId, currentCell.CellId, playerCellX, playerCellY);
        // When the explored-ID collection holds more entries than the grade map, explored IDs
        // without a grade are first given the full grade.
        if (persistentState.ExploredCellIds.Count > persistentState.AutomapRevealGradeByCellId.Count) MigrateLegacyExploration(persistentState);
        // With environment mode 4 every registry cell of the level gets the full grade; otherwise
        // only the kernel around the player is stamped.
        bool improved = package.Identity.EncounterEnvironmentProfile.EnvironmentMode05E6 == 4
            ? RevealWholeLevel(cellIndex.Values, persistentState)
            : ApplyRevealKernel(cellIndex, persistentState, playerCellX, playerCellY);
        // Revealed means at least one cell's grade went up on this call; AlreadyRevealed means
        // nothing changed.
        return new(improved ? ArenaAutomapRevealStatusV02.Revealed : ArenaAutomapRevealStatusV02.AlreadyRevealed, package.Identity.MapId, levelId, currentCell.CellId, playerCellX, playerCellY);
    }

    /// <summary>
    /// Keeps an ordered visit history with the newest entry last. Every earlier entry for the same
    /// map and level is removed before appending. Once there are more than 16 entries, the oldest
    /// are dropped from the front: a 17th distinct visit evicts index 0.
    /// </summary>
    public static void RecordVisitedLevel(IList<ArenaAutomapVisitedLevelV02> history, string mapId, string levelId, long visitSequence)
    {
        for (int index = history.Count - 1; index >= 0; index--)
            if (history[index].MapId == mapId && history[index].LevelId == levelId)
                history.RemoveAt(index);
        history.Add(new(mapId, levelId, visitSequence));
        while (history.Count > MaximumRetainedVisitedLevels) history.RemoveAt(0);
    }

    /// <summary>
    /// Fails if any ID repeats or names a cell outside the level's own cells.
    /// </summary>
    private static void RequireOwnedIds(IEnumerable<string> ids, IReadOnlyDictionary<string, ArenaNormalizedCell> owned, string levelId, string role)
    {
        string[] values = ids.ToArray();
        if (values.Distinct(StringComparer.Ordinal).Count() != values.Length || values.Any(value => !owned.ContainsKey(value))) throw new InvalidDataException($"Automap {role} IDs are invalid for {levelId}.");
    }

    /// <summary>
    /// Kernel offset (x, y) maps to cell (player + x - 4, player + y - 4): with the player at
    /// (10,5), kernel cell (0,3) reaches (6,4). Walls inside the kernel are graded too, since no
    /// traversability test is made here.
    /// </summary>
    private static bool ApplyRevealKernel(IReadOnlyDictionary<(int X, int Y), ArenaNormalizedCell> levelCells, ArenaPersistentMapStateV01 persistentState, int playerCellX, int playerCellY)
    {
        bool improved = false;
        for (int yOffset = 0; yOffset < 9; yOffset++)
            for (int xOffset = 0; xOffset < 9; xOffset++)
            {
                byte grade = RevealKernel[yOffset * 9 + xOffset];
                // Zero kernel entries and positions with no registry cell, such as those past the
                // map edge, are skipped.
                if (grade == 0 || !levelCells.TryGetValue((playerCellX + xOffset - 4, playerCellY + yOffset - 4), out ArenaNormalizedCell? cell)) continue;
                // A non-short-circuit OR, so every kernel cell is still raised after the first
                // improvement.
                improved |= RaiseRevealGrade(cell.CellId, grade, persistentState);
            }
        return improved;
    }

    private static bool RevealWholeLevel(IEnumerable<ArenaNormalizedCell> levelCells, ArenaPersistentMapStateV01 persistentState)
    {
        bool improved = false;
        foreach (ArenaNormalizedCell cell in levelCells) improved |= RaiseRevealGrade(cell.CellId, RevealGradeFull, persistentState);
        return improved;
    }

    /// <summary>
    /// Returns true only if the stored grade went up. The ID joins the explored collection even
    /// when its grade does not change. With 14 stored, a 7 leaves it at 14 and returns false, while
    /// a 21 replaces it.
    /// </summary>
    private static bool RaiseRevealGrade(string cellId, byte grade, ArenaPersistentMapStateV01 persistentState)
    {
        persistentState.ExploredCellIds.Add(cellId);
        if (persistentState.AutomapRevealGradeByCellId.TryGetValue(cellId, out byte existing) && existing >= grade) return false;
        persistentState.AutomapRevealGradeByCellId[cellId] = grade;
        return true;
    }

    /// <summary>
    /// TryAdd never overwrites, so cells that already have a grade keep it during migration.
    /// </summary>
    private static void MigrateLegacyExploration(ArenaPersistentMapStateV01 persistentState) { foreach (string cellId in persistentState.ExploredCellIds) persistentState.AutomapRevealGradeByCellId.TryAdd(cellId, RevealGradeFull); }
    private static Dictionary<string, byte> RevealGradesForLevel(ArenaAutomapLevelPackageV02 level, ArenaPersistentMapStateV01 persistentState)
    {
        HashSet<string> levelCellIds = level.Cells.Select(static value => value.CellId).ToHashSet(StringComparer.Ordinal);
        // Only this level's cells with a value of exactly 7, 14 or 21 pass. A stored 5 is dropped
        // here, and the line below then turns it into 21 if that cell is also in the explored
        // collection.
        Dictionary<string, byte> grades = persistentState.AutomapRevealGradeByCellId.Where(pair => levelCellIds.Contains(pair.Key) && pair.Value is RevealGradeDim or RevealGradeMedium or RevealGradeFull).ToDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.Ordinal);
        foreach (string cellId in persistentState.ExploredCellIds.Where(levelCellIds.Contains)) grades.TryAdd(cellId, RevealGradeFull);
        return grades;
    }

    /// <summary>
    /// NaN and infinite pans become 0, and pans are kept within plus or minus the level size: width
    /// 32 with pan 50 gives 32.
    /// </summary>
    private static float ClampPan(float value, int dimension) => Math.Clamp(float.IsFinite(value) ? value : 0.0f, -dimension, dimension);

    /// <summary>Metadata-validated successor, duplicate-coordinate, and shared-transition index for normalized maps.</summary>
    private sealed class ArenaAutomapCellIndexV02
    {
        /// <summary>
        /// Maps each level ID (ordinal comparison) to its cells keyed by coordinate.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyDictionary<(int X, int Y), ArenaNormalizedCell>> levels = new(StringComparer.Ordinal);
        /// <summary>
        /// Groups registry cells by level and throws on the first coordinate that two cells of one
        /// level share. A bad registry therefore fails when the index is first built.
        /// </summary>
        public ArenaAutomapCellIndexV02(IReadOnlyList<ArenaNormalizedCell> cells)
        {
            foreach (var level in cells.GroupBy(static value => value.LevelId, StringComparer.Ordinal))
            {
                Dictionary<(int X, int Y), ArenaNormalizedCell> byCoordinate = [];
                foreach (ArenaNormalizedCell cell in level)
                    if (!byCoordinate.TryAdd((cell.X, cell.Y), cell))
                        throw new InvalidDataException($"AUTOMAP_DUPLICATE_CELL_COORDINATE:{level.Key}:{cell.X}:{cell.Y}");
                levels.Add(level.Key, byCoordinate);
            }
        }
        /// <summary>
        /// A level with no cells in the registry has no entry here, so asking for it throws rather
        /// than returning an empty index.
        /// </summary>
        public IReadOnlyDictionary<(int X, int Y), ArenaNormalizedCell> RequireLevel(string levelId)
            => levels.TryGetValue(levelId, out IReadOnlyDictionary<(int X, int Y), ArenaNormalizedCell>? value)
                ? value
                : throw new KeyNotFoundException($"Automap level {levelId} has no normalized cell registry.");
    }
}
