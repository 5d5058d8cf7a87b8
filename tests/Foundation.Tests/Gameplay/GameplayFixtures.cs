/*
 * Builds the small synthetic world that the gameplay tests share. It provides an RPG registry with
 * one race, a spell-capable mage class and a warrior class, three spells over two effects, a
 * character created from that registry, and an item catalog. The commerce tests lean on the
 * catalog's counts: one gold entry, 15 potions, 8 magical items, 18 weapons and 33 armor and
 * shield pieces. Registry and Catalog build new objects on every call, so changes a test makes to
 * them do not carry over.
 */
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace Foundation.Tests.Gameplay;

/// <summary>Synthetic RPG tables and item catalog for the gameplay tests.</summary>
internal static class GameplayFixtures
{
    /// <summary>
    /// These IDs match the OriginalId values in Registry, so tests pass them to Character and to
    /// spell requests.
    /// </summary>
    public const int MageClass = 0, WarriorClass = 1;
    public const byte FireBolt = 1, FireBall = 2, Silence = 3;

    public static ArenaGlobalRpgRegistryV01 Registry()
    {
        // One dictionary with every attribute at 100, used for both variant baselines of the
        // single race.
        var baseline = Enum.GetNames<ArenaAttributeIdV01>().ToDictionary(name => name, _ => (byte)100);
        // Builds one effect slot from an effect ID and three parameters, with the remaining
        // positional values fixed.
        ArenaSpellEffectSlotV01 Slot(ArenaSpellEffectIdV01 effect, ushort p0, ushort p1, ushort p5 = 0) =>
            new(0, (byte)effect, 0, 0, p0, p1, 1, 1, 1, p5);
        // Effects 1 and 21 are listed as compatible in both directions. Bolt and Ball share an
        // elemental damage slot; Hush uses a silence slot whose last parameter is 5.
        return new ArenaGlobalRpgRegistryV01
        {
            Races = [new ArenaRaceDefinitionV01 { OriginalId = 0, VariantBaselines = [baseline, baseline] }],
            Classes =
            [
                new ArenaClassDefinitionV01 { OriginalId = MageClass, FullClassCode = 36, HitDie = 8, ExperienceThresholdSeed = 900, SpellCapable = true },
                new ArenaClassDefinitionV01 { OriginalId = WarriorClass, FullClassCode = 17, HitDie = 15, ExperienceThresholdSeed = 900 },
            ],
            Spells =
            [
                new ArenaSpellDefinitionV01("BOLT", FireBolt, "Bolt", ArenaSpellTargetV01.Ranged, ArenaSpellElementV01.Fire, 20, 0, 0, [Slot(ArenaSpellEffectIdV01.ElementalDamage, 20, 30)]),
                new ArenaSpellDefinitionV01("BALL", FireBall, "Ball", ArenaSpellTargetV01.AreaRanged, ArenaSpellElementV01.Fire, 40, 0, 0, [Slot(ArenaSpellEffectIdV01.ElementalDamage, 20, 30)]),
                new ArenaSpellDefinitionV01("HUSH", Silence, "Hush", ArenaSpellTargetV01.Touch, ArenaSpellElementV01.None, 10, 0, 0, [Slot(ArenaSpellEffectIdV01.Silence, 1, 1, 5)]),
            ],
            Effects =
            [
                new ArenaSpellEffectDefinitionV01 { OriginalId = 1, ElementSelectorRequired = true, Subtypes = [new ArenaSpellmakerSubtypeDefinitionV01 { FormulaId = 1, C0 = 1, C1 = 1, MinimumTarget = 1 }] },
                new ArenaSpellEffectDefinitionV01 { OriginalId = 21, Subtypes = [new ArenaSpellmakerSubtypeDefinitionV01 { FormulaId = 7, C0 = 2 }] },
            ],
            EffectCompatibility = new Dictionary<byte, HashSet<byte>> { [1] = [21], [21] = [1] },
        };
    }

    /// <summary>
    /// Creates a race-0 character of the given class from a fresh registry, using seed 12345 unless
    /// another seed is given.
    /// </summary>
    public static ArenaGlobalRpgStateV01 Character(int classId = MageClass, uint seed = 12345) =>
        ArenaCharacterRuntimeV01.CreateCharacterRpgState(Registry(), 0, classId, false, seed);

    public static ArenaItemCatalogV01 Catalog()
    {
        var definitions = new List<ArenaItemDefinitionV01>
        {
            new() { ItemDefinitionId = "gold", SourceName = "Gold", Family = ArenaItemFamilyV01.Gold, OriginalCategory = 3, OriginalItemId = 100, Stackable = true, MaximumQuantity = 1_000_000 },
        };
        // Potion values run from 25 to 39.
        for (var id = 0; id < 15; id++)
            definitions.Add(new() { ItemDefinitionId = $"potion-{id}", SourceName = "Potion", Family = ArenaItemFamilyV01.Potion, OriginalCategory = 3, OriginalItemId = id, Subtype = "P", Value = 25 + id });
        // Magical items magic-A0 to magic-B3 have no Value set.
        foreach (var subtype in new[] { "A", "B" })
            for (var form = 0; form < 4; form++)
                definitions.Add(new() { ItemDefinitionId = $"magic-{subtype}{form}", SourceName = "Trinket", Family = ArenaItemFamilyV01.MagicalItem, OriginalCategory = 2, OriginalItemId = form, Subtype = subtype });
        // Weapon values are 100 + 10 × id, so weapon-4 is listed at 140 and weapon-10 at 200.
        for (var id = 0; id < 18; id++)
            definitions.Add(new() { ItemDefinitionId = $"weapon-{id}", SourceName = "Weapon", Family = ArenaItemFamilyV01.Weapon, OriginalCategory = 1, OriginalItemId = id, EquipmentSlot = ArenaEquipmentSlotV01.WeaponHand, DamageMinimum = 1, DamageMaximum = 8, ConditionMaximum = 1000, Value = 100 + 10 * id, MinimumGenerationLevel = 1 });
        // IDs 0 to 6 of each material are torso armor and IDs 7 to 10 are shields. Values are 200
        // + 10 × id, so plate-2 is 220.
        foreach (var material in new[] { "plate", "chain", "leather" })
            for (var id = 0; id < 11; id++)
                definitions.Add(new()
                {
                    ItemDefinitionId = $"{material}-{id}", SourceName = "Armor", OriginalCategory = 0, OriginalItemId = id, Material = material,
                    Family = id < 7 ? ArenaItemFamilyV01.Armor : ArenaItemFamilyV01.Shield,
                    EquipmentSlot = id < 7 ? ArenaEquipmentSlotV01.Torso : ArenaEquipmentSlotV01.Shield,
                    ConditionMaximum = 1000, Value = 200 + 10 * id, MinimumGenerationLevel = 1,
                });
        return new ArenaItemCatalogV01 { Definitions = definitions };
    }

    /// <summary>
    /// A null condition also leaves MaximumCondition null; otherwise the maximum is 1000, so a
    /// condition of 400 marks a worn item.
    /// </summary>
    public static ArenaItemInstanceV01 Item(string instanceId, string definitionId, int? condition = 1000) =>
        new() { ItemInstanceId = instanceId, ItemDefinitionId = definitionId, CurrentCondition = condition, MaximumCondition = condition is null ? null : 1000 };
}
