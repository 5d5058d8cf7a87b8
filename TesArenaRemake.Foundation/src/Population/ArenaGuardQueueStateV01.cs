/*
 * Records for guards: a queue of remaining updates with an armed callback, the result of one tick,
 * an appearance roll, a requested batch and one placement attempt.
 */
namespace TesArenaRemake.Foundation.Population;

public sealed record ArenaGuardQueueStateV01(byte UpdatesRemaining, bool CallbackArmed);

public sealed record ArenaGuardQueueTickV01(ArenaGuardQueueStateV01 State, bool CallbackFired);

public sealed record ArenaGuardAppearanceDecisionV01(int ChancePercent, bool GuardsAppear);

public sealed record ArenaGuardBatchPlanV01(int GuardType, int GuardLevel, int RequestedGuardCount);

public sealed record ArenaGuardPlacementResultV01(bool Placed, int OffsetIndex, int CellX, int CellY, int CandidatesTried);
