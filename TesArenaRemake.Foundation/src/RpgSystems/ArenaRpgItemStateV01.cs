namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>The RPG side's view of one inventory item, kept up to date by ArenaItemRpgProjectionV01.</summary>
public sealed class ArenaRpgItemStateV01
{
    public string StableInstanceId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public ushort CurrentCondition { get; set; }
    public ushort MaximumCondition { get; set; }
    public byte? ExplicitQualityId { get; set; }
    public ushort Charges { get; set; }
    public byte? ArtifactId { get; set; }
    public bool Equipped { get; set; }
    public bool Identified { get; set; }
    public ArenaRpgItemCategoryV01 OriginalCategory { get; set; }
    public byte OriginalTypeId { get; set; }
    public byte Hands { get; set; }
    /// <summary>Armor piece 0..6, or -1 for anything else.</summary>
    public int ArmorRegion { get; set; } = -1;
    public byte? ShieldType { get; set; }
    public int ArmorContribution { get; set; }
    /// <summary>0 plate, 1 chain, 2 leather.</summary>
    public byte ArmorSubtype { get; set; }
    public int? ExplicitMagicEffectId { get; set; }
    public string? MagicEffectFamily { get; set; }
    public byte? MagicEffectRowIndex { get; set; }
}
