namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// A humanoid built by the combat generator, with the generator states before and after the
/// attribute stage and after the whole constructor.
/// </summary>
public sealed record ArenaHumanoidCombatProfileV01(
    string GeneratorId,
    string StableInstanceId,
    int OriginalClassId,
    int FullClassCode,
    int HitDie,
    int SourceActorLevel,
    ArenaHumanoidSexV01 Sex,
    int RaceId,
    int DerivedAttributeBase,
    byte[] BaseAttributes,
    byte[] EffectiveAttributes,
    byte EffectiveSpeed,
    int MaximumHealth,
    uint Experience,
    int DamageMinimum,
    int DamageMaximumExclusive,
    int GeneratedGoldAmount,
    ArenaGeneratedHumanoidItemV01[] GeneratedEquipment,
    string[] DeferredEquipment,
    uint ConstructorRngPrestate,
    uint PostAttributeRngState,
    ulong PostAttributeRngConsumptionCount,
    uint ConstructorFullRngPoststate,
    ulong ConstructorFullRngConsumptionCount,
    string LevelAuthorityStatus,
    string CombatAuthorityStatus,
    string[] SourceEvidence);
