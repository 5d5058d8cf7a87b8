using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The whole RPG state of one character. Everything is settable so that
/// ArenaGlobalRpgPersistenceV01 can save and reload it as JSON.
/// </summary>
public sealed class ArenaGlobalRpgStateV01
{
    public string SchemaId { get; set; } = ArenaGlobalRpgAuthorityV01.SaveSchema;
    public int RaceId { get; set; }
    public int ClassId { get; set; }
    public bool SexVariant { get; set; }
    public string PortraitMetadata { get; set; } = "";
    /// <summary>Keyed by attribute name, as ArenaAttributeIdV01.ToString() gives it.</summary>
    public Dictionary<string, byte> AttributesEncoded { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, byte> AttributeRecoveryCeilingsEncoded { get; set; } = new(StringComparer.Ordinal);
    public ArenaDerivedStatsV01 Derived { get; set; } = new();
    public byte StoredLevel { get; set; }
    /// <summary>The level shown to the player is the stored level + 1.</summary>
    [JsonIgnore] public int DisplayLevel => StoredLevel + 1;
    public uint Experience { get; set; }
    public int Health { get; set; }
    public int Magicka { get; set; }
    public int FatigueStored { get; set; }
    public uint Gold { get; set; }
    public ushort TempleBlessingHitThresholdAdjustment { get; set; }
    public ushort SkeletonKeyInteractionEffectWord { get; set; }
    public List<byte> Spellbook { get; set; } = new();
    public List<string> CustomSpellRecordsBase64 { get; set; } = new();
    public List<ArenaActiveSpellEffectV01> ActiveEffects { get; set; } = new();
    public List<ArenaRpgItemStateV01> Items { get; set; } = new();
    public List<byte> ArtifactIdentities { get; set; } = new();
    /// <summary>
    /// Percent chance, per element id (Fire, Cold, Poison, Shock, Magic), that elemental damage
    /// lands in full; a roll at or above it halves the damage. Elements with no rule take full
    /// damage.
    /// </summary>
    public byte[] ElementalFullDamageChance { get; set; } = [100, 100, 100, 100, 100];
    public HashSet<byte> PermanentConditionImmunities { get; set; } = new();
    public byte? OriginalDynamicActorType { get; set; }
    public byte[] PermanentResistancePercent { get; set; } = new byte[5];
    public HashSet<byte> PermanentImmunities { get; set; } = new();
    public uint RngState { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public bool Silenced { get; set; }
    public ArenaLevelUpAllocationStateV01? PendingLevelUp { get; set; }
}
