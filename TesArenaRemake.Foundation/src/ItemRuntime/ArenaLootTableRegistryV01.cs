namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>The weighted loot tables that ArenaLootCompilerV01 rolls, by loot table id.</summary>
public sealed class ArenaLootTableRegistryV01
{
    private readonly IReadOnlyList<ArenaLootTableV01> tables;

    public ArenaLootTableRegistryV01(IEnumerable<ArenaLootTableV01> tables) => this.tables = tables.ToArray();

    public ArenaLootTableV01 Require(string lootTableId) =>
        tables.SingleOrDefault(table => string.Equals(table.LootTableId, lootTableId, StringComparison.Ordinal))
        ?? throw new InvalidOperationException("LOOT_TABLE_NOT_FOUND");
}

/// <summary>Each roll picks one entry by weight; RollCountMinimum..RollCountMaximum rolls are made.</summary>
public sealed class ArenaLootTableV01
{
    public string LootTableId { get; init; } = "";
    public ArenaLootAuthorityStatusV01 AuthorityStatus { get; init; }
    public int RollCountMinimum { get; init; }
    public int RollCountMaximum { get; init; }
    public IReadOnlyList<ArenaLootEntryV01> Entries { get; init; } = [];
}

/// <summary>Condition percents, when both are set, give the rolled share of the item's maximum condition.</summary>
public sealed class ArenaLootEntryV01
{
    public string ItemDefinitionId { get; init; } = "";
    public int Weight { get; init; }
    public int MinimumQuantity { get; init; } = 1;
    public int MaximumQuantity { get; init; } = 1;
    public int? ConditionPercentMinimum { get; init; }
    public int? ConditionPercentMaximum { get; init; }
}
