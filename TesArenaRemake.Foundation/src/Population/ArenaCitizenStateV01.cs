namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// What stays fixed for a generated citizen: its id, gender, sprite, source flags, the 15-bit
/// name seed, the facing it was generated with and its pool ordinal.
/// </summary>
public sealed record ArenaCitizenIdentityV01(
    string StableId,
    ArenaCitizenGenderV01 Gender,
    byte AssetIndex,
    string PresentationSource,
    ushort Flags,
    ushort NameSeed,
    ushort InitialAngle,
    int PoolOrdinal);

/// <summary>
/// The live state of one citizen, changed by movement and violence.
/// </summary>
public sealed class ArenaCitizenStateV01
{
    public ArenaCitizenIdentityV01 Identity { get; set; } = null!;
    public int X { get; set; }
    public int Y { get; set; }
    public ushort Angle { get; set; }
    public byte Frame { get; set; }
    public ushort Flags { get; set; }
    public ArenaCitizenDispositionV01 Disposition { get; set; }
    public int CorpseGold { get; set; }

    public ArenaCitizenStateV01 Clone() => (ArenaCitizenStateV01)MemberwiseClone();
}

/// <summary>
/// The location a citizen pool is generated for; the two functions answer for map cells.
/// </summary>
public sealed class ArenaCitizenPoolRequestV01
{
    public string MapId { get; init; } = "";
    public int LevelIndex { get; init; }
    public ArenaCitizenGenerationModeV01 Mode { get; init; }
    public int MapWidthCells { get; init; }
    public int MapHeightCells { get; init; }
    public int PlayerX { get; init; }
    public int PlayerY { get; init; }
    public string ClimateFamily { get; init; } = "TEMPERATE";
    public int WeatherDisplayCode { get; init; }
    public Func<int, int, bool> CellAcceptsCitizen { get; init; } = (_, _) => false;
    public Func<int, int, float> SurfaceElevation { get; init; } = (_, _) => 0f;
}

public sealed record ArenaCitizenTimeProjectionV01(
    long WorldMinutes,
    int MinuteOfDay,
    ArenaCitizenTimeBandV01 Band,
    ArenaCitizenGenerationModeV01 Mode,
    int CitizenCount);

public sealed record ArenaCitizenMaterializationV01(
    IReadOnlyList<ArenaCitizenStateV01> Citizens,
    IReadOnlyList<float> Elevations,
    uint RngPrestate,
    uint RngPoststate,
    ulong RngConsumptionCount,
    int RejectedCandidates);

public sealed record ArenaCitizenRematerializationV01(
    IReadOnlyList<ArenaCitizenStateV01> Replacements,
    IReadOnlyList<float> Elevations,
    uint RngPrestate,
    uint RngPoststate,
    ulong RngConsumptionCount,
    int RejectedCandidates);

/// <summary>
/// The player's input and state that decide whether a citizen stops.
/// </summary>
public readonly record struct ArenaCitizenControlV01(
    bool InteractionCursorActive,
    int PlayerTargetMoveSpeed,
    bool PrimaryActionPressed,
    bool PlayerWeaponDrawn,
    bool PlayerInvisible);

public sealed record ArenaCitizenMovementDecisionV01(
    int X,
    int Y,
    ushort Angle,
    byte Frame,
    ushort Flags,
    bool Stopped,
    bool CollisionAdjusted);

public sealed record ArenaCitizenViolenceResultV01(
    ArenaCitizenViolenceOutcomeV01 Outcome,
    ArenaCitizenDispositionV01 Disposition,
    bool CorpseCreated,
    int CorpseGold,
    string Code);
