namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The RPG tables: attributes, races, classes, spells and spell effects. Lookups of an unknown id
/// throw InvalidOperationException, which the commerce runtime turns into a refusal.
/// </summary>
public sealed class ArenaGlobalRpgRegistryV01
{
    /// <summary>Attribute names in original order, as ArenaAttributeIdV01.ToString() gives them.</summary>
    public IReadOnlyList<string> Attributes { get; init; } = Enum.GetNames<ArenaAttributeIdV01>();
    public IReadOnlyList<ArenaRaceDefinitionV01> Races { get; init; } = [];
    public IReadOnlyList<ArenaClassDefinitionV01> Classes { get; init; } = [];
    public IReadOnlyList<ArenaSpellDefinitionV01> Spells { get; init; } = [];
    public IReadOnlyList<ArenaSpellEffectDefinitionV01> Effects { get; init; } = [];
    /// <summary>For each effect id, the effect ids it may share a custom spell with.</summary>
    public IReadOnlyDictionary<byte, HashSet<byte>> EffectCompatibility { get; init; } = new Dictionary<byte, HashSet<byte>>();

    public ArenaRaceDefinitionV01 Race(int raceId) => Races.SingleOrDefault(value => value.OriginalId == raceId)
        ?? throw new InvalidOperationException("UNKNOWN_RACE");
    public ArenaClassDefinitionV01 Class(int classId) => Classes.SingleOrDefault(value => value.OriginalId == classId)
        ?? throw new InvalidOperationException("UNKNOWN_CLASS");
    public ArenaSpellDefinitionV01 Spell(int spellId) => Spells.SingleOrDefault(value => value.OriginalId == spellId)
        ?? throw new InvalidOperationException("UNKNOWN_SPELL");
    public ArenaSpellEffectDefinitionV01 Effect(byte effectId) => Effects.SingleOrDefault(value => value.OriginalId == effectId)
        ?? throw new InvalidOperationException("UNKNOWN_EFFECT");
}

/// <summary>VariantBaselines[0] is used for sexVariant false and [1] for true, keyed by attribute name.</summary>
public sealed class ArenaRaceDefinitionV01
{
    public int OriginalId { get; init; }
    public IReadOnlyList<IReadOnlyDictionary<string, byte>> VariantBaselines { get; init; } = [];
}

public sealed class ArenaSpellEffectDefinitionV01
{
    public byte OriginalId { get; init; }
    public bool ElementSelectorRequired { get; init; }
    public IReadOnlyList<ArenaSpellmakerSubtypeDefinitionV01> Subtypes { get; init; } = [];
}
