/*
 * Checks the V02 population compiler on a hand-built normalized package, then passes its output to
 * the V01 validator. Anchor creates anchors on row 2 with a chosen column, asset, family and
 * original entity index. Package places four NPCs, a key item, a chest, a quest scroll, a raised
 * wall and any monsters passed in. The first test checks which anchors become actors and which
 * runtime action each entity gets. It then rebuilds a population package from the plan and
 * validates it before and after enabling random loot. The second test shows that changing a
 * monster anchor's entity index from 32 to 33 stops the compile with the anchor's id in the
 * message.
 */
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.Population;

namespace Foundation.Tests.Population;

public class PopulationCompilerTests
{
    /// <summary>
    /// The id gets a "MAP:" prefix and the asset a "#flat:" suffix with x. Subcell offsets are
    /// fixed at 0.5 and 0.25.
    /// </summary>
    private static ArenaNormalizedAnchor Anchor(string id, int x, string asset, int? index, string family = "NPC") =>
        new("MAP:" + id, "L0", x, 2, "ANCHOR", family, asset + "#flat:" + x, "anchor-authority", false, "IMPORTED")
        { OriginalEntityIndex = index, SubcellX = .5f, SubcellY = .25f };

    private static ArenaNormalizedMapPackage Package(params ArenaNormalizedAnchor[] monsters)
    {
        ArenaNormalizedAnchor[] npcs =
        [
            Anchor("mage", 2, "MAGE.CFA", 60), Anchor("citizen", 3, "MLGEN01T.CFA", 83),
            Anchor("bartender", 4, "BARTEND.DFA", 15), Anchor("guard", 5, "GUARD1D.IMG", null),
        ];
        // The raised wall stands on cell (1,2), the same cell as the rat anchor, and the rat's
        // elevation of 2 is asserted with it in place.
        var raised = new ArenaNormalizedSurfaceDescriptor("w", "L0", 1, 2, "WALL", "Raised", "b", "SOLID")
        { OriginalVerticalOffsetArenaUnits = 64, OriginalVerticalSizeArenaUnits = 192 };
        return new ArenaNormalizedMapPackage(
            new ArenaNormalizedMapIdentity("MAP", "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01", "Map", "1")
            { LootTableReference = ArenaLootTableIdentityV02.DungeonTableId },
            new ArenaNormalizedMapProvenance("d", "p", "s", [], "b"), [], [new ArenaNormalizedLevel("L0", 0, 8, 8, true)], [],
            new ArenaNormalizedCoordinateSystem("u", "o", "x", "y", 128), [], [], new ArenaNormalizedTopologyGraph([], []), [],
            [raised], [], [], [], [], [], [], monsters, npcs, [Anchor("key", 6, "KEY.IMG", 1, "ITEM")],
            [Anchor("chest", 7, "CHEST.IMG", 7, "LOOT")], [Anchor("quest", 0, "SCROLL.IMG", 13, "SCRIPT_OR_AMBIENT")], [],
            [], [], [], [], new ArenaNormalizedCertification("", "", "", "", "", "", "", "", "", ""));
    }

    [Fact]
    public void CompileTheNormalizedPackageThenValidateItsPopulation()
    {
        var plan = ArenaPopulationCompilerV02.Compile(Package(Anchor("rat", 1, "RAT.DFA", 32, "MONSTER")));
        // Only the mage and the monster become actors, in this order. The citizen, bartender and
        // guard anchors stay entities.
        Assert.Equal(["MAP:mage", "MAP:rat"], plan.Actors.Select(value => value.StableInstanceId));
        var rat = plan.Actors[1];
        Assert.Equal(("ARENA-ACTOR-RAT-V01", "ARENA-CREATURE-LOOT-REF-RAT-V01", 2f), (rat.ActorTemplateId, rat.LootTableReference, rat.Elevation));
        var mage = plan.Actors[0];
        // The mage anchor becomes class 5 of the humanoid kind. Its generated body asset is a sex
        // digit, then "1", then six letters.
        Assert.Equal((5, "HUMANOID_CLASS"), (mage.OriginalClassId, mage.ActorKind));
        Assert.Matches("^[01]1[a-z]{6}\\.cfa$", mage.PresentationSourceAssetId);
        var actions = plan.Entities.ToDictionary(value => value.StableInstanceId, value => (value.RuntimeAction, value.ActivationState));
        Assert.Equal(("CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01", "PRESENT_CITIZEN_DIALOGUE_INTERACTION_READY"), actions["MAP:citizen"]);
        Assert.Equal(("SERVICE_INTERACTION_FOUNDATION_V01", "PRESENT_SERVICE_INTERACTION_READY"), actions["MAP:bartender"]);
        // The guard anchor gets a runtime action that hands it to the transient guard runtime
        // rather than to dialogue.
        Assert.Equal("GUARD_SOURCE_VISUAL_ANCHOR_TRANSIENT_RUNTIME_OWNED", actions["MAP:guard"].RuntimeAction);
        Assert.Equal(ArenaQuestPopulationBridgeV01.QuestItemAnchorRuntimeAction, actions["MAP:quest"].RuntimeAction);
        // The chest takes the loot table from the map identity, and the key becomes the single
        // fixed item.
        Assert.Equal(ArenaLootTableIdentityV02.DungeonTableId, Assert.Single(plan.Containers).LootTableReference);
        Assert.Equal("ARENA-ITEM-SOURCE-ENTITY-001-V01", Assert.Single(plan.FixedItems).ItemId);

        // Actors are passed in reverse order and the guard entity is left out. The validator still
        // returns the actors in the plan's order.
        var population = new ArenaNormalizedPopulationPackageV01
        {
            MapId = "MAP", ActorInstances = plan.Actors.Reverse().ToList(),
            EntityInstances = plan.Entities.Where(value => value.StableInstanceId != "MAP:guard").ToList(), ContainerInstances = plan.Containers.ToList(),
        };
        var fixedContent = new ArenaNormalizedFixedContentPackageV01 { MapId = "MAP", FixedItemInstances = plan.FixedItems.ToList() };
        var validated = ArenaPopulationCompilerV01.Compile(population, fixedContent);
        Assert.Equal(plan.Actors.Select(value => value.StableInstanceId), validated.Actors.Select(value => value.StableInstanceId));
        // Switching random loot on makes the same input fail validation.
        population.RandomLootPolicy.AllDisabled = false;
        Assert.Throws<InvalidOperationException>(() => ArenaPopulationCompilerV01.Compile(population, fixedContent));
    }

    [Fact]
    public void MonsterAnchorWithAMismatchedEntityIndexStopsTheCompile()
    {
        // RAT.DFA with index 33 instead of 32 is refused, and the message names the anchor.
        var error = Assert.Throws<InvalidOperationException>(() =>
            ArenaPopulationCompilerV02.Compile(Package(Anchor("rat", 1, "RAT.DFA", 33, "MONSTER"))));
        Assert.Contains("MAP:rat", error.Message);
    }
}
