/*
 * Compiles the automap topology from an imported sample package and checks cell visuals, reveal by
 * world position, and projection. Reveals write into an ArenaPersistentMapStateV01 that the
 * projection reads back, so projection must follow the reveal calls.
 */
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace Foundation.Tests.MapModel;

public sealed class AutomapTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "mapmodel-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void CompilesTheAutomapRevealsACellAndProjectsIt()
    {
        var package = MapModelSamples.Import(MapModelSamples.ArenaDirectory(root));
        var automap = ArenaGenericAutomapTopologyV02.Compile(package);
        // The level has one automap cell per map cell, 30 in all. Cell (1,2) is a closed door and
        // (0,0) a wall.
        var level = automap.RequireLevel("ARENA-MAP-TEST:L000");
        Assert.Equal(30, level.Cells.Count);
        Assert.Equal(ArenaAutomapCellVisualV02.DoorClosed, level.Cells.Single(cell => (cell.X, cell.Y) == (1, 2)).Visual);
        Assert.Equal(ArenaAutomapCellVisualV02.Wall, level.Cells.Single(cell => (cell.X, cell.Y) == (0, 0)).Visual);

        var state = new ArenaPersistentMapStateV01 { MapId = MapModelSamples.MapId };
        // World position (192,192) falls in cell (1,1). Revealing it a second time reports
        // AlreadyRevealed.
        var reveal = ArenaGenericAutomapTopologyV02.TryRevealCurrentCell(package, level.LevelId, state, 192, 192);
        Assert.Equal((ArenaAutomapRevealStatusV02.Revealed, "ARENA-MAP-TEST:L000:cell:01:01"), (reveal.Status, reveal.CellId));
        Assert.Equal(ArenaAutomapRevealStatusV02.AlreadyRevealed,
            ArenaGenericAutomapTopologyV02.TryRevealCurrentCell(package, level.LevelId, state, 192, 192).Status);
        // (64,64) falls in the wall cell (0,0), so the Try form returns not accepted while
        // RevealCurrentCell throws.
        var wall = ArenaGenericAutomapTopologyV02.TryRevealCurrentCell(package, level.LevelId, state, 64, 64);
        Assert.False(wall.Accepted);
        Assert.Throws<InvalidOperationException>(() => ArenaGenericAutomapTopologyV02.RevealCurrentCell(package, level.LevelId, state, 64, 64));

        // The projection holds one cell for each revealed cell in state. The player's cell is
        // shown at full reveal grade.
        var projection = ArenaGenericAutomapTopologyV02.Project(package, automap, level.LevelId, state, 192, 192, 0, 0, 0, 1);
        Assert.Equal(state.AutomapRevealGradeByCellId.Count, projection.Cells.Count);
        var player = Assert.Single(projection.Cells, cell => cell.IsPlayerCell);
        Assert.Equal((1, 1, ArenaGenericAutomapTopologyV02.RevealGradeFull), (player.X, player.Y, player.RevealGrade));
    }
}
