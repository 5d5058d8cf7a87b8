namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Cell-relative arrival point.
/// </summary>
public readonly record struct ArenaMapPositionV01(int X, int Y);

/// <summary>
/// Square map+cell destination for original-space doors and connectors.
/// </summary>
public sealed record ArenaMapCellDestinationV01(
    string MapId,
    string LevelId,
    string CellId,
    int CellX,
    int CellY,
    ArenaMapPositionV01 ArrivalPoint);
