namespace TesArenaRemake.Foundation.GameStart;

/// <summary>Map position in Arena units.</summary>
public readonly record struct ArenaMapPositionV01(int X, int Y);
