namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>Items one source loot roll produced, the slots that failed closed, and the generator's end state.</summary>
public sealed class ArenaLootGenerationResultV01
{
    public List<ArenaItemInstanceV01> Generated { get; } = new();
    public List<string> FailClosedSlots { get; } = new();
    public ulong FinalRngState { get; set; }
    public ulong RngConsumptionCount { get; set; }
}

/// <summary>A mages guild magic item with its asking price; CompositeIdentity keeps offers distinct.</summary>
public sealed record ArenaMagesGuildMagicStockOfferV01(ArenaItemInstanceV01 Item, uint AskingPrice, string CompositeIdentity);

/// <summary>The chances (0..100 percent) that a container of this zone holds each kind of loot.</summary>
public sealed class ArenaSourceLootZoneV01
{
    public ArenaSourceLootZoneKindV01 ZoneKind { get; init; }
    public int GoldChancePercent { get; init; }
    public int MagicItemChancePercent { get; init; }
    public int MundaneEquipmentChancePercent { get; init; }
    public int MagicEquipmentChancePercent { get; init; }
    public bool UsesFavorableConditionPercentages { get; init; }
}

/// <summary>The loot chances of one creature; StandardPathApplicable is false for creatures without standard loot.</summary>
public sealed class ArenaCreatureLootProfileV01
{
    public bool StandardPathApplicable { get; init; } = true;
    public int RuntimeLevel { get; init; }
    public int GoldPercent { get; init; }
    public int MagicItemPercent { get; init; }
    public int NonMagicEquipmentPercent { get; init; }
    public int MagicEquipmentPercent { get; init; }
}
