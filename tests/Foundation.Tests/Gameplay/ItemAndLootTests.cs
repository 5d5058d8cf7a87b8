/*
 * Tests the item runtime through the shared GameplayFixtures catalog. Covered areas are save/load
 * validation, inventory transactions checked by the equipment authority, weighted table loot,
 * source-style loot for containers and creatures, mages guild stock, and the world loot compiler's
 * refusals. Hard failures surface as InvalidOperationException messages, while transaction
 * refusals come back as result codes. Some tests add definitions or forbidden classes to the
 * catalog. It is built anew for each test instance, so such edits stay within one test.
 */
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using static Foundation.Tests.Gameplay.GameplayFixtures;

namespace Foundation.Tests.Gameplay;

public sealed class ItemAndLootTests
{
    /// <summary>
    /// xUnit creates a new instance per test, so catalog edits made in one test do not reach
    /// another.
    /// </summary>
    private readonly ArenaItemCatalogV01 catalog = Catalog();

    /// <summary>
    /// A fixed loot seed, so a given container id and table produce the same loot on every call.
    /// </summary>
    private static ArenaContainerInstanceV01 Container(string id, string table = "") =>
        new() { StableInstanceId = id, LootTableId = table, LootSeed = 0x2468ACE };

    [Fact]
    public void SavesAndLoadsAnInventory()
    {
        var state = new ArenaItemRuntimeStateV01();
        state.Inventory.Gold = 77;
        state.Inventory.Items.Add(Item("sword", "weapon-3", 640));
        state.Equipment.EquippedInstanceBySlot[ArenaEquipmentSlotV01.WeaponHand] = "sword";
        state.Containers.Add(Container("chest-1"));
        state.Containers[0].Contents.Add(Item("chest-1:potion", "potion-2", null));

        // Round trip with the second argument true, then validation with the same flag.
        var loaded = ArenaItemPersistenceV01.Load(ArenaItemPersistenceV01.Save(state, true));
        ArenaItemPersistenceV01.Validate(loaded, catalog, true);
        Assert.Equal(77, loaded.Inventory.Gold);
        Assert.Equal(640, Assert.Single(loaded.Inventory.Items).CurrentCondition);
        Assert.True(loaded.Equipment.IsEquipped("sword"));
        Assert.Equal("potion-2", loaded.Containers[0].Contents[0].ItemDefinitionId);

        // The container item now reuses the inventory id "sword", which is refused even with the
        // flag false.
        state.Containers[0].Contents[0].ItemInstanceId = "sword";
        Assert.Equal("ITEM_INSTANCE_IDS_INVALID", Assert.Throws<InvalidOperationException>(() => ArenaItemPersistenceV01.Save(state, false)).Message);
        state.Containers[0].Contents[0].ItemInstanceId = "chest-1:potion";
        // ReviewOnly is refused only when the flag is true. The Save(state, false) below still
        // succeeds.
        state.Inventory.Items[0].ReviewOnly = true;
        Assert.Equal("REVIEW_ONLY_ITEM_IN_PRODUCTION", Assert.Throws<InvalidOperationException>(() => ArenaItemPersistenceV01.Save(state, true)).Message);
        // The saved text must contain "capacity": 40 for the edit to apply. Load then refuses the
        // altered capacity.
        Assert.Throws<InvalidOperationException>(() => ArenaItemPersistenceV01.Load(ArenaItemPersistenceV01.Save(state, false).Replace("\"capacity\": 40", "\"capacity\": 41")));
    }

    [Fact]
    public void AnAcquiredCofferKeepsItsUseStateWithoutAMaximumWhileOtherConditionsNeedOne()
    {
        // The coffer is given the ARTIFACT_RUNTIME condition rule, unlike the fixture items.
        catalog.Definitions.Add(new() { ItemDefinitionId = "coffer", SourceName = "Coffer", Family = ArenaItemFamilyV01.Artifact, OriginalCategory = 4, OriginalItemId = 141, CurrentConditionRule = "ARTIFACT_RUNTIME" });
        var state = new ArenaItemRuntimeStateV01();
        state.Inventory.Items.Add(ArenaArtifactAcquisitionRuntimeV01.CreateCanonicalItem(
            new ArenaArtifactDefinitionV01 { ArtifactId = 141, AuthorityStatus = "IMPLEMENTED_EXACT" }, catalog.Require("coffer"), "coffer-1"));
        ArenaItemPersistenceV01.Validate(state, catalog, true);

        var sword = Item("sword", "weapon-3");
        // An ordinary weapon without a maximum condition fails validation, where the coffer
        // passed.
        sword.MaximumCondition = null;
        state.Inventory.Items.Add(sword);
        Assert.Equal("ITEM_CONDITION_INVALID", Assert.Throws<InvalidOperationException>(() => ArenaItemPersistenceV01.Validate(state, catalog, true)).Message);
    }

    [Fact]
    public void InventoryTransactionsStackSpendAndRespectTheEquipmentAuthority()
    {
        var character = Character(WarriorClass);
        var runtime = new ArenaInventoryTransactionRuntimeV01(catalog, new ArenaEquipmentPermissionAuthorityV01(character));
        var state = new ArenaItemRuntimeStateV01();
        // Every call shares the same state and transaction id. A null item is passed through for
        // kinds that use only an id.
        ArenaItemTransactionResultV01 Run(ArenaItemTransactionKindV01 kind, ArenaItemInstanceV01? item = null, string id = "", int amount = 0, ArenaEquipmentSlotV01 slot = default) =>
            runtime.Execute(state, new ArenaItemTransactionRequestV01 { TransactionId = "t", Kind = kind, Item = item!, ItemInstanceId = id, Amount = amount, Slot = slot });

        Assert.True(Run(ArenaItemTransactionKindV01.Add, Item("sword", "weapon-1")).Committed);
        // The warrior class is forbidden only during this call. The finally block clears the list,
        // so the equip after the Shield check succeeds.
        Assert.Equal("CLASS_CANNOT_EQUIP", WithForbiddenClass(() => Run(ArenaItemTransactionKindV01.Equip, id: "sword", slot: ArenaEquipmentSlotV01.WeaponHand)).Code);
        Assert.Equal("EQUIPMENT_SLOT_INVALID", Run(ArenaItemTransactionKindV01.Equip, id: "sword", slot: ArenaEquipmentSlotV01.Shield).Code);
        Assert.True(Run(ArenaItemTransactionKindV01.Equip, id: "sword", slot: ArenaEquipmentSlotV01.WeaponHand).Committed);
        // An equipped item cannot be removed.
        Assert.Equal("ITEM_EQUIPPED", Run(ArenaItemTransactionKindV01.Remove, id: "sword", amount: 1).Code);

        // Gold starts at 0, so spending 5 is refused until gold is gained.
        Assert.Equal("INSUFFICIENT_GOLD", Run(ArenaItemTransactionKindV01.SpendGold, amount: 5).Code);
        Assert.True(Run(ArenaItemTransactionKindV01.GainGold, amount: 5).Committed);
        Assert.True(Run(ArenaItemTransactionKindV01.SpendGold, amount: 5).Committed);
        Assert.Equal(0, state.Inventory.Gold);

        // The sword plus 39 potions makes 40 items, the capacity, so the next Add is refused.
        for (var i = 1; i < 40; i++) Assert.True(Run(ArenaItemTransactionKindV01.Add, Item($"potion-{i}", "potion-0", null)).Committed);
        Assert.Equal("INVENTORY_FULL", Run(ArenaItemTransactionKindV01.Add, Item("one-more", "weapon-2")).Code);
        // Only committed transactions advance the sequence: 4 committed before the loop plus 39
        // potions = 43. The six refusals are not counted.
        Assert.Equal(43, state.TransactionSequence);

        ArenaItemTransactionResultV01 WithForbiddenClass(Func<ArenaItemTransactionResultV01> action)
        {
            catalog.Require("weapon-1").ForbiddenClassIds.Add(WarriorClass.ToString());
            try { return action(); } finally { catalog.Require("weapon-1").ForbiddenClassIds.Clear(); }
        }
    }

    [Fact]
    public void GeneratesWeightedTableLootForAContainerOnce()
    {
        var tables = new ArenaLootTableRegistryV01(
        [
            new ArenaLootTableV01
            {
                // Exactly two rolls. The two entries are weighted 1:3.
                LootTableId = "CHEST", RollCountMinimum = 2, RollCountMaximum = 2,
                Entries = [new ArenaLootEntryV01 { ItemDefinitionId = "weapon-0", Weight = 1, ConditionPercentMinimum = 10, ConditionPercentMaximum = 20 }, new ArenaLootEntryV01 { ItemDefinitionId = "potion-1", Weight = 3, MinimumQuantity = 1, MaximumQuantity = 1 }],
            },
            new ArenaLootTableV01 { LootTableId = "SEALED", AuthorityStatus = ArenaLootAuthorityStatusV01.UnresolvedFailClosed },
        ]);
        var compiler = new ArenaLootCompilerV01(catalog, tables);
        var chest = Container("chest", "CHEST");
        var loot = compiler.Generate(chest);
        Assert.Equal(2, loot.Count);
        // Instance ids are the container id plus ":loot:" and the roll index.
        Assert.Equal(new[] { "chest:loot:0", "chest:loot:1" }, loot.Select(item => item.ItemInstanceId));
        // A condition percent of 10-20 is expected to give a current condition between 100 and
        // 200.
        Assert.All(loot.Where(item => item.ItemDefinitionId == "weapon-0"), item => Assert.InRange(item.CurrentCondition!.Value, 100, 200));
        Assert.True(chest.LootGenerated);
        // A second call on the already generated chest still returns two items.
        Assert.Equal(2, compiler.Generate(chest).Count);

        var again = Container("chest", "CHEST");
        // A fresh container with the same id and seed yields the same definitions.
        Assert.Equal(loot.Select(item => item.ItemDefinitionId), compiler.Generate(again).Select(item => item.ItemDefinitionId));
        Assert.Equal("LOOT_AUTHORITY_UNRESOLVED_FAIL_CLOSED", Assert.Throws<InvalidOperationException>(() => compiler.Generate(Container("sealed", "SEALED"))).Message);
        Assert.Throws<InvalidOperationException>(() => compiler.Generate(Container("x", "MISSING")));
    }

    [Fact]
    public void GeneratesSourceLootForAContainerAndACreature()
    {
        var compiler = new ArenaSourceEquipmentLootCompilerV01(catalog);
        var zone = new ArenaSourceLootZoneV01
        {
            ZoneKind = ArenaSourceLootZoneKindV01.Dungeon, GoldChancePercent = 100, MagicItemChancePercent = 100,
            MundaneEquipmentChancePercent = 100, MagicEquipmentChancePercent = 0,
        };
        var chest = Container("dungeon-chest");
        // Every chance is 100 except magic equipment, at player level 4.
        var result = compiler.Generate(chest, zone, playerLevel: 4);
        var gold = result.Generated[0];
        Assert.Equal("gold", gold.ItemDefinitionId);
        // At level 4 the expected gold lies between 17 and 116.
        Assert.InRange(gold.Quantity, 1 + 16, 100 + 16);
        Assert.Contains(result.Generated, item => catalog.Require(item.ItemDefinitionId).Family is ArenaItemFamilyV01.Weapon or ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Shield);
        // The generated list is also what the chest now holds.
        Assert.Equal(result.Generated, chest.Contents);
        Assert.True(result.RngConsumptionCount > 0);
        Assert.Equal("LOOT_ALREADY_GENERATED", Assert.Throws<InvalidOperationException>(() => compiler.Generate(chest, zone, 4)).Message);
        Assert.Equal("PLAYER_LEVEL_INVALID", Assert.Throws<InvalidOperationException>(() => compiler.Generate(Container("c2"), zone, 0)).Message);

        var corpse = Container("wolf-corpse");
        var creature = compiler.GenerateCreature(corpse, new ArenaCreatureLootProfileV01 { RuntimeLevel = 3, NonMagicEquipmentPercent = 100 });
        var drop = Assert.Single(creature.Generated);
        // A creature drop has full condition. It is marked generated but not looted.
        Assert.Equal(drop.MaximumCondition, drop.CurrentCondition);
        Assert.True(corpse.LootGenerated && !corpse.Looted);
        Assert.Equal("CREATURE_STANDARD_LOOT_INAPPLICABLE", Assert.Throws<InvalidOperationException>(() =>
            compiler.GenerateCreature(Container("ghost"), new ArenaCreatureLootProfileV01 { StandardPathApplicable = false })).Message);
    }

    [Fact]
    public void AMagicItemRollGivesPotionsAndOtherItemsFromOddAndEvenSeedsAlike()
    {
        var compiler = new ArenaSourceEquipmentLootCompilerV01(catalog);
        var zone = new ArenaSourceLootZoneV01 { ZoneKind = ArenaSourceLootZoneKindV01.Dungeon, MagicItemChancePercent = 100 };
        // Pairs each of 40 seeds, odd or even, with whether a potion was generated.
        var outcomes = Enumerable.Range(1, 40).Select(seed => (Odd: seed % 2 == 1, Potion: compiler
            .Generate(new ArenaContainerInstanceV01 { StableInstanceId = $"chest-{seed}", LootSeed = (ulong)seed }, zone, 1).Generated
            .Any(item => catalog.Require(item.ItemDefinitionId).Family == ArenaItemFamilyV01.Potion)));
        // All four pairs occur, so both odd and even seeds produce both potion and non-potion
        // results.
        Assert.Equal(4, outcomes.Distinct().Count());
    }

    [Fact]
    public void MagesGuildStockFillsALargeVenueThoughDuplicateOffersRecurOverTheRun()
    {
        // Only a run of 200 failed offers in a row gives up; failures spread between accepted offers do not add up.
        var offers = new ArenaSourceEquipmentLootCompilerV01(catalog).GenerateMagesGuildMagicStock("GUILD-1", 120, new ArenaRpgRngV01(12345));
        Assert.Equal(120, offers.Select(offer => offer.CompositeIdentity).Distinct().Count());
    }

    [Fact]
    public void WorldLootRefusesZonesWhoseChancesAreNotKnown()
    {
        var compiler = new ArenaWorldLootCompilerV02(catalog);
        // The noble table id exists but its zone chances are unresolved, while an unknown id is
        // not found. Creature loot still works.
        Assert.Equal("SOURCE_LOOT_ZONE_CHANCES_UNRESOLVED_FAIL_CLOSED", Assert.Throws<InvalidOperationException>(() =>
            compiler.GenerateContainer(Container("c", ArenaLootTableIdentityV02.NobleTableId), 3)).Message);
        Assert.Equal("SOURCE_LOOT_TABLE_IDENTITY_NOT_FOUND", Assert.Throws<InvalidOperationException>(() =>
            compiler.GenerateContainer(Container("c", "NO-TABLE"), 3)).Message);
        Assert.Single(compiler.GenerateCreature(Container("rat"), new ArenaCreatureLootProfileV01 { RuntimeLevel = 1, NonMagicEquipmentPercent = 100 }).Generated);
    }
}
