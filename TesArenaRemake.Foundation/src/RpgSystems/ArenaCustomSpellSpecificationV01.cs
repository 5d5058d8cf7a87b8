namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>A spell being made in the spellmaker, or one read back from its 85-byte record.</summary>
public sealed class ArenaCustomSpellSpecificationV01
{
    public string Name { get; set; } = "";
    public ArenaSpellTargetV01 Target { get; set; }
    public ArenaSpellElementV01 Element { get; set; }
    public byte BehaviorFlagsLow { get; set; }
    public byte BehaviorFlagsHigh { get; set; }
    public ushort StoredPointCost { get; set; }
    public List<ArenaSpellEffectSlotV01> Effects { get; set; } = new();
}

/// <summary>Values of parameter P[ParameterIndex] are Minimum + k × Step, up to Maximum.</summary>
public sealed record ArenaSpellmakerParameterRuleV01(int ParameterIndex, ushort Minimum, ushort Maximum, ushort Step);

public sealed record ArenaSpellmakerFormulaProfileV01(
    byte FormulaId,
    IReadOnlyList<ArenaSpellmakerParameterRuleV01> Parameters,
    byte BehaviorFlagsLowMask,
    byte BehaviorFlagsHighMask,
    bool EnforceP0AtMostP1,
    bool EnforceP2AtMostP3);

/// <summary>
/// An effect subtype: its cost formula (1..17) with coefficients C0..C2, and the lowest target
/// kind it needs (0xFFFF when it needs none).
/// </summary>
public sealed class ArenaSpellmakerSubtypeDefinitionV01
{
    public byte OriginalId { get; init; }
    public byte FormulaId { get; init; }
    public ushort C0 { get; init; }
    public ushort C1 { get; init; }
    public ushort C2 { get; init; }
    public ushort MinimumTarget { get; init; } = 0xFFFF;
}
