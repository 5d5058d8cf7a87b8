namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// HealthDelta is negative for damage, counted in full even past 0 health, and positive for healing,
/// counted only as far as the maximum health allowed.
/// </summary>
public sealed record ArenaCastResultV01(
    ArenaEffectResolutionV01 Resolution,
    int MagickaCost,
    int AppliedEffectCount,
    int HealthDelta,
    IReadOnlyList<Guid> EffectInstanceIds,
    string Telemetry);

public sealed record ArenaAreaCastResultV01(
    ArenaEffectResolutionV01 Resolution,
    int MagickaCost,
    int RecipientCount,
    IReadOnlyList<ArenaCastResultV01> Results,
    string Telemetry);

/// <summary>A cast whose checks passed (Prepared) and whose magicka has been debited.</summary>
public sealed record ArenaPreparedCastV01(
    bool Prepared,
    ArenaEffectResolutionV01 Resolution,
    int MagickaCost,
    byte SpellId,
    ArenaSpellTargetV01 Target,
    string Telemetry);

/// <summary>An actor that an area spell may hit, at its world position.</summary>
public sealed class ArenaAreaActorV01
{
    public bool IsPlayer { get; init; }
    public bool Active { get; init; } = true;
    public int OriginalType { get; init; }
    public ushort WorldX { get; init; }
    public ushort WorldY { get; init; }
    public ArenaGlobalRpgStateV01 State { get; init; } = new();
}
