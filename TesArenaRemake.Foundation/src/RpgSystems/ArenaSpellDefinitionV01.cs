namespace TesArenaRemake.Foundation.RpgSystems;

public sealed record ArenaSpellDefinitionV01(
    string SpellId,
    byte OriginalId,
    string Name,
    ArenaSpellTargetV01 Target,
    ArenaSpellElementV01 Element,
    ushort StoredPointCost,
    byte BehaviorFlagsLow,
    byte BehaviorFlagsHigh,
    IReadOnlyList<ArenaSpellEffectSlotV01> Effects);

/// <summary>One of a spell's three effect positions; P0..P5 are the formula parameters.</summary>
public sealed record ArenaSpellEffectSlotV01(
    int Slot,
    byte EffectId,
    byte Subtype,
    byte AuxiliarySelector,
    ushort P0,
    ushort P1,
    ushort P2,
    ushort P3,
    ushort P4,
    ushort P5)
{
    public bool Active { get; init; } = true;
}

/// <summary>
/// Original effect ids. An id is a byte in the spell records, and OriginalEffectCount (25) of them
/// exist; 8 is unused.
/// </summary>
public enum ArenaSpellEffectIdV01 : byte
{
    TemporaryCondition = 0,
    ElementalDamage = 1,
    Chameleon = 2,
    SilenceCancel = 3,
    ElementalBane = 4,
    Invisibility = 5,
    WaterWalking = 6,
    WaterBreathing = 7,
    ResistMagic = 9,
    TemporaryEffect = 10,
    ResistCold = 11,
    AbilityPower = 12,
    ResistFire = 13,
    ResistPoison = 14,
    ResistShock = 15,
    ResistParalysis = 16,
    Paralysis = 17,
    Levitate = 18,
    Slowfall = 19,
    AttributePower = 20,
    Silence = 21,
    SpellAbsorption = 22,
    Reflection = 23,
    SpellResistance = 24,
}

/// <summary>Dynamic actor types that have their own elemental rules.</summary>
public enum ArenaOriginalActorTypeV01 : byte { FireAtronach = 17, IceAtronach = 18, IceGhost = 19 }
