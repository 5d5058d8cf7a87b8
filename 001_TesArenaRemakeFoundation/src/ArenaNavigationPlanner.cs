/*
 * Derives a navigation plan for each level from already-built level structures: spawn markers,
 * level-transition markers and item markers. Build walks the structures, finds the matching MIF
 * level and its INF using the same lookup as the structure builder, and gives spawn markers only
 * to the MIF's starting level. Transitions come from MAP1 wall cells whose side texture equals the
 * INF's *LEVELUP or *LEVELDOWN special texture, plus every MAP1 door cell. Items come from MAP1
 * cells whose flat entry carries an item ID. Only Map1Cells is read; FLOR and MAP2 cells play no
 * part.
 */
using TesArenaRemake.Serialization;

namespace TesArenaRemake.Foundation;

public static class ArenaNavigationPlanner
{
    public static IReadOnlyList<ArenaNavigationPlanMetadata> Build(
        MifMetadata mif,
        IReadOnlyList<ArenaLevelStructureMetadata> structures,
        IReadOnlyList<InfMetadata> infoMetadata)
    {
        var infoByName = infoMetadata
            .GroupBy(info => NormalizeInfoName(info.Filename), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var plans = new List<ArenaNavigationPlanMetadata>();

        foreach (var structure in structures)
        {
            var level = mif.Levels.FirstOrDefault(candidate => candidate.Index == structure.LevelIndex);
            // A structure with no matching MIF level skips the info-reference lookup and falls
            // back to the first INF, or to null.
            var inf = level == null ? infoMetadata.Count > 0 ? infoMetadata[0] : null : ResolveInfo(level, infoByName, infoMetadata);
            // Every level other than the starting one gets an empty spawn list, not null.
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
            // A start point whose X and Y are both exactly 0 counts as having no Arena
            // coordinates.
            var hasArenaCoordinates = startPoint.X != 0 || startPoint.Y != 0;
            // The bounds check compares the Unity coordinates with the structure's cell size and
            // is half-open: on a 64-wide level, UnityX 63 is inside and 64 is outside.
            var insideFootprint = startPoint.UnityX >= 0 && startPoint.UnityY >= 0 && startPoint.UnityX < structure.Width && startPoint.UnityY < structure.Height;
            markers.Add(new ArenaSpawnMarkerMetadata(
                structure.LevelIndex,
                startPoint.Index,
                startPoint.X,
                startPoint.Y,
                startPoint.UnityX,
                startPoint.UnityY,
                hasArenaCoordinates,
                insideFootprint,
                structure.LevelIndex == startingLevelIndex && startPoint.Index == 0));
        }
        return markers;
    }

    private static List<ArenaTransitionMarkerMetadata> BuildTransitionMarkers(ArenaLevelStructureMetadata structure, InfMetadata? inf)
    {
        var levelUpTexture = TryGetSpecialTextureId(inf, "*LEVELUP");
        var levelDownTexture = TryGetSpecialTextureId(inf, "*LEVELDOWN");
        var markers = new List<ArenaTransitionMarkerMetadata>();

        foreach (var cell in structure.Map1Cells)
        {
            if (cell.Reference.Kind != "Wall") continue;
            // Only the first texture with the Side role is compared, using its clamped ID. Wall
            // references built by LayerReferenceResolver carry exactly one Side texture.
            var wallTextureId = cell.Reference.Textures.FirstOrDefault(texture => texture.Role == "Side")?.ClampedTextureId;
            // If both special textures share an ID, LevelUp wins. When the INF or its key is
            // missing, the lookup gives null and the cell yields no marker.
            if (wallTextureId.HasValue && levelUpTexture.HasValue && wallTextureId.Value == levelUpTexture.Value)
            {
                markers.Add(MakeTransition("LevelUp", cell));
            }
            else if (wallTextureId.HasValue && levelDownTexture.HasValue && wallTextureId.Value == levelDownTexture.Value)
            {
                markers.Add(MakeTransition("LevelDown", cell));
            }
        }

        // Doors are gathered in a second pass, so every stair marker comes before every door
        // marker in the list, whatever their positions.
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
            var flat = cell.Reference.Flat?.Entry;
            // The pattern binds a non-null item ID. Cells with no flat, no INF entry or no item ID
            // are skipped.
            if (flat?.ItemId is { } itemId)
            {
                markers.Add(new ArenaItemMarkerMetadata(cell.LevelIndex, cell.X, cell.Y, flat.Index, itemId));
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
        // Returns null when there is no INF or the key is absent.
        return inf != null && inf.SpecialTextureIds.TryGetValue(key, out var textureId) ? textureId : null;
    }

    private static InfMetadata? ResolveInfo(MifLevelMetadata level, Dictionary<string, InfMetadata> infoByName, IReadOnlyList<InfMetadata> fallback)
    {
        foreach (var infoReference in level.InfoReferences)
        {
            if (infoByName.TryGetValue(NormalizeInfoName(infoReference), out var info))
            {
                return info;
            }
        }

        return fallback.Count > 0 ? fallback[0] : null;
    }

    /// <summary>
    /// Appends ".INF" unless the name already ends with it in any letter case, so references and
    /// filenames compare equal.
    /// </summary>
    private static string NormalizeInfoName(string filename) => filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? filename : $"{filename}.INF";
}
