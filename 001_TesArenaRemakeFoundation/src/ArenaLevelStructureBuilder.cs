/*
 * Turns each MIF level into a structure record holding its size and the resolved cells of its
 * FLOR, MAP1 and MAP2 grids. Build first indexes the INF metadata by normalized filename. Then,
 * level by level, it picks an INF through the level's info references, finds the three layer grids
 * by level index and tag, and passes each grid it finds to LayerCellResolver. The level's width
 * and height come from the first grid present, or from the MIF header when the level has none.
 */
using TesArenaRemake.Serialization;

namespace TesArenaRemake.Foundation;

public static class ArenaLevelStructureBuilder
{
    public static IReadOnlyList<ArenaLevelStructureMetadata> Build(
        MifMetadata mif,
        IReadOnlyList<MifLayerGridMetadata> layerGrids,
        IReadOnlyList<InfMetadata> infoMetadata)
    {
        // Names are normalized so "X" and "X.INF" share a key. When several INFs collide under the
        // case-insensitive comparer, the first in input order is kept, so ToDictionary never sees
        // a duplicate key.
        var infoByName = infoMetadata
            .GroupBy(info => NormalizeInfoName(info.Filename), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var structures = new List<ArenaLevelStructureMetadata>();

        foreach (var level in mif.Levels)
        {
            var inf = ResolveInfo(level, infoByName, infoMetadata);
            var flor = FindGrid(layerGrids, level.Index, "FLOR");
            var map1 = FindGrid(layerGrids, level.Index, "MAP1");
            var map2 = FindGrid(layerGrids, level.Index, "MAP2");
            // Size priority is FLOR, then MAP1, then MAP2, then the header. For example, with no
            // FLOR grid and a 64x64 MAP1 grid the level is 64 wide whatever the header says.
            // Height follows the same chain on its own.
            var width = flor?.Width ?? map1?.Width ?? map2?.Width ?? mif.Header.MapWidth;
            var height = flor?.Height ?? map1?.Height ?? map2?.Height ?? mif.Header.MapHeight;

            structures.Add(new ArenaLevelStructureMetadata(
                level.Index,
                width,
                height,
                ResolveOptionalGrid(level.Index, "FLOR", flor, inf),
                ResolveOptionalGrid(level.Index, "MAP1", map1, inf),
                ResolveOptionalGrid(level.Index, "MAP2", map2, inf)));
        }

        return structures;
    }

    private static IReadOnlyList<LayerCellReferenceMetadata> ResolveOptionalGrid(int levelIndex, string layerTag, MifLayerGridMetadata? grid, InfMetadata? inf)
    {
        // A missing layer gives an empty list rather than null, so consumers can iterate any of
        // the three cell lists without null checks.
        if (grid == null) return new List<LayerCellReferenceMetadata>();
        return LayerCellResolver.ResolveCells(levelIndex, layerTag, grid.Width, grid.Height, grid.Words, inf);
    }

    private static MifLayerGridMetadata? FindGrid(IReadOnlyList<MifLayerGridMetadata> grids, int levelIndex, string layerTag)
    {
        // The tag match is ordinal and case-sensitive; if grids repeat for a level and tag, the
        // first one wins.
        return grids.FirstOrDefault(grid => grid.LevelIndex == levelIndex && string.Equals(grid.LayerTag, layerTag, StringComparison.Ordinal));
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

        // Info references are tried in order. If none matches, the first INF of the whole input is
        // used even though it may not belong to this level; the result is null only when no INF
        // was supplied.
        return fallback.Count > 0 ? fallback[0] : null;
    }

    private static string NormalizeInfoName(string filename)
    {
        return filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? filename : $"{filename}.INF";
    }
}
