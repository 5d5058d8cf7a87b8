/*
 * Rolls random loot into a container from its loot table, deterministically from the container's
 * seed, and marks the container generated so later calls return the same contents without rolling
 * again.
 */
namespace TesArenaRemake.Foundation.ItemRuntime;

public sealed class ArenaLootCompilerV01
{
    private readonly ArenaItemCatalogV01 catalog;
    private readonly ArenaLootTableRegistryV01 tables;

    public ArenaLootCompilerV01(ArenaItemCatalogV01 catalog, ArenaLootTableRegistryV01 tables)
    {
        this.catalog = catalog;
        this.tables = tables;
    }

    public IReadOnlyList<ArenaItemInstanceV01> Generate(ArenaContainerInstanceV01 container)
    {
        // Already generated: contents are returned as they are, so opening the container again
        // never adds loot.
        if (container.LootGenerated)
        {
            return container.Contents;
        }

        var table = tables.Require(container.LootTableId);

        if (table.AuthorityStatus == ArenaLootAuthorityStatusV01.UnresolvedFailClosed)
        {
            throw new InvalidOperationException("LOOT_AUTHORITY_UNRESOLVED_FAIL_CLOSED");
        }

        if (table.AuthorityStatus == ArenaLootAuthorityStatusV01.FixedOnly)
        {
            container.LootGenerated = true;
            container.Looted = container.Contents.Count == 0;
            return container.Contents;
        }

        if (table.Entries.Count == 0 || table.RollCountMinimum < 0 || table.RollCountMaximum < table.RollCountMinimum)
        {
            throw new InvalidOperationException("LOOT_TABLE_INVALID");
        }

        var rng = new ArenaLootRngV01(container.LootSeed);
        // The roll count runs from minimum to maximum inclusive: minimum 1 and maximum 3 draw
        // Next(3), giving 0..2, so 1..3 rolls.
        var rolls = table.RollCountMinimum + rng.Next(table.RollCountMaximum - table.RollCountMinimum + 1);
        var totalWeight = table.Entries.Sum(x => x.Weight);

        for (var roll = 0; roll < rolls; roll++)
        {
            // Weighted pick: with weights 5, 3, 2 (total 10), target 6 skips the first (6-5=1) and
            // 1 < 3 selects the second; a total weight of 0 makes Next throw.
            var target = rng.Next(totalWeight);
            ArenaLootEntryV01 selected = table.Entries[0];
            foreach (var entry in table.Entries)
            {
                if (target < entry.Weight)
                {
                    selected = entry;
                    break;
                }

                target -= entry.Weight;
            }

            var definition = catalog.Require(selected.ItemDefinitionId);
            var quantity = selected.MinimumQuantity + rng.Next(selected.MaximumQuantity - selected.MinimumQuantity + 1);
            // Condition is a drawn percent of the maximum, at least 1: a maximum of 3 at 20
            // percent gives 60/100=0, which is raised to 1.
            int? condition = definition.ConditionMaximum is > 0 && selected.ConditionPercentMinimum is not null && selected.ConditionPercentMaximum is not null
                ? Math.Max(1, definition.ConditionMaximum.Value * (selected.ConditionPercentMinimum.Value + rng.Next(selected.ConditionPercentMaximum.Value - selected.ConditionPercentMinimum.Value + 1)) / 100)
                : null;
            // Instance ids are the container's stable id plus the roll index, so they are unique
            // within one generation and repeat for the same seed.
            container.Contents.Add(new()
            {
                ItemInstanceId = $"{container.StableInstanceId}:loot:{roll}",
                ItemDefinitionId = definition.ItemDefinitionId,
                Quantity = quantity,
                CurrentCondition = condition,
                MaximumCondition = definition.ConditionMaximum
            });
        }

        container.LootGenerated = true;
        container.Looted = container.Contents.Count == 0;
        return container.Contents;
    }

    private sealed class ArenaLootRngV01
    {
        private ulong state;
        /// <summary>
        /// A zero seed would keep the multiplicative state at zero forever, so it is replaced by 1.
        /// </summary>
        public ArenaLootRngV01(ulong seed) { state = seed == 0 ? 1 : seed; }
        public int Next(int exclusive)
        {
            if (exclusive <= 0) { throw new InvalidOperationException("RNG_RANGE_INVALID"); }
            state = unchecked(state * 7143469UL);
            // Multiplication wraps unchecked, and bits 16..31 taken modulo the range form the
            // result; draws run in a fixed order, so one seed with the same table always gives the
            // same loot.
            return (ushort)(state >> 16) % exclusive;
        }
    }
}
