/*
 * Immutable record pairing a map id and level id with a long visit sequence number.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

public sealed record ArenaAutomapVisitedLevelV02(string MapId, string LevelId, long VisitSequence);
