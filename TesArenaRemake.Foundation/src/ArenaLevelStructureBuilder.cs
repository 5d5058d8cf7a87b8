/*
 * Builds one structure record per MIF level, holding its size and the decoded FLOR, MAP1 and MAP2
 * cells. For each level it picks an INF, finds that level's layer grids and passes each grid to
 * LayerCellResolver, which decodes every cell against that INF. A missing layer becomes an empty
 * cell list. A grid whose word count disagrees with its size makes the resolver throw, and that
 * ends the whole build.
 */
namespace TesArenaRemake.Foundation;

public static class ArenaLevelStructureBuilder
{
    public static IReadOnlyList<ArenaLevelStructureMetadata> Build(
        MifMetadata mif,
        IReadOnlyList<MifLayerGridMetadata> layerGrids,
        IReadOnlyList<InfMetadata> infoMetadata)
    {
        // Keys get .INF appended when missing and are compared case-insensitively; when two INFs
        // normalize to the same key, the first in list order is kept.
        var infoByName = infoMetadata
            .GroupBy(info => NormalizeInfoName(info.Filename), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var structures = new List<ArenaLevelStructureMetadata>();

        foreach (var level in mif.Levels)
        {
            var inf = ResolveInfo(level, infoByName, infoMetadata);
            var florGrid = FindGrid(layerGrids, level.Index, "FLOR");
            var map1Grid = FindGrid(layerGrids, level.Index, "MAP1");
            var map2Grid = FindGrid(layerGrids, level.Index, "MAP2");
            // Size comes from FLOR, then MAP1, then MAP2, then the MIF header, so a level with no
            // grids still reports the header dimensions.
            var width = florGrid?.Width ?? map1Grid?.Width ?? map2Grid?.Width ?? mif.Header.MapWidth;
            var height = florGrid?.Height ?? map1Grid?.Height ?? map2Grid?.Height ?? mif.Header.MapHeight;

            structures.Add(new ArenaLevelStructureMetadata(
                level.Index,
                width,
                height,
                ResolveOptionalGrid(level.Index, "FLOR", florGrid, inf),
                ResolveOptionalGrid(level.Index, "MAP1", map1Grid, inf),
                ResolveOptionalGrid(level.Index, "MAP2", map2Grid, inf)));
        }

        return structures;
    }

    private static IReadOnlyList<LayerCellReferenceMetadata> ResolveOptionalGrid(int levelIndex, string layerTag, MifLayerGridMetadata? grid, InfMetadata inf)
    {
        return grid is null ? new List<LayerCellReferenceMetadata>() : LayerCellResolver.ResolveCells(levelIndex, layerTag, grid.Width, grid.Height, grid.Words, inf);
    }

    private static MifLayerGridMetadata? FindGrid(IReadOnlyList<MifLayerGridMetadata> grids, int levelIndex, string layerTag)
    {
        // Unlike INF names, tags are matched ordinally and case-sensitively; with duplicate grids
        // for one level and tag, the first is used.
        return grids.FirstOrDefault(grid => grid.LevelIndex == levelIndex && string.Equals(grid.LayerTag, layerTag, StringComparison.Ordinal));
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

        // The level's INF references are tried in order; if none match, the first INF in the whole
        // list is used, and null only when that list is empty.
        return fallback.Count > 0 ? fallback[0] : null;
    }

    private static string NormalizeInfoName(string filename)
    {
        return filename.EndsWith(".INF", StringComparison.OrdinalIgnoreCase) ? filename : filename + ".INF";
    }
}
