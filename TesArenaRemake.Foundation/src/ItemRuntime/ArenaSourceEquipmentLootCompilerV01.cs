/*
 * Generates item instances by replaying fixed sequences of random draws against an item catalog.
 * It covers four cases: equipment-shop stock, Mages guild magic stock, fresh container loot and
 * creature-corpse loot. The two shop generators draw from a caller-supplied ArenaRpgRngV01 through
 * NextModulo. The container and corpse generators build a private SourceRng from the container's
 * LootSeed, so the same seed always replays the same items. Because every draw moves the generator
 * forward, the order of rolls and lookups is part of the output. Reordering, adding or skipping a
 * draw changes every item generated after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// The two exact source-order generators. One owns shop equipment; one owns
/// fresh mundane, magical, gold, and potion container loot.
/// </summary>
public sealed class ArenaSourceEquipmentLootCompilerV01
{
    /// <summary>
    /// Condition fractions indexed 0 to 2. Generated equipment gets its current condition set to
    /// the maximum times this percentage, divided by 100.
    /// </summary>
    private static readonly int[] ConditionPercentages = { 25, 75, 100 };
    /// <summary>
    /// Indexed by potion OriginalItemId 0 to 14, parallel to PotionValues; both arrays must keep 15
    /// entries.
    /// </summary>
    private static readonly int[] PotionEffectIds =
    {
        0, 5, 13, 255, 14, 15, 23, 60, 33, 18, 38, 37, 21, 24, 45,
    };
    /// <summary>
    /// Value of each potion row, using the same index as PotionEffectIds.
    /// </summary>
    private static readonly int[] PotionValues =
    {
        25, 50, 50, 75, 75, 75, 75, 100, 100, 125, 125, 150, 200, 250, 500,
    };
    /// <summary>
    /// Fixed palace gold for difficulty indices 0, 1 and 2; no random draw is taken for it.
    /// </summary>
    private static readonly int[] PalaceGoldByDifficulty = { 20000, 15000, 10000 };
    /// <summary>
    /// Exclusive upper bounds for a 1 to 100 roll passed to SelectThresholdIndex. For example, a
    /// roll of 60 gives form 1 and a roll of 100 gives form 3.
    /// </summary>
    private static readonly int[] MagicFormThresholds = { 51, 76, 91, 101 };
    /// <summary>
    /// Parallel to MagicFormThresholds, indexed by form 0 to 3; this is the base value of a charged
    /// item.
    /// </summary>
    private static readonly int[] ChargedFormBaseValues = { 1000, 2500, 5000, 10000 };
    /// <summary>
    /// Charges are drawn from the minimum up to, but not including, the maximum in the next table.
    /// For form 2 that is 15 to 30.
    /// </summary>
    private static readonly int[] ChargedFormMinimumCharges = { 5, 10, 15, 25 };
    private static readonly int[] ChargedFormMaximumChargesExclusive = { 16, 21, 31, 51 };
    /// <summary>
    /// Three effect families of charged items, with 15, 9 and 8 rows. These rows must stay the same
    /// length as the matching rows of ChargedEffectMinimumLevels and ChargedEffectValues.
    /// </summary>
    private static readonly int[][] ChargedEffectIds =
    {
        new[] { 6, 8, 19, 32, 20, 16, 12, 28, 29, 35, 39, 40, 42, 30, 37 },
        new[] { 0, 1, 7, 13, 18, 22, 27, 31, 34 },
        new[] { 2, 3, 4, 9, 13, 21, 33, 45 },
    };
    /// <summary>
    /// Each family's row 0 needs level 3, so any level of at least 3 has one eligible row.
    /// </summary>
    private static readonly int[][] ChargedEffectMinimumLevels =
    {
        new[] { 3, 3, 7, 7, 7, 7, 9, 9, 9, 11, 13, 13, 13, 15, 17 },
        new[] { 3, 3, 5, 5, 7, 7, 9, 9, 9 },
        new[] { 3, 3, 3, 5, 5, 7, 11, 18 },
    };
    /// <summary>
    /// Per-charge value. It is multiplied by the charge count and added to the form's base value.
    /// </summary>
    private static readonly int[][] ChargedEffectValues =
    {
        new[] { 50, 50, 100, 100, 150, 200, 250, 300, 325, 350, 400, 425, 450, 500, 500 },
        new[] { 50, 50, 100, 125, 150, 200, 300, 350, 600 },
        new[] { 50, 75, 100, 300, 400, 500, 600, 800 },
    };
    /// <summary>
    /// Base value of a constant-effect item per form; 500 is added to it when an item is built.
    /// </summary>
    private static readonly int[] ConstantFormBaseValues = { 5000, 15000, 25000, 35000 };
    /// <summary>
    /// Exclusive bounds for a roll of 76 to 99. Rolls 76–84 give 0, 85–90 give 1, 91–94 give 2,
    /// 95–97 give 3 and 98–99 give 4.
    /// </summary>
    private static readonly int[] HighMaterialThresholds = { 85, 91, 95, 98, 100 };
    private static readonly int[] HighMaterialValues = { 500, 1250, 2500, 5000, 25000 };
    /// <summary>
    /// Quality indices 0 to 7 select these names. Material items use index plus 3, so only entries
    /// 3 to 7 apply there.
    /// </summary>
    private static readonly string[] Materials =
    {
        "Iron", "Steel", "Silver", "Elven", "Dwarven", "Mithril", "Adamantium", "Ebony",
    };
    /// <summary>
    /// The quality index is the count of thresholds at or below a 1 to 99 roll. A roll of 10 gives
    /// Iron, 60 gives Silver and 98 gives Ebony.
    /// </summary>
    private static readonly int[] QualityThresholds =
    {
        11, 60, 76, 86, 92, 96, 98,
    };
    /// <summary>
    /// Minimum level for each of the 14 weapon effect rows. The lowest entry is 7, so no row
    /// qualifies at levels below 7.
    /// </summary>
    private static readonly int[] WeaponEffectMinimumLevels =
    {
        11, 9, 8, 10, 11, 9, 10, 13, 10, 7, 14, 16, 18, 19,
    };
    /// <summary>
    /// Minimum level for each of the 14 non-weapon effect rows. As with weapons, nothing qualifies
    /// below level 7.
    /// </summary>
    private static readonly int[] AlternateEffectMinimumLevels =
    {
        11, 10, 9, 10, 11, 8, 8, 12, 7, 7, 17, 18, 19, 20,
    };

    /// <summary>
    /// Every generator queries catalog.Definitions on each call and does not cache the results.
    /// </summary>
    private readonly ArenaItemCatalogV01 catalog;

    /// <summary>
    /// The catalog is validated up front, before any generator can query it.
    /// </summary>
    public ArenaSourceEquipmentLootCompilerV01(ArenaItemCatalogV01 catalog)
    {
        this.catalog = catalog;
        catalog.Validate();
    }

    /// <summary>
    /// Builds one shop item from a venue value of 1 to 255, which also serves as the level gate.
    /// Errors from retry caps are not caught here and reach the caller.
    /// </summary>
    public ArenaItemInstanceV01 GenerateEquipmentShopItem(
        string serviceStableId,
        int venueValue,
        ArenaRpgRngV01 rng,
        int ordinal)
    {
        if (string.IsNullOrWhiteSpace(serviceStableId))
        {
            throw new ArgumentException(
                "SERVICE_STABLE_ID_REQUIRED",
                nameof(serviceStableId));
        }

        if (venueValue is < 1 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(venueValue));
        }

        if (rng is null)
        {
            throw new ArgumentNullException(nameof(rng));
        }

        // The first draw decides the item type: a nonzero value makes a weapon, zero makes plate
        // armor or a shield.
        var generateWeapon = NextModulo(rng, 2) != 0;
        // Sorting by OriginalItemId makes the index drawn next point to the same definition on
        // every run.
        var candidatePool = generateWeapon
            ? catalog.Definitions
                .Where(value => value.Family == ArenaItemFamilyV01.Weapon)
                .OrderBy(value => value.OriginalItemId)
                .ToArray()
            : catalog.Definitions
                .Where(value => value.Family is ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Shield)
                .Where(value =>
                    value.Material.Equals("plate", StringComparison.OrdinalIgnoreCase))
                .OrderBy(value => value.OriginalItemId)
                .ToArray();
        // The draw ranges are fixed at 18 weapons and 11 plate pieces. A catalog with a different
        // count would shift every later pick, so it is rejected.
        if (candidatePool.Length != (generateWeapon ? 18 : 11))
        {
            throw new InvalidOperationException(
                "SOURCE_SHOP_EQUIPMENT_DENOMINATOR_INVALID");
        }

        var definition = default(ArenaItemDefinitionV01);
        // Rejection sampling: each attempt takes one draw. Candidates whose minimum generation
        // level is above venueValue are skipped, and definition stays null after 200 misses.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var candidate = candidatePool[NextModulo(rng, candidatePool.Length)];
            if (candidate.MinimumGenerationLevel is { } minimumLevel &&
                venueValue < minimumLevel)
            {
                continue;
            }

            definition = candidate;
            break;
        }

        if (definition is null)
        {
            throw new InvalidOperationException(
                "SOURCE_EQUIPMENT_RETRY_CAP_REACHED");
        }

        // The ordinal is padded to three digits, so ordinal 7 gives "stock-item:007". Shop items
        // start at full condition.
        var item = new ArenaItemInstanceV01
        {
            ItemInstanceId = $"{serviceStableId}:stock-item:{ordinal:D3}",
            ItemDefinitionId = definition.ItemDefinitionId,
            Quantity = 1,
            CurrentCondition = definition.ConditionMaximum,
            MaximumCondition = definition.ConditionMaximum,
            GeneratedValue = definition.Value,
        };

        // The modification roll is 1 to 10. Values 1–5 give quality only, 6–8 give an effect only,
        // and 9–10 give both.
        var modification = 1 + NextModulo(rng, 10);
        if (modification is <= 5 or >= 9)
        {
            var quality = 1 + NextModulo(rng, 99);
            var index = 0;
            while (index < QualityThresholds.Length && quality >= QualityThresholds[index])
            {
                index++;
            }

            item.QualityId = Materials[index].ToUpperInvariant();
        }

        // An effect uses venueValue as its level. Below 7 no row qualifies, and SelectEffectRow
        // throws after 200 draws. Effect items start unidentified.
        if (modification >= 6)
        {
            item.MagicEffectId =
                $"SOURCE-{(generateWeapon ? "WEAPON" : "ALTERNATE")}-EFFECT-ROW-" +
                $"{SelectEffectRow(venueValue, rng, generateWeapon):00}";
            item.Identified = false;
        }

        return item;
    }

    /// <summary>
    /// Returns exactly venueValue offers, each with a distinct CompositeIdentity. Venues below 3
    /// get an empty list without consuming any draws.
    /// </summary>
    public IReadOnlyList<ArenaMagesGuildMagicStockOfferV01>
        GenerateMagesGuildMagicStock(
            string serviceStableId,
            int venueValue,
            ArenaRpgRngV01 rng)
    {
        if (string.IsNullOrWhiteSpace(serviceStableId))
        {
            throw new ArgumentException(
                "SERVICE_STABLE_ID_REQUIRED",
                nameof(serviceStableId));
        }

        if (venueValue is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(venueValue));
        }

        if (rng is null)
        {
            throw new ArgumentNullException(nameof(rng));
        }

        var offers = new List<ArenaMagesGuildMagicStockOfferV01>();
        if (venueValue < 3)
        {
            return offers;
        }

        // The family prefixes 10, 100 and 1000 keep identities from different families apart.
        // Duplicates within a family are discarded and retried.
        var compositeIdentities = new HashSet<string>(StringComparer.Ordinal);
        var consecutiveFailures = 0;
        // Only consecutive failures are counted. A null offer or a duplicate still consumes draws
        // and reuses the same ordinal on the next attempt, so instance ids stay gap-free.
        while (offers.Count < venueValue)
        {
            var offer = TryGenerateMagesGuildMagicStockOffer(
                serviceStableId,
                venueValue,
                rng,
                offers.Count);
            if (offer is null || !compositeIdentities.Add(offer.CompositeIdentity))
            {
                consecutiveFailures++;
                if (consecutiveFailures >= 200)
                {
                    throw new InvalidOperationException(
                        "SOURCE_MAGES_GUILD_MAGIC_STOCK_RETRY_CAP_REACHED");
                }

                continue;
            }

            consecutiveFailures = 0;
            offers.Add(offer);
        }

        return offers;
    }

    /// <summary>
    /// Returns null only for the constant family at venues below 7. The caller counts that as a
    /// failed attempt.
    /// </summary>
    private ArenaMagesGuildMagicStockOfferV01? TryGenerateMagesGuildMagicStockOffer(
        string serviceStableId,
        int venueValue,
        ArenaRpgRngV01 rng,
        int ordinal)
    {
        // Draw order for charged items: family, form roll, effect family, effect row attempts,
        // then charges. The composite identity records form, effect family and row, but not
        // charges.
        var family = NextModulo(rng, 3);
        if (family == 0)
        {
            var formIndex = SelectThresholdIndex(1 + NextModulo(rng, 100), MagicFormThresholds);
            var effectFamily = NextModulo(rng, 3);
            var effectRow = SelectLevelEligibleEffect(effectFamily, venueValue, rng);
            // For example, form 2 with an effect value of 100 and 20 charges gives 5000 + 2000 =
            // 7000. The generated value is then (7000 >> 2) * 3 = 5250.
            var range = ChargedFormMaximumChargesExclusive[formIndex] -
                ChargedFormMinimumCharges[formIndex];
            var charges = ChargedFormMinimumCharges[formIndex] + NextModulo(rng, range);
            var effectValue = ChargedEffectValues[effectFamily][effectRow];
            // The undivided value is passed separately as the offer's second argument, while
            // GeneratedValue gets three quarters of it, rounded down by the shift.
            var value = checked(ChargedFormBaseValues[formIndex] + charges * effectValue);
            var definition = RequireMagicForm("A", formIndex);
            return new ArenaMagesGuildMagicStockOfferV01(
                new ArenaItemInstanceV01
                {
                    ItemInstanceId = $"{serviceStableId}:guild-magic-item:{ordinal:D3}",
                    ItemDefinitionId = definition.ItemDefinitionId,
                    Quantity = 1,
                    CurrentCharges = charges,
                    MaximumCharges = charges,
                    MagicEffectId =
                        $"SOURCE-MAGIC-FAMILY-{effectFamily}-ROW-{effectRow:00}-EFFECT-" +
                        $"{ChargedEffectIds[effectFamily][effectRow]:000}",
                    GeneratedValue = (value >> 2) * 3,
                    Identified = true,
                },
                (uint)value,
                $"10:{formIndex}:{effectFamily}:{effectRow}");
        }

        if (family == 1)
        {
            // Returning here has already consumed the family draw, so the retry sees a different
            // sequence.
            if (venueValue < 7)
            {
                return null;
            }

            var formIndex = SelectThresholdIndex(1 + NextModulo(rng, 100), MagicFormThresholds);
            // The constant-effect row is 0 to 7, twice the number of forms. Form 0 gives a value
            // of 5500 and a generated value of 4125.
            var effectRow = NextModulo(rng, ConstantFormBaseValues.Length * 2);
            var value = checked(ConstantFormBaseValues[formIndex] + 500);
            var definition = RequireMagicForm("B", formIndex);
            return new ArenaMagesGuildMagicStockOfferV01(
                new ArenaItemInstanceV01
                {
                    ItemInstanceId = $"{serviceStableId}:guild-magic-item:{ordinal:D3}",
                    ItemDefinitionId = definition.ItemDefinitionId,
                    Quantity = 1,
                    MagicEffectId = $"SOURCE-CONSTANT-EFFECT-{effectRow:00}",
                    GeneratedValue = (value >> 2) * 3,
                    Identified = true,
                },
                (uint)value,
                $"100:{formIndex}:{effectRow}");
        }

        // Material items draw a form 0 to 3, then a material roll of 76 to 99. For example, a roll
        // of 80 selects ELVEN, valued 500 with a generated value of 375.
        var level2Form = NextModulo(rng, 4);
        var materialIndex = SelectThresholdIndex(76 + NextModulo(rng, 24), HighMaterialThresholds);
        var materialValue = HighMaterialValues[materialIndex];
        var materialDefinition = RequireMagicForm("B", level2Form);
        return new ArenaMagesGuildMagicStockOfferV01(
            new ArenaItemInstanceV01
            {
                ItemInstanceId = $"{serviceStableId}:guild-magic-item:{ordinal:D3}",
                ItemDefinitionId = materialDefinition.ItemDefinitionId,
                Quantity = 1,
                QualityId = Materials[materialIndex + 3].ToUpperInvariant(),
                GeneratedValue = (materialValue >> 2) * 3,
                Identified = true,
            },
            (uint)materialValue,
            $"1000:{level2Form}:{materialIndex}");
    }

    /// <summary>
    /// Fills a fresh container once, rolling gold, a magic item, mundane equipment and magic
    /// equipment in that fixed order. Difficulty index 0 to 2 is used only by gold and the palace
    /// level.
    /// </summary>
    public ArenaLootGenerationResultV01 Generate(
        ArenaContainerInstanceV01 container,
        ArenaSourceLootZoneV01 zone,
        int playerLevel,
        int difficultyIndex = 1)
    {
        if (container.LootGenerated)
        {
            throw new InvalidOperationException("LOOT_ALREADY_GENERATED");
        }

        if (playerLevel < 1)
        {
            throw new InvalidOperationException("PLAYER_LEVEL_INVALID");
        }

        if (difficultyIndex is < 0 or > 2)
        {
            throw new InvalidOperationException("DIFFICULTY_INDEX_INVALID");
        }

        // Seeding from the container makes the loot reproducible for the same LootSeed and
        // catalog.
        var rng = new SourceRng(container.LootSeed);
        var result = new ArenaLootGenerationResultV01();
        // Each chance roll consumes one draw even when the chance is 0 or 100, so later rolls stay
        // aligned.
        if (RollChance(rng, zone.GoldChancePercent))
        {
            result.Generated.Add(GenerateGold(
                container,
                zone.ZoneKind,
                playerLevel,
                difficultyIndex,
                rng,
                result.Generated.Count));
        }

        if (RollChance(rng, zone.MagicItemChancePercent))
        {
            TryGenerateMagicItem(
                container,
                zone.ZoneKind,
                playerLevel,
                difficultyIndex,
                rng,
                result);
        }

        if (RollChance(rng, zone.MundaneEquipmentChancePercent))
        {
            TryGenerateEquipment(
                container,
                playerLevel,
                rng,
                false,
                zone.UsesFavorableConditionPercentages,
                result);
        }

        if (RollChance(rng, zone.MagicEquipmentChancePercent))
        {
            TryGenerateEquipment(
                container,
                playerLevel,
                rng,
                true,
                zone.UsesFavorableConditionPercentages,
                result);
        }

        // Looted becomes true only when the container ends up with no contents at all.
        container.Contents.AddRange(result.Generated);
        container.LootGenerated = true;
        container.Looted = container.Contents.Count == 0;
        // Records the generator's final state and draw count alongside the items.
        result.FinalRngState = rng.State;
        result.RngConsumptionCount = rng.ConsumptionCount;
        return result;
    }

    /// <summary>
    /// Gold amounts by zone. Generic gives 2 to 10, halved on difficulty 2 and doubled otherwise.
    /// Noble is that amount times 10. Palace is a fixed table. Dungeon and CryptTower give 1 to 100
    /// plus the level squared.
    /// </summary>
    private ArenaItemInstanceV01 GenerateGold(
        ArenaContainerInstanceV01 container,
        ArenaSourceLootZoneKindV01 zone,
        int playerLevel,
        int difficultyIndex,
        SourceRng rng,
        int ordinal)
    {
        // For example, a dungeon at level 4 yields 17 to 116 gold. Palace takes no draw here,
        // unlike the other zones.
        var quantity = zone switch
        {
            ArenaSourceLootZoneKindV01.Generic =>
                AdjustGenericGold(2 + rng.Next(9), difficultyIndex),
            ArenaSourceLootZoneKindV01.Palace => PalaceGoldByDifficulty[difficultyIndex],
            ArenaSourceLootZoneKindV01.Noble =>
                checked(AdjustGenericGold(2 + rng.Next(9), difficultyIndex) * 10),
            ArenaSourceLootZoneKindV01.Dungeon or ArenaSourceLootZoneKindV01.CryptTower =>
                checked(1 + rng.Next(100) + playerLevel * playerLevel),
            _ => throw new InvalidOperationException("LOOT_ZONE_INVALID"),
        };
        // Single requires exactly one gold definition in the catalog, otherwise it throws.
        var definition = catalog.Definitions.Single(value => value.Family == ArenaItemFamilyV01.Gold);
        return new ArenaItemInstanceV01
        {
            ItemInstanceId = $"{container.StableInstanceId}:loot:{ordinal}",
            ItemDefinitionId = definition.ItemDefinitionId,
            Quantity = quantity,
            GeneratedValue = quantity,
        };
    }

    /// <summary>
    /// The shift halves and rounds down, so 7 becomes 3 on difficulty 2 and 14 otherwise.
    /// </summary>
    private static int AdjustGenericGold(int amount, int difficultyIndex) =>
        difficultyIndex == 2 ? amount >> 1 : amount * 2;

    /// <summary>
    /// The zone's source level may consume one draw, for Generic or Noble, before the item itself
    /// is rolled.
    /// </summary>
    private void TryGenerateMagicItem(
        ArenaContainerInstanceV01 container,
        ArenaSourceLootZoneKindV01 zone,
        int playerLevel,
        int difficultyIndex,
        SourceRng rng,
        ArenaLootGenerationResultV01 result)
    {
        var sourceLevel = SourceItemGenerationLevel(zone, playerLevel, difficultyIndex, rng);
        TryGenerateMagicItemAtSourceLevel(container, sourceLevel, rng, result);
    }

    /// <summary>
    /// Shared with corpse loot. The first draw gives a potion on 0. Otherwise it builds a
    /// constructed magic item only when the level is at least 3, and nothing is added below that.
    /// </summary>
    private void TryGenerateMagicItemAtSourceLevel(
        ArenaContainerInstanceV01 container,
        int sourceLevel,
        SourceRng rng,
        ArenaLootGenerationResultV01 result)
    {
        if (rng.Next(2) == 0)
        {
            // The potion row doubles as the OriginalItemId used for the catalog lookup and as the
            // index into both potion tables.
            var potionId = rng.Next(PotionEffectIds.Length);
            var definition = catalog.Definitions.Single(value =>
                value.Family == ArenaItemFamilyV01.Potion &&
                value.OriginalItemId == potionId);
            result.Generated.Add(new ArenaItemInstanceV01
            {
                ItemInstanceId = $"{container.StableInstanceId}:loot:{result.Generated.Count}",
                ItemDefinitionId = definition.ItemDefinitionId,
                Quantity = 1,
                MagicEffectId = $"SOURCE-EFFECT-{PotionEffectIds[potionId]:000}",
                GeneratedValue = PotionValues[potionId],
            });
            return;
        }

        if (sourceLevel < 3)
        {
            return;
        }

        // May return null for the constant family below level 7, in which case nothing is added.
        // An effect retry-cap error is not caught here.
        var item = GenerateConstructedMagicItem(
            container,
            sourceLevel,
            rng,
            result.Generated.Count);
        if (item is not null)
        {
            result.Generated.Add(item);
        }
    }

    /// <summary>
    /// Mirrors the guild offer builder but uses SourceRng. It assigns the container loot instance
    /// id and leaves Identified unset.
    /// </summary>
    private ArenaItemInstanceV01? GenerateConstructedMagicItem(
        ArenaContainerInstanceV01 container,
        int sourceLevel,
        SourceRng rng,
        int ordinal)
    {
        var family = rng.Next(3);
        if (family == 0)
        {
            var formIndex = SelectThresholdIndex(1 + rng.Next(100), MagicFormThresholds);
            var effectFamily = rng.Next(3);
            var effectRow = SelectLevelEligibleEffect(effectFamily, sourceLevel, rng);
            var range = ChargedFormMaximumChargesExclusive[formIndex] -
                ChargedFormMinimumCharges[formIndex];
            var charges = ChargedFormMinimumCharges[formIndex] + rng.Next(range);
            var effectValue = ChargedEffectValues[effectFamily][effectRow];
            var value = checked(ChargedFormBaseValues[formIndex] + charges * effectValue);
            var definition = RequireMagicForm("A", formIndex);
            return new ArenaItemInstanceV01
            {
                ItemInstanceId = $"{container.StableInstanceId}:loot:{ordinal}",
                ItemDefinitionId = definition.ItemDefinitionId,
                Quantity = 1,
                CurrentCharges = charges,
                MaximumCharges = charges,
                MagicEffectId = $"SOURCE-MAGIC-FAMILY-{effectFamily}-ROW-" +
                    $"{effectRow:00}-EFFECT-{ChargedEffectIds[effectFamily][effectRow]:000}",
                GeneratedValue = (value >> 2) * 3,
            };
        }

        if (family == 1)
        {
            // Returning null here has already consumed the family draw.
            if (sourceLevel < 7)
            {
                return null;
            }

            var formIndex = SelectThresholdIndex(1 + rng.Next(100), MagicFormThresholds);
            var effectRow = rng.Next(ConstantFormBaseValues.Length * 2);
            var value = checked(ConstantFormBaseValues[formIndex] + 500);
            var definition = RequireMagicForm("B", formIndex);
            return new ArenaItemInstanceV01
            {
                ItemInstanceId = $"{container.StableInstanceId}:loot:{ordinal}",
                ItemDefinitionId = definition.ItemDefinitionId,
                Quantity = 1,
                MagicEffectId = $"SOURCE-CONSTANT-EFFECT-{effectRow:00}",
                GeneratedValue = (value >> 2) * 3,
            };
        }

        var level2Form = rng.Next(4);
        var materialIndex = SelectThresholdIndex(76 + rng.Next(24), HighMaterialThresholds);
        var materialValue = HighMaterialValues[materialIndex];
        var materialDefinition = RequireMagicForm("B", level2Form);
        return new ArenaItemInstanceV01
        {
            ItemInstanceId = $"{container.StableInstanceId}:loot:{ordinal}",
            ItemDefinitionId = materialDefinition.ItemDefinitionId,
            Quantity = 1,
            QualityId = Materials[materialIndex + 3].ToUpperInvariant(),
            GeneratedValue = (materialValue >> 2) * 3,
        };
    }

    /// <summary>
    /// Single throws unless exactly one magical-item definition matches the subtype, ignoring case,
    /// and the form id.
    /// </summary>
    private ArenaItemDefinitionV01 RequireMagicForm(string subtype, int formId) =>
        catalog.Definitions.Single(value =>
            value.Family == ArenaItemFamilyV01.MagicalItem &&
            value.Subtype.Equals(subtype, StringComparison.OrdinalIgnoreCase) &&
            value.OriginalItemId == formId);

    /// <summary>
    /// Rejection sampling over one charged family, with up to 200 draws. A level of at least 3
    /// makes row 0 eligible, but 200 straight misses still throw.
    /// </summary>
    private static int SelectLevelEligibleEffect(int family, int sourceLevel, SourceRng rng)
    {
        var minimumLevels = ChargedEffectMinimumLevels[family];
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var candidate = rng.Next(minimumLevels.Length);
            if (sourceLevel >= minimumLevels[candidate])
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("SOURCE_MAGIC_EFFECT_RETRY_CAP_REACHED");
    }

    /// <summary>
    /// Same selection as the overload above, using ArenaRpgRngV01 draws through NextModulo.
    /// </summary>
    private static int SelectLevelEligibleEffect(
        int family,
        int sourceLevel,
        ArenaRpgRngV01 rng)
    {
        var minimumLevels = ChargedEffectMinimumLevels[family];
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var candidate = NextModulo(rng, minimumLevels.Length);
            if (sourceLevel >= minimumLevels[candidate])
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("SOURCE_MAGIC_EFFECT_RETRY_CAP_REACHED");
    }

    /// <summary>
    /// Returns the first index whose bound exceeds the roll. A roll equal to or above the last
    /// bound has no index and throws.
    /// </summary>
    private static int SelectThresholdIndex(int roll, int[] exclusiveUpperBounds)
    {
        for (var index = 0; index < exclusiveUpperBounds.Length; index++)
        {
            if (roll < exclusiveUpperBounds[index])
            {
                return index;
            }
        }

        throw new InvalidOperationException("SOURCE_THRESHOLD_SELECTION_INVALID");
    }

    /// <summary>
    /// Generic gives 1 to 5 and Noble 2 to 10, each costing one draw. Palace gives 16, 14 or 12 by
    /// difficulty. Dungeon gives (level + 1) * 5 and CryptTower gives level * 3; neither draws.
    /// </summary>
    private static int SourceItemGenerationLevel(
        ArenaSourceLootZoneKindV01 zone,
        int playerLevel,
        int difficultyIndex,
        SourceRng rng) =>
        zone switch
        {
            ArenaSourceLootZoneKindV01.Generic => 1 + rng.Next(5),
            ArenaSourceLootZoneKindV01.Palace => difficultyIndex switch
            {
                0 => 16,
                1 => 14,
                _ => 12,
            },
            ArenaSourceLootZoneKindV01.Noble => 2 + rng.Next(9),
            ArenaSourceLootZoneKindV01.Dungeon => checked((playerLevel + 1) * 5),
            ArenaSourceLootZoneKindV01.CryptTower => checked(playerLevel * 3),
            _ => throw new InvalidOperationException("LOOT_ZONE_INVALID"),
        };

    /// <summary>
    /// Corpse loot uses the profile's percentages and RuntimeLevel in place of zone data, and uses
    /// the same one-time guard as Generate.
    /// </summary>
    public ArenaLootGenerationResultV01 GenerateCreature(
        ArenaContainerInstanceV01 corpse,
        ArenaCreatureLootProfileV01 profile)
    {
        if (corpse.LootGenerated)
        {
            throw new InvalidOperationException("LOOT_ALREADY_GENERATED");
        }

        if (!profile.StandardPathApplicable)
        {
            throw new InvalidOperationException("CREATURE_STANDARD_LOOT_INAPPLICABLE");
        }

        var rng = new SourceRng(corpse.LootSeed);
        var result = new ArenaLootGenerationResultV01();

        // Gold needs two draws: a 1 to 100 roll at or under GoldPercent, then a 0 to 100 roll at
        // or above it. The second draw is skipped when the first fails. For example, at level 2
        // the quantity is 3 to 30.
        if (RollInclusivePercent(rng, profile.GoldPercent) &&
            rng.Next(101) >= profile.GoldPercent)
        {
            var quantity = (1 + rng.Next(10)) * (profile.RuntimeLevel + 1);
            var definition = catalog.Definitions.Single(value => value.Family == ArenaItemFamilyV01.Gold);
            result.Generated.Add(new ArenaItemInstanceV01
            {
                ItemInstanceId = corpse.StableInstanceId + ":gold",
                ItemDefinitionId = definition.ItemDefinitionId,
                Quantity = quantity,
            });
        }
        // The chance draw is consumed before the level test, so low-level creatures still advance
        // the generator.
        if (RollInclusivePercent(rng, profile.MagicItemPercent) && profile.RuntimeLevel > 2)
        {
            TryGenerateMagicItemAtSourceLevel(
                corpse,
                profile.RuntimeLevel,
                rng,
                result);
        }
        // The level is clamped to at least 1 for the equipment search. Unfavorable conditions are
        // used.
        if (RollInclusivePercent(rng, profile.NonMagicEquipmentPercent))
        {
            TryGenerateEquipment(corpse, Math.Max(1, profile.RuntimeLevel), rng, false, false, result);
        }
        // Requiring level 7 matches the lowest effect-row minimum, so effect selection has at
        // least one eligible row.
        if (RollInclusivePercent(rng, profile.MagicEquipmentPercent) && profile.RuntimeLevel > 6)
        {
            TryGenerateEquipment(corpse, profile.RuntimeLevel, rng, true, false, result);
        }
        // Corpse equipment still consumed its condition draw, but every item with a maximum
        // condition is restored to that maximum.
        foreach (var generated in result.Generated)
        {
            if (generated.MaximumCondition is not null)
            {
                generated.CurrentCondition = generated.MaximumCondition;
            }
        }

        corpse.Contents.AddRange(result.Generated);
        corpse.LootGenerated = true;
        corpse.Looted = corpse.Contents.Count == 0;
        result.FinalRngState = rng.State;
        result.RngConsumptionCount = rng.ConsumptionCount;
        return result;
    }

    /// <summary>
    /// Retry-cap failures from equipment or effect selection are recorded in FailClosedSlots, and
    /// nothing is added for that slot. Any other exception propagates.
    /// </summary>
    private void TryGenerateEquipment(
        ArenaContainerInstanceV01 container,
        int level,
        SourceRng rng,
        bool magical,
        bool favorable,
        ArenaLootGenerationResultV01 result)
    {
        try
        {
            result.Generated.Add(GenerateEquipment(
                container, level, rng, magical, favorable, result.Generated.Count));
        }
        catch (InvalidOperationException exception) when (
            exception.Message is "SOURCE_EQUIPMENT_RETRY_CAP_REACHED" or "SOURCE_EFFECT_RETRY_CAP_REACHED")
        {
            // Draws already consumed by the failed attempt are not rewound, so later rolls
            // continue from the advanced state.
            result.FailClosedSlots.Add(exception.Message);
        }
    }

    /// <summary>
    /// Draw order: weapon or armor, the definition attempts, an armor material pick, condition,
    /// then magic modification, quality and effect.
    /// </summary>
    private ArenaItemInstanceV01 GenerateEquipment(
        ArenaContainerInstanceV01 container,
        int level,
        SourceRng rng,
        bool magical,
        bool favorable,
        int ordinal)
    {
        var weapon = rng.Next(2) != 0;
        var definition = SelectLevelEligible(
            weapon ? ArenaItemFamilyV01.Weapon : ArenaItemFamilyV01.Armor, level, rng);
        // Definitions with the Armor family redraw among every armor or shield with the same
        // OriginalItemId, ordered by material. Shields and weapons skip this draw.
        if (!weapon && definition.Family == ArenaItemFamilyV01.Armor)
        {
            var options = catalog.Definitions
                .Where(x => x.Family is ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Shield
                    && x.OriginalItemId == definition.OriginalItemId)
                .OrderBy(x => x.Material, StringComparer.Ordinal)
                .ToArray();
            definition = options[rng.Next(options.Length)];
        }

        var currentCondition = default(int?);
        // Items with no positive maximum condition skip the condition draw entirely.
        if (definition.ConditionMaximum is > 0)
        {
            // Unfavorable draws give index 0 to 2. Favorable draws give 1 to 3, and 3 is clamped
            // to 2, so draw 0 gives 75% and draws 1 and 2 give 100%.
            var index = favorable ? rng.Next(3) + 1 : rng.Next(3);
            if (favorable && index == 3) index = 2;
            // For example, a maximum of 40 at 25% gives 10. A maximum of 3 at 25% gives 0 and is
            // raised to 1.
            currentCondition = Math.Max(
                1,
                definition.ConditionMaximum.Value * ConditionPercentages[index] / 100);
        }

        var item = new ArenaItemInstanceV01
        {
            ItemInstanceId = $"{container.StableInstanceId}:loot:{ordinal}",
            ItemDefinitionId = definition.ItemDefinitionId,
            Quantity = 1,
            CurrentCondition = currentCondition,
            MaximumCondition = definition.ConditionMaximum,
            GeneratedValue = definition.Value,
        };

        if (magical)
        {
            // Same modification split as the shop: 1–5 give quality, 6–8 give an effect, 9–10 give
            // both.
            var modification = 1 + rng.Next(10);
            if (modification is <= 5 or >= 9)
            {
                var quality = 1 + rng.Next(99);
                var index = 0;
                while (index < QualityThresholds.Length && quality >= QualityThresholds[index])
                {
                    index++;
                }
                item.QualityId = Materials[index].ToUpperInvariant();
            }

            // The effect level is the equipment level passed in. Below 7 the selection exhausts
            // its retries and throws, and TryGenerateEquipment records the failure.
            if (modification >= 6)
            {
                var effectRow = SelectEffectRow(level, rng, weapon);
                item.MagicEffectId =
                    $"SOURCE-{(weapon ? "WEAPON" : "ALTERNATE")}-EFFECT-ROW-{effectRow:00}";
            }
        }

        return item;
    }

    /// <summary>
    /// Collapses each OriginalItemId to its definition with the ordinally first material, so each
    /// base item counts once in the draw. Shields join armor in this pool.
    /// </summary>
    private ArenaItemDefinitionV01 SelectLevelEligible(
        ArenaItemFamilyV01 family, int level, SourceRng rng)
    {
        var options = catalog.Definitions
            .Where(x => x.Family == family ||
                (family == ArenaItemFamilyV01.Armor && x.Family == ArenaItemFamilyV01.Shield))
            .GroupBy(x => x.OriginalItemId)
            .Select(x => x.OrderBy(y => y.Material, StringComparer.Ordinal).First())
            .OrderBy(x => x.OriginalItemId)
            .ToArray();
        // Up to 200 draws. Candidates whose minimum generation level is above the level are
        // skipped.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var candidate = options[rng.Next(options.Length)];
            if (candidate.MinimumGenerationLevel is { } minimum && level < minimum)
            {
                continue;
            }

            return candidate;
        }

        throw new InvalidOperationException("SOURCE_EQUIPMENT_RETRY_CAP_REACHED");
    }

    /// <summary>
    /// Both minimum tables have 14 rows, matching the fixed bound of 14 used for each draw.
    /// </summary>
    private static int SelectEffectRow(int level, SourceRng rng, bool weapon)
    {
        var minimums = weapon ? WeaponEffectMinimumLevels : AlternateEffectMinimumLevels;
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var candidate = rng.Next(14);
            if (level >= minimums[candidate])
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("SOURCE_EFFECT_RETRY_CAP_REACHED");
    }

    /// <summary>
    /// Same selection as above using ArenaRpgRngV01. Shop callers do not catch its retry-cap
    /// exception.
    /// </summary>
    private static int SelectEffectRow(
        int level,
        ArenaRpgRngV01 rng,
        bool weapon)
    {
        var minimums = weapon ? WeaponEffectMinimumLevels : AlternateEffectMinimumLevels;
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var candidate = NextModulo(rng, 14);
            if (level >= minimums[candidate])
            {
                return candidate;
            }
        }

        throw new InvalidOperationException("SOURCE_EFFECT_RETRY_CAP_REACHED");
    }

    /// <summary>
    /// Reduces one 16-bit sample modulo the bound. A bound of zero or less is rejected before any
    /// draw is taken.
    /// </summary>
    private static int NextModulo(ArenaRpgRngV01 rng, int exclusiveMaximum)
    {
        if (exclusiveMaximum <= 0)
        {
            throw new InvalidOperationException("RNG_RANGE_INVALID");
        }

        return (int)(rng.NextUInt16() % (uint)exclusiveMaximum);
    }

    /// <summary>
    /// A 1 to 100 roll succeeds when it is at or under the chance, so 0 never succeeds and 100
    /// always does. One draw is taken either way.
    /// </summary>
    private static bool RollChance(SourceRng rng, int chance)
    {
        if (chance is < 0 or > 100)
        {
            throw new InvalidOperationException("LOOT_CHANCE_INVALID");
        }

        return 1 + rng.Next(100) <= chance;
    }

    /// <summary>
    /// Same rule and draw cost as RollChance; the corpse path uses this one.
    /// </summary>
    private static bool RollInclusivePercent(SourceRng rng, int chance)
    {
        if (chance is < 0 or > 100)
        {
            throw new InvalidOperationException("LOOT_CHANCE_INVALID");
        }
        return 1 + rng.Next(100) <= chance;
    }

    /// <summary>
    /// Container and corpse generator: a multiplier-only state whose output depends only on the
    /// seed and the number of draws.
    /// </summary>
    private sealed class SourceRng
    {
        public ulong State { get; private set; }
        /// <summary>
        /// Incremented once per Next call, and reported in the result with the final state.
        /// </summary>
        public ulong ConsumptionCount { get; private set; }
        /// <summary>
        /// A zero seed is replaced by 1 because multiplying zero always stays zero and would yield
        /// only zeros.
        /// </summary>
        public SourceRng(ulong seed) { State = seed == 0 ? 1UL : seed; }
        public int Next(int exclusive)
        {
            if (exclusive <= 0) throw new InvalidOperationException("RNG_RANGE_INVALID");
            // Multiplying updates the state in place before the sample is taken, so the first
            // result already reflects one step.
            State *= 7143469ul;
            ConsumptionCount++;
            // Bits 16 to 31 of the new state form a 0 to 65535 sample, which is reduced modulo the
            // bound. For example, a sample of 65535 with Next(3) gives 0.
            return (ushort)(State >> 16) % exclusive;
        }
    }
}
