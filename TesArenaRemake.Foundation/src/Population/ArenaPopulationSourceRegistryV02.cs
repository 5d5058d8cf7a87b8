/*
 * Maps a source asset name plus an optional original entity index to a binding record. The record
 * carries an anchor kind, a role, an optional actor template, an entity template, a generation
 * status and authority text. Resolve tests its rules in a fixed order: the monster asset table,
 * the creature index range 32..54, the Jagar Tharn index 73, the city exterior NPC table, the
 * humanoid class range 55..72, citizens 83..90, service indices 15 and 27, guard assets, and
 * finally a switch over the remaining indices. A mismatch or an unknown index does not throw; it
 * yields an UnresolvedBlocking binding whose authority text states the reason.
 * SourceAssetForActorTemplate runs the other way, from an actor template back to its asset, and
 * all lookup tables are static and read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Population;

public static class ArenaPopulationSourceRegistryV02
{
    public const string RegistryId = "ARENA_POPULATION_SOURCE_ENTITY_CROSSWALK_V02";
    /// <summary>
    /// Authority text for every monster binding and for the Jagar Tharn binding.
    /// </summary>
    public const string CreatureAuthority = "exact INF *ITEM entity-index/asset crosswalk plus accepted P2.7 ARENA.EXE creature table";
    /// <summary>
    /// Authority text used by the final switch in Resolve for fixtures, items, corpses, containers
    /// and chests; the other bindings build longer text that starts with the same wording.
    /// </summary>
    public const string PlacementAuthority = "exact MIF entity/flat word joined to referenced INF flat-table entry";
    public const string HumanoidClassAuthority = "exact INF *ITEM 55..72 to original class ID 0..17 plus verified unpacked ACD class order";
    public const string CityExteriorNpcAuthority = "exact settlement climate-INF *ITEM 16..31 exterior-populace table joined to its source DFA identity";

    /// <summary>
    /// Keyed case-insensitively by DFA name. The entries cover indices 32..54 with no gaps, so
    /// Resolve can treat any other asset carrying an index in that range as a mismatch. Each stored
    /// binding keeps the upper-case key spelling as its asset ID.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ArenaPopulationSourceBindingV02> MonstersByAsset =
        new Dictionary<string, ArenaPopulationSourceBindingV02>(StringComparer.OrdinalIgnoreCase)
        {
            ["RAT.DFA"] = Monster("RAT.DFA", 32, "ARENA-ACTOR-RAT-V01"),
            ["GOBLIN.DFA"] = Monster("GOBLIN.DFA", 33, "ARENA-ACTOR-GOBLIN-V01"),
            ["LIZRDMAN.DFA"] = Monster("LIZRDMAN.DFA", 34, "ARENA-ACTOR-LIZARD_MAN-V01"),
            ["WOLF.DFA"] = Monster("WOLF.DFA", 35, "ARENA-ACTOR-WOLF-V01"),
            ["SNOWWOLF.DFA"] = Monster("SNOWWOLF.DFA", 36, "ARENA-ACTOR-SNOW_WOLF-V01"),
            ["ORC.DFA"] = Monster("ORC.DFA", 37, "ARENA-ACTOR-ORC-V01"),
            ["SKELETON.DFA"] = Monster("SKELETON.DFA", 38, "ARENA-ACTOR-SKELETON-V01"),
            ["OGRE.DFA"] = Monster("OGRE.DFA", 39, "ARENA-ACTOR-MINOTAUR-V01"),
            ["SPIDER.DFA"] = Monster("SPIDER.DFA", 40, "ARENA-ACTOR-SPIDER-V01"),
            ["GHOUL.DFA"] = Monster("GHOUL.DFA", 41, "ARENA-ACTOR-GHOUL-V01"),
            ["HELLHOUN.DFA"] = Monster("HELLHOUN.DFA", 42, "ARENA-ACTOR-HELL_HOUND-V01"),
            ["GHOST.DFA"] = Monster("GHOST.DFA", 43, "ARENA-ACTOR-GHOST-V01"),
            ["ZOMBIE.DFA"] = Monster("ZOMBIE.DFA", 44, "ARENA-ACTOR-ZOMBIE-V01"),
            ["TROLL.DFA"] = Monster("TROLL.DFA", 45, "ARENA-ACTOR-TROLL-V01"),
            ["WRAITH.DFA"] = Monster("WRAITH.DFA", 46, "ARENA-ACTOR-WRAITH-V01"),
            ["BEHOLDER.DFA"] = Monster("BEHOLDER.DFA", 47, "ARENA-ACTOR-HOMONCULUS-V01"),
            ["ICEGOLEM.DFA"] = Monster("ICEGOLEM.DFA", 48, "ARENA-ACTOR-ICE_GOLEM-V01"),
            ["STONEGOL.DFA"] = Monster("STONEGOL.DFA", 49, "ARENA-ACTOR-STONE_GOLEM-V01"),
            ["IRONGOLE.DFA"] = Monster("IRONGOLE.DFA", 50, "ARENA-ACTOR-IRON_GOLEM-V01"),
            ["FIREDAEM.DFA"] = Monster("FIREDAEM.DFA", 51, "ARENA-ACTOR-FIRE_DAEMON-V01"),
            ["MEDUSA.DFA"] = Monster("MEDUSA.DFA", 52, "ARENA-ACTOR-MEDUSA-V01"),
            ["VAMPIRE.DFA"] = Monster("VAMPIRE.DFA", 53, "ARENA-ACTOR-VAMPIRE-V01"),
            ["LICH.DFA"] = Monster("LICH.DFA", 54, "ARENA-ACTOR-LICH-V01"),
        };

    /// <summary>
    /// Indexed by class offset, which is the entity index minus 55, so these 18 names must stay in
    /// original class ID order. Reordering them would rename the generated roles.
    /// </summary>
    private static readonly string[] HumanoidClassNames =
    [
        "MAGE", "SPELLSWORD", "BATTLEMAGE", "SORCEROR", "HEALER", "NIGHTBLADE",
        "BARD", "BURGLAR", "ROGUE", "ACROBAT", "THIEF", "ASSASSIN", "MONK",
        "ARCHER", "RANGER", "BARBARIAN", "WARRIOR", "KNIGHT",
    ];
    /// <summary>
    /// Consulted only after every index-based rule has failed to match, so a guard asset carrying
    /// an index that one of those rules claims gets that rule's binding instead.
    /// </summary>
    private static readonly HashSet<string> GuardAssets = new(StringComparer.OrdinalIgnoreCase)
    {
        "GUARD1D.IMG",
        "GUARD1M.IMG",
    };

    /// <summary>
    /// Expected asset and role per city exterior index. Index 27 is missing because the service
    /// rule resolves it, and indices 24 and 25 are missing because the final switch resolves them
    /// as musicians.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, (string SourceAsset, string Role)> CityExteriorNpcs =
        new Dictionary<int, (string SourceAsset, string Role)>
        {
            [16] = ("BEG#1.DFA", "CITY_BEGGAR_NPC_ANCHOR"),
            [17] = ("FIREMN.DFA", "CITY_FIRE_PERFORMER_NPC_ANCHOR"),
            [18] = ("HOKER1.DFA", "CITY_HAWKER_VARIANT_1_NPC_ANCHOR"),
            [19] = ("HOKER2.DFA", "CITY_HAWKER_VARIANT_2_NPC_ANCHOR"),
            [20] = ("HOKER3.DFA", "CITY_HAWKER_VARIANT_3_NPC_ANCHOR"),
            [21] = ("JSTER1.DFA", "CITY_JESTER_NPC_ANCHOR"),
            [22] = ("MERCH1.DFA", "CITY_MERCHANT_VARIANT_1_NPC_ANCHOR"),
            [23] = ("MERCH2.DFA", "CITY_MERCHANT_VARIANT_2_NPC_ANCHOR"),
            [26] = ("PREST1.DFA", "CITY_PRIEST_NPC_ANCHOR"),
            [28] = ("SHADY1.DFA", "CITY_SHADY_FIGURE_NPC_ANCHOR"),
            [29] = ("SNAKTM.DFA", "CITY_SNAKE_TAMER_NPC_ANCHOR"),
            [30] = ("VENDER.DFA", "CITY_VENDOR_NPC_ANCHOR"),
            [31] = ("WIZZ1.DFA", "CITY_WIZARD_NPC_ANCHOR"),
        };

    /// <summary>
    /// The cast succeeds because the dictionary's value collection implements IReadOnlyCollection.
    /// Enumeration order follows the dictionary, not the entity index.
    /// </summary>
    public static IReadOnlyCollection<ArenaPopulationSourceBindingV02> MonsterBindings => (IReadOnlyCollection<ArenaPopulationSourceBindingV02>)MonstersByAsset.Values;

    /// <summary>
    /// Reverse lookup that does an ordinal, case-sensitive scan of the monster templates. Only
    /// Jagar Tharn is special-cased, and it returns "JTHARN", the exact asset Resolve demands for
    /// index 73. Any other template throws.
    /// </summary>
    public static string SourceAssetForActorTemplate(string actorTemplateId)
    {
        if (string.IsNullOrWhiteSpace(actorTemplateId)) throw new ArgumentException("Actor template identity is required.", nameof(actorTemplateId));
        // SingleOrDefault would throw if two monsters shared a template; every template ID in the
        // table is distinct, so at most one can match.
        var monster = MonstersByAsset.Values.SingleOrDefault(value => string.Equals(value.ActorTemplateId, actorTemplateId, StringComparison.Ordinal));
        if (monster is not null) return monster.SourceAssetId;
        if (string.Equals(actorTemplateId, "ARENA-ACTOR-JAGAR_THARN-V01", StringComparison.Ordinal)) return "JTHARN";
        throw new InvalidOperationException("Actor template has no source presentation asset crosswalk: " + actorTemplateId);
    }

    /// <summary>
    /// Only a blank asset throws. Every other input returns a binding, and because the rules run in
    /// order, the first matching rule wins.
    /// </summary>
    public static ArenaPopulationSourceBindingV02 Resolve(string sourceAssetId, int? originalEntityIndex)
    {
        if (string.IsNullOrWhiteSpace(sourceAssetId)) throw new ArgumentException("Source asset identity is required.", nameof(sourceAssetId));
        // Upper-casing lets the case-sensitive ServiceRole switch match. It also means every
        // returned binding carries the normalized name, so "rat.dfa" resolves as "RAT.DFA".
        var normalizedAsset = sourceAssetId.ToUpperInvariant();
        if (MonstersByAsset.TryGetValue(normalizedAsset, out var monster))
        {
            // A null index accepts the table binding unchecked. For example, GOBLIN.DFA with a
            // null index returns the goblin binding, but GOBLIN.DFA with index 32 blocks.
            if (originalEntityIndex.HasValue && originalEntityIndex != monster.OriginalEntityIndex)
                return Blocking(normalizedAsset, originalEntityIndex, "creature asset/entity-index mismatch");
            return monster;
        }
        // Stops an unknown asset carrying a creature index from falling through to any later rule.
        if (originalEntityIndex is >= 32 and <= 54)
            return Blocking(normalizedAsset, originalEntityIndex, "creature entity index resolved to an unexpected asset");
        // Index 73 accepts only the asset JTHARN. Unlike the monster bindings, this binding is
        // built anew on each call.
        if (originalEntityIndex == 73)
        {
            if (!string.Equals(normalizedAsset, "JTHARN", StringComparison.OrdinalIgnoreCase))
                return Blocking(normalizedAsset, originalEntityIndex, "Jagar Tharn entity index resolved to an unexpected asset");
            return new ArenaPopulationSourceBindingV02(normalizedAsset, 73, ArenaPopulationAnchorKindV02.SpecialBoss,
                "SPECIAL_BOSS_SPAWN", "ARENA-ACTOR-JAGAR_THARN-V01", "ARENA-ENTITY-CREATURE-V01", "GENERATED_EXACT",
                CreatureAuthority);
        }
        // For example, index 22 with MERCH1.DFA yields a CitizenNpc with role
        // CITY_MERCHANT_VARIANT_1_NPC_ANCHOR, while index 22 with MERCH2.DFA blocks. Because this
        // rule runs first, WIZZ1.DFA at index 31 is a citizen, while WIZZ1.DFA at index 15 goes on
        // to the service rule.
        if (originalEntityIndex is { } cityIndex && CityExteriorNpcs.TryGetValue(cityIndex, out var cityNpc))
        {
            if (!string.Equals(normalizedAsset, cityNpc.SourceAsset, StringComparison.OrdinalIgnoreCase))
                return Blocking(normalizedAsset, originalEntityIndex,
                    "city exterior NPC index resolved to an unexpected asset");
            return new ArenaPopulationSourceBindingV02(normalizedAsset, originalEntityIndex,
                ArenaPopulationAnchorKindV02.CitizenNpc, cityNpc.Role,
                null, "ARENA-ENTITY-CITY-EXTERIOR-NPC-V01", "GENERATED_EXACT",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; " +
                "exact settlement climate-INF *ITEM 16..31 exterior-populace table joined " +
                "to its source DFA identity; accepted BB-NPC-01 dialogue resolver and " +
                "source role section binding");
        }
        // The asset is not checked here. For example, index 60 gives offset 5, role
        // HUMANOID_ACTOR_CLASS_005_NIGHTBLADE and template ARENA-HUMANOID-CLASS-005-V01, with "D3"
        // padding the offset to three digits.
        if (originalEntityIndex is >= 55 and <= 72)
        {
            var classOffset = originalEntityIndex.Value - 55;
            return new ArenaPopulationSourceBindingV02(
                normalizedAsset,
                originalEntityIndex,
                ArenaPopulationAnchorKindV02.HumanoidActor,
                "HUMANOID_ACTOR_CLASS_" + classOffset.ToString("D3") + "_" + HumanoidClassNames[classOffset],
                "ARENA-HUMANOID-CLASS-" + classOffset.ToString("D3") + "-V01",
                "ARENA-ENTITY-HUMANOID-CLASS-ACTOR-V01",
                "GENERATED_BOUNDED",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; " +
                "exact INF *ITEM 55..72 to original class ID 0..17 plus verified unpacked " +
                "ACD class order; equipment/material presentation selection remains " +
                "explicit and fail-closed");
        }
        // Any asset in this index range becomes a citizen, and the binding has no actor template.
        if (originalEntityIndex is >= 83 and <= 90)
            return new ArenaPopulationSourceBindingV02(normalizedAsset, originalEntityIndex,
                ArenaPopulationAnchorKindV02.CitizenNpc, "CITIZEN_NPC_SPAWN", null, "ARENA-ENTITY-CITIZEN-NPC-V01",
                "GENERATED_EXACT",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; accepted BB-NPC-04 generation and BB-NPC-01 dialogue authority");
        // The role comes from the asset through ServiceRole, so index 15 or 27 with an unlisted
        // asset still binds, using the generic service role.
        if (originalEntityIndex is 15 or 27)
            return new ArenaPopulationSourceBindingV02(normalizedAsset, originalEntityIndex, ArenaPopulationAnchorKindV02.ServiceNpc,
                ServiceRole(normalizedAsset), null, "ARENA-ENTITY-SERVICE-NPC-V01", "ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; service behavior deferred without removing source NPC");
        // Matches on the asset alone, with whatever index is left, including null. For example,
        // GUARD1D.IMG with a null index yields a GuardNpc that keeps the null index.
        if (GuardAssets.Contains(normalizedAsset))
            return new ArenaPopulationSourceBindingV02(normalizedAsset, originalEntityIndex, ArenaPopulationAnchorKindV02.GuardNpc,
                "GUARD_NPC_ANCHOR", null, "ARENA-ENTITY-GUARD-NPC-V01", "ANCHOR_IMPORTED_BEHAVIOR_DEFERRED",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; accepted P2.7 guard authority; unresolved lifecycle branches fail closed");
        // A null index on any other asset yields a decorative fixture, the listed indices map to
        // their fixed kinds, and anything else blocks, for example index 9 or 100.
        return originalEntityIndex switch
        {
            null => new(normalizedAsset, null, ArenaPopulationAnchorKindV02.DecorativeFixture,
                "DECORATIVE_FIXTURE", null, "ARENA-ENTITY-STATIC-FIXTURE-V01", "GENERATED_EXACT", PlacementAuthority),
            1 => new(normalizedAsset, 1, ArenaPopulationAnchorKindV02.FixedItem, "PROGRESSION_ITEM_ANCHOR", null, "ARENA-ENTITY-FIXED-ITEM-V01", "GENERATED_EXACT", PlacementAuthority),
            2 => new(normalizedAsset, 2, ArenaPopulationAnchorKindV02.Corpse, "CORPSE_CONTAINER_ANCHOR", null, "ARENA-ENTITY-CORPSE-V01", "GENERATED_EXACT", PlacementAuthority),
            3 => new(normalizedAsset, 3, ArenaPopulationAnchorKindV02.Container, "EQUIPMENT_REMNANT_CONTAINER", null, "ARENA-ENTITY-CONTAINER-V01", "GENERATED_EXACT", PlacementAuthority),
            4 or 5 or 6 => new(normalizedAsset, originalEntityIndex, ArenaPopulationAnchorKindV02.Container, "TREASURE_NODE_ANCHOR", null, "ARENA-ENTITY-TREASURE-NODE-V01", "GENERATED_EXACT", PlacementAuthority),
            7 or 8 => new(normalizedAsset, originalEntityIndex, ArenaPopulationAnchorKindV02.Container, "CHEST_CONTAINER_ANCHOR", null, "ARENA-ENTITY-CHEST-CONTAINER-V01", "GENERATED_EXACT", PlacementAuthority),
            13 or 14 => new(normalizedAsset, originalEntityIndex, ArenaPopulationAnchorKindV02.ScriptOrAmbient, "QUEST_SCRIPT_ANCHOR", null, "ARENA-ENTITY-SCRIPT-ANCHOR-V01", "QUEST_OWNED_DEFERRED",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; exact original consumer is quest-owned"),
            24 or 25 => new(normalizedAsset, originalEntityIndex, ArenaPopulationAnchorKindV02.CitizenNpc,
                originalEntityIndex == 24 ? "CITY_MUSICIAN_VARIANT_1_NPC_ANCHOR" : "CITY_MUSICIAN_VARIANT_2_NPC_ANCHOR",
                null, "ARENA-ENTITY-CITY-EXTERIOR-NPC-V01", "GENERATED_EXACT",
                "exact MIF entity/flat word joined to referenced INF flat-table entry; non-quest musician uses BB-NPC-01 section 0112/0127 dialogue"),
            _ => Blocking(normalizedAsset, originalEntityIndex, "unregistered INF entity index"),
        };
    }

    /// <summary>
    /// Builds the shared monster binding. These instances are created once in the table, and
    /// Resolve returns them as they are.
    /// </summary>
    private static ArenaPopulationSourceBindingV02 Monster(string asset, int entityIndex, string actorTemplateId) =>
        new(asset, entityIndex, ArenaPopulationAnchorKindV02.Monster, "MONSTER_SPAWN", actorTemplateId, "ARENA-ENTITY-CREATURE-V01", "GENERATED_EXACT", CreatureAuthority);

    /// <summary>
    /// The reason is appended to the placement wording, so the authority field is where a caller
    /// reads why resolution blocked. No actor template is attached.
    /// </summary>
    private static ArenaPopulationSourceBindingV02 Blocking(string asset, int? entityIndex, string reason) =>
        new(asset, entityIndex, ArenaPopulationAnchorKindV02.UnresolvedBlocking, "UNRESOLVED_BLOCKING", null,
            "ARENA-ENTITY-UNRESOLVED-V01", "SOURCE_DAMAGED_BLOCKING", "exact MIF entity/flat word joined to referenced INF flat-table entry; " + reason);

    /// <summary>
    /// Exact, case-sensitive matching that relies on Resolve having upper-cased the asset. Reached
    /// only for index 15 or 27, so PREST1.DFA gets the temple role here but the city priest role at
    /// index 26.
    /// </summary>
    private static string ServiceRole(string asset) => asset switch
    {
        "BARTEND.DFA" => "INNKEEPER_OR_BARTENDER_NPC_ANCHOR",
        "PREST1.DFA" or "PREST2.DFA" => "TEMPLE_PRIEST_NPC_ANCHOR",
        "SMITH.DFA" => "SMITH_SERVICE_NPC_ANCHOR",
        "WIZZ1.DFA" => "MAGE_SERVICE_NPC_ANCHOR",
        "JSTER1.DFA" => "JESTER_NPC_ANCHOR",
        _ => "SERVICE_NPC_ANCHOR",
    };
}
