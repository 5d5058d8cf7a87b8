/*
 * Derives per-level navigation markers from built level structures: spawn points, level
 * transitions and item placements. Each structure is paired with its MIF level by index to choose
 * an INF, and that INF's special texture IDs mark up and down transitions among MAP1 walls. Spawn
 * markers come from the MIF header start points and appear only in the starting level's plan.
 * Plans follow the order of the structures passed in, one per structure.
 */
namespace TesArenaRemake.Foundation;

public static class ArenaNavigationPlanner
{
    public static IReadOnlyList<ArenaNavigationPlanMetadata> Build(
        MifMetadata mif,
        IReadOnlyList<ArenaLevelStructureMetadata> structures,
        IReadOnlyList<InfMetadata> infoMetadata)
    {
        // Uses the same INF lookup as the structure builder: .INF-normalized, case-insensitive
        // keys, first duplicate kept.
        var infoByName = infoMetadata
            .GroupBy(info => NormalizeInfoName(info.Filename), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var plans = new List<ArenaNavigationPlanMetadata>();

        foreach (var structure in structures)
        {
            var level = mif.Levels.FirstOrDefault(candidate => candidate.Index == structure.LevelIndex);
            // A structure with no matching MIF level falls back to the first INF, or null if there
            // is none; the INF is used only to find transition IDs.
            var inf = level is null ? infoMetadata.Count > 0 ? infoMetadata[0] : null : ResolveInfo(level, infoByName, infoMetadata);
            var spawnMarkers = structure.LevelIndex == mif.Header.StartingLevelIndex
                ? BuildSpawnMarkers(mif.Header.StartPoints, structure, mif.Header.StartingLevelIndex)
                : new List<ArenaSpawnMarkerMetadata>();
            var transitionMarkers = BuildTransitionMarkers(structure, inf);
            var itemMarkers = BuildItemMarkers(structure);

            plans.Add(new ArenaNavigationPlanMetadata(
                structure.LevelIndex,
                mif.Header.StartingLevelIndex,
                spawnMarkers,
                transitionMarkers,
                itemMarkers));
        }

        return plans;
    }

    private static List<ArenaSpawnMarkerMetadata> BuildSpawnMarkers(IReadOnlyList<MifStartPointMetadata> startPoints, ArenaLevelStructureMetadata structure, int startingLevelIndex)
    {
        var markers = new List<ArenaSpawnMarkerMetadata>();
        foreach (var startPoint in startPoints)
        {
            // A start point at raw 0,0 is flagged as lacking coordinates but still gets a marker.
            var hasRawCoordinates = startPoint.X != 0 || startPoint.Y != 0;
            // Bounds compare the Unity-space coordinates with the structure size, so with width 64
            // a UnityX of 64 is out of bounds.
            var withinStructureBounds = startPoint.UnityX >= 0 && startPoint.UnityY >= 0 && startPoint.UnityX < structure.Width && startPoint.UnityY < structure.Height;
            // The caller builds spawn markers only for the starting level, so the last flag marks
            // the start point whose index is 0.
            markers.Add(new ArenaSpawnMarkerMetadata(structure.LevelIndex, startPoint.Index, startPoint.X, startPoint.Y, startPoint.UnityX, startPoint.UnityY, hasRawCoordinates, withinStructureBounds, structure.LevelIndex == startingLevelIndex && startPoint.Index == 0));
        }

        return markers;
    }

    private static List<ArenaTransitionMarkerMetadata> BuildTransitionMarkers(ArenaLevelStructureMetadata structure, InfMetadata? inf)
    {
        // Either ID is null when there is no INF or the key is absent, and a null ID matches no
        // cell.
        var levelUpId = TryGetSpecialTextureId(inf, "*LEVELUP");
        var levelDownId = TryGetSpecialTextureId(inf, "*LEVELDOWN");
        var markers = new List<ArenaTransitionMarkerMetadata>();

        foreach (var cell in structure.Map1Cells)
        {
            if (cell.Reference.Kind != "Wall")
            {
                continue;
            }

            // Only the first Side texture is compared, by its clamped ID; a cell that matches both
            // IDs becomes LevelUp.
            var sideTextureId = cell.Reference.Textures.FirstOrDefault(texture => texture.Role == "Side")?.ClampedTextureId;
            if (sideTextureId.HasValue && levelUpId.HasValue && sideTextureId.Value == levelUpId.Value)
            {
                markers.Add(MakeTransition("LevelUp", cell));
            }
            else if (sideTextureId.HasValue && levelDownId.HasValue && sideTextureId.Value == levelDownId.Value)
            {
                markers.Add(MakeTransition("LevelDown", cell));
            }
        }

        // A second pass puts every LevelUp and LevelDown marker ahead of every Door marker in the
        // list.
        foreach (var cell in structure.Map1Cells)
        {
            if (cell.Reference.Kind == "Door")
            {
                markers.Add(MakeTransition("Door", cell));
            }
        }

        return markers;
    }

    private static List<ArenaItemMarkerMetadata> BuildItemMarkers(ArenaLevelStructureMetadata structure)
    {
        var markers = new List<ArenaItemMarkerMetadata>();
        foreach (var cell in structure.Map1Cells)
        {
            // In MAP1 only EntityOrFlat cells carry a flat, so only those can produce item
            // markers.
            var flatEntry = cell.Reference.Flat?.Entry;
            if (flatEntry?.ItemId is not null)
            {
                markers.Add(new ArenaItemMarkerMetadata(cell.LevelIndex, cell.X, cell.Y, flatEntry.Index, flatEntry.ItemId.Value));
            }
        }

        return markers;
    }

    private static ArenaTransitionMarkerMetadata MakeTransition(string kind, LayerCellReferenceMetadata cell)
    {
        return new ArenaTransitionMarkerMetadata(cell.LevelIndex, kind, cell.X, cell.Y, cell.LayerTag, cell.Reference.Kind, cell.Reference.Value, cell.Reference.HexValue);
    }

    private static int? TryGetSpecialTextureId(InfMetadata? inf, string key)
    {
        return inf is not null && inf.SpecialTextureIds.TryGetValue(key, out var textureId) ? textureId : null;
    }

    private static InfMetadata? ResolveInfo(MifLevelMetadata level, IReadOnlyDictionary<string, InfMetadata> infoByName, IReadOnlyList<InfMetadata> fallback)
    {
        foreach (var reference in level.InfoReferences)
        {
            if (infoByName.TryGetValue(NormalizeInfoName(reference), out var info))
            {
                return info;
            }
        }

        return fallback.Count > 0 ? fallback[0] : null;
    }

    private static string NormalizeInfoName(string filename)
    {
        return filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? filename : filename + ".INF";
    }
}
