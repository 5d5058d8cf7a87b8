/*
 * Builds a character's RPG state from registry race and class data and a seeded RNG, then runs
 * level-up. Experience is added, TryBeginLevelUp rolls health and an attribute point pool and
 * opens a pending allocation, AdjustPendingLevelUp spends points one at a time, and
 * CommitPendingLevelUp closes the allocation once the pool is empty. Each random draw goes through
 * ArenaRpgRngV01, and its State and ConsumptionCount are saved into the character state so later
 * rolls continue the same sequence. Attributes are held as encoded bytes and converted to display
 * percents through ArenaGlobalRpgMathV01, and derived stats are recomputed after each level-up
 * attribute edit.
 */
using TesArenaRemake.Foundation.Rng;

namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaCharacterRuntimeV01
{
    /// <summary>
    /// Seeds a fresh RNG from the given seed, so the same seed and inputs produce the same
    /// character.
    /// </summary>
    public static ArenaGlobalRpgStateV01 CreateCharacterRpgState(
        ArenaGlobalRpgRegistryV01 registry,
        int raceId,
        int classId,
        bool sexVariant,
        uint seed,
        string portraitMetadata = "") => CreateCharacterRpgState(registry, raceId, classId, sexVariant, new ArenaRpgRngV01(seed), portraitMetadata);

    public static ArenaGlobalRpgStateV01 CreateCharacterRpgState(
        ArenaGlobalRpgRegistryV01 registry,
        int raceId,
        int classId,
        bool sexVariant,
        ArenaRpgRngV01 rng,
        string portraitMetadata = "")
    {
        ArgumentNullException.ThrowIfNull(rng);
        var race = registry.Race(raceId);
        var arenaClass = registry.Class(classId);
        // Index 0 holds the baseline for sexVariant false and index 1 for true; each rolled bonus
        // is added to this encoded baseline.
        var baseline = race.VariantBaselines[sexVariant ? 1 : 0];
        var attributes = new Dictionary<string, byte>(StringComparer.Ordinal);
        foreach (var attribute in registry.Attributes)
        {
            var random = 0;
            // The percent bonus is four NextBelow(6) draws plus one, converted to encoded units;
            // draws 1,2,0,1 give percent 5, which PercentToEncodedSigned turns into 1280/100
            // rounded, i.e. 13.
            for (var i = 0; i < 4; i++) random += rng.NextBelow(6);
            var percent = random + 1;
            var encodedBase = ArenaGlobalRpgMathV01.PercentToEncodedSigned(percent);
            attributes[attribute] = (byte)(baseline[attribute] + encodedBase);
        }
        // Derived stats draw from the same RNG after the attribute rolls, so changing the order of
        // these steps changes every later number.
        var derived = CalculateDerivedStats(arenaClass, attributes, rng);
        // Recovery ceilings start as a copy of the rolled attributes; health and fatigue start
        // full, magicka starts at half for the class with OriginalId 3, and the RNG position is
        // saved after all creation draws.
        var state = new ArenaGlobalRpgStateV01
        {
            RaceId = raceId,
            ClassId = classId,
            SexVariant = sexVariant,
            PortraitMetadata = portraitMetadata,
            AttributesEncoded = attributes,
            AttributeRecoveryCeilingsEncoded = new Dictionary<string, byte>(attributes, StringComparer.Ordinal),
            Derived = derived,
            StoredLevel = 0,
            Experience = 0,
            Health = derived.MaximumHealth,
            Magicka = arenaClass.OriginalId == 3 ? derived.MaximumMagicka / 2 : derived.MaximumMagicka,
            FatigueStored = derived.MaximumFatigueStored,
            RngState = rng.State,
            RngConsumptionCount = rng.ConsumptionCount
        };
        // Entry 2 takes encoded Endurance divided by four and entry 4 takes 128 minus encoded
        // Willpower.
        state.ElementalFullDamageChance[2] = (byte)(attributes["Endurance"] / 4);
        state.ElementalFullDamageChance[4] = (byte)(128 - attributes["Willpower"]);
        if (arenaClass.FullClassCode == 15) state.PermanentConditionImmunities.Add(1);
        if (raceId == 4 || arenaClass.FullClassCode == 17) state.PermanentConditionImmunities.Add(2);
        return state;
    }

    /// <summary>
    /// Checks only that each id exists in the registry; no race-to-class pairing rule is tested.
    /// </summary>
    public static bool ValidateRaceClassCombination(ArenaGlobalRpgRegistryV01 registry, int raceId, int classId) =>
        registry.Races.Any(v => v.OriginalId == raceId) && registry.Classes.Any(v => v.OriginalId == classId);

    public static ArenaDerivedStatsV01 CalculateDerivedStats(ArenaClassDefinitionV01 arenaClass, IReadOnlyDictionary<string, byte> attributes, ArenaRpgRngV01 rng)
    {
        var strength = attributes["Strength"];
        var endurance = attributes["Endurance"];
        var intelligence = attributes["Intelligence"];
        // Strength is re-centred on 128 as a signed value, and adding 6 before the truncating
        // division by 13 rounds it: encoded 160 gives (32+6)/13 = 2, encoded 100 gives (-28+6)/13
        // = -1.
        var strengthSigned = unchecked((sbyte)(strength - 128));
        var strengthModifier = (strengthSigned + 6) / 13;
        var encumbrance = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(strength) * 5;
        // Endurance is also re-centred before conversion, so encoded 153 becomes 25, and 2500/256
        // rounds to 10 percent.
        var encSigned = ArenaGlobalRpgMathV01.EncodedToPercentSigned(unchecked((sbyte)(endurance - 128)));
        // Hit dice up to 8 use one NextBelow draw, with a HitDie of 0 treated as 1; larger dice go
        // through RollLargeDie.
        var die = arenaClass.HitDie <= 8 ? rng.NextBelow(Math.Max(1, arenaClass.HitDie)) : RollLargeDie(arenaClass.HitDie, rng);
        // The endurance percent is added twice, once to the die roll, which is floored at 1, and
        // once to the total; MaximumHealth is floored at 1 again below.
        var health = Math.Max(1, die + encSigned) + 25 + encSigned;
        // Intelligence is converted as it stands, without the 128 re-centring used for Strength
        // and Endurance.
        var intPercent = ArenaGlobalRpgMathV01.EncodedToPercentSigned(intelligence);
        // With a 50 percent intelligence, OriginalId 0 or 4 gives 100, 1 or 5 gives 75, 2 gives
        // 50+25+12 = 87, 3 gives 150, and any other id gives 0.
        var magicka = arenaClass.OriginalId switch
        {
            0 or 4 => (ushort)(2 * intPercent),
            1 or 5 => (ushort)(intPercent + intPercent / 2),
            2 => (ushort)(intPercent + (intPercent / 2) + (intPercent / 4)),
            3 => (ushort)(3 * intPercent),
            _ => (ushort)0
        };
        return new ArenaDerivedStatsV01
        {
            StrengthDamageAddend = strengthModifier,
            Encumbrance = encumbrance,
            MaximumHealth = Math.Max(1, health),
            MaximumMagicka = Math.Max(0, (int)magicka),
            MaximumFatigueStored = ArenaGlobalRpgMathV01.FatigueStored(strength, endurance),
            MaximumFatigueDisplay = ArenaGlobalRpgMathV01.FatigueDisplay(strength, endurance)
        };
    }

    /// <summary>
    /// The begin result is not returned, so callers read state.PendingLevelUp to see whether points
    /// await allocation.
    /// </summary>
    public static void AwardExperience(ArenaGlobalRpgStateV01 state, ArenaClassDefinitionV01 arenaClass, uint amount)
    {
        AddExperience(state, amount);
        TryBeginLevelUp(state, arenaClass);
    }

    /// <summary>
    /// Only adds experience; AwardExperience is the path that also checks for a level-up.
    /// </summary>
    public static void AddExperience(ArenaGlobalRpgStateV01 state, uint amount) => state.Experience += amount;

    public static ArenaLevelUpBeginResultV01 TryBeginLevelUp(ArenaGlobalRpgStateV01 state, ArenaClassDefinitionV01 arenaClass)
    {
        // While an allocation is pending no further levels are applied; the result reports the
        // pending range as stored levels plus one.
        if (state.PendingLevelUp is not null)
            return new(false, true, "ALLOCATION_ALREADY_PENDING", state.PendingLevelUp.StoredLevelBefore + 1, state.PendingLevelUp.StoredLevelAfter + 1, state.PendingLevelUp.LevelsGained, state.PendingLevelUp.RemainingPoints);
        var eligible = ArenaGlobalRpgMathV01.LevelForExperience(arenaClass.ExperienceThresholdSeed, state.Experience);
        if (eligible <= state.StoredLevel)
            return new(false, false, "LEVEL_THRESHOLD_NOT_REACHED", state.DisplayLevel, state.DisplayLevel, 0, 0);
        var before = state.StoredLevel;
        var gained = eligible - before;
        // The RNG is rebuilt from the saved state and count, so level-up draws continue the
        // sequence begun at creation; both are written back after the pool roll.
        var rng = new ArenaRpgRngV01(state.RngState) { ConsumptionCount = state.RngConsumptionCount };
        var encPercent = ArenaGlobalRpgMathV01.EncodedToPercentSigned(unchecked((sbyte)(state.AttributesEncoded["Endurance"] - 128)));
        // One health roll per level gained, 1 + NextBelow(HitDie) + endurance percent, and
        // MaximumHealth stays at least 1 even when endurance is negative.
        while (state.StoredLevel < eligible)
        {
            state.StoredLevel++;
            var addend = 1 + rng.NextBelow(Math.Max(1, arenaClass.HitDie)) + encPercent;
            state.Derived.MaximumHealth = (ushort)Math.Max(1, state.Derived.MaximumHealth + addend);
        }
        // The pool is clamped to the points still free below display 100 summed over all
        // attributes, so a character near the cap gets no unusable points.
        var pool = GenerateAttributePool(rng, gained);
        var improvable = state.AttributesEncoded.Values.Sum(value => Math.Max(0, 100 - ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(value)));
        pool = Math.Min(pool, improvable);
        state.RngState = rng.State;
        state.RngConsumptionCount = rng.ConsumptionCount;
        // With nothing to allocate, the level-up ends here, health is refilled and no pending
        // allocation is created.
        if (pool == 0)
        {
            state.Health = state.Derived.MaximumHealth;
            return new(true, false, "LEVEL_ADVANCED_ALL_ATTRIBUTES_MAXIMUM", before + 1, state.DisplayLevel, gained, 0);
        }
        // The transaction id holds the levels before and after, each plus one, and the experience
        // at trigger, e.g. LEVELUP:3:5:1200; the baseline snapshot stops adjustments from lowering
        // attributes below their pre-level values.
        state.PendingLevelUp = new ArenaLevelUpAllocationStateV01
        {
            TransactionId = $"LEVELUP:{before + 1}:{state.StoredLevel + 1}:{state.Experience}",
            StoredLevelBefore = before,
            StoredLevelAfter = state.StoredLevel,
            LevelsGained = gained,
            InitialPoints = pool,
            RemainingPoints = pool,
            ExperienceAtTrigger = state.Experience,
            BaselineAttributesEncoded = new Dictionary<string, byte>(state.AttributesEncoded, StringComparer.Ordinal)
        };
        return new(true, true, "LEVEL_ADVANCED_ALLOCATION_REQUIRED", before + 1, state.DisplayLevel, gained, pool);
    }

    /// <summary>
    /// Each level gained adds 4 + NextBelow(3) points, so draws 1 and 2 over two levels give 5+6 =
    /// 11; the running total is cut to 16 bits and the result to 8.
    /// </summary>
    public static int GenerateAttributePool(ArenaRpgRngV01 rng, int terms)
    {
        var total = 0;
        for (var i = 0; i < terms; i++) total = (ushort)(total + 4 + rng.NextBelow(3));
        return (byte)total;
    }

    public static int GenerateCreationAttributePool(ArenaRpgRngV01 rng) => rng.NextInclusive(0, 25);

    /// <summary>
    /// Works on raw dictionary bytes, not display percents: a raise needs the value below 100 and
    /// enough pool, a lowering must stay at or above 0, and an unknown attribute or zero delta
    /// returns false unchanged; the checked cast throws if a raise passes 255.
    /// </summary>
    public static bool AllocateAttributes(IDictionary<string, byte> attributes, string attribute, int delta, ref int pool)
    {
        if (!attributes.TryGetValue(attribute, out var value) || delta == 0) return false;
        if ((delta > 0 && (value >= 100 || pool < delta)) || (delta < 0 && value + delta < 0)) return false;
        attributes[attribute] = checked((byte)(value + delta));
        pool -= delta;
        return true;
    }

    /// <summary>
    /// Works in display percents, moving one attribute by exactly one point per call and writing
    /// the new encoded value to both the attribute and its recovery ceiling.
    /// </summary>
    public static ArenaLevelUpAdjustmentResultV01 AdjustPendingLevelUp(ArenaGlobalRpgStateV01 state, ArenaClassDefinitionV01 arenaClass, ArenaAttributeIdV01 attributeId, int delta)
    {
        var allocation = state.PendingLevelUp;
        var attribute = attributeId.ToString();
        if (allocation is null)
            return new ArenaLevelUpAdjustmentResultV01(false, false, "NO_LEVEL_UP_PENDING", attributeId, 0, 0);

        // Deltas other than -1 or 1, and attributes missing from either the state or the baseline
        // snapshot, are rejected with no change.
        if (delta is not (-1 or 1) || !state.AttributesEncoded.TryGetValue(attribute, out var currentEncoded) || !allocation.BaselineAttributesEncoded.TryGetValue(attribute, out var baselineEncoded))
            return new ArenaLevelUpAdjustmentResultV01(false, false, "INVALID_LEVEL_UP_ADJUSTMENT", attributeId, 0, allocation.RemainingPoints);

        var currentDisplay = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(currentEncoded);
        var baselineDisplay = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(baselineEncoded);
        var nextDisplay = currentDisplay + delta;
        if (delta > 0 && (allocation.RemainingPoints == 0 || nextDisplay > 100))
            return new ArenaLevelUpAdjustmentResultV01(false, false, "ATTRIBUTE_OR_POOL_MAXIMUM", attributeId, currentDisplay, allocation.RemainingPoints);
        // A point can be taken back only if the attribute is above its baseline and at least one
        // pool point has been spent.
        if (delta < 0 && (currentDisplay <= baselineDisplay || allocation.RemainingPoints >= allocation.InitialPoints))
            return new ArenaLevelUpAdjustmentResultV01(false, false, "ATTRIBUTE_ENTRY_BASELINE", attributeId, currentDisplay, allocation.RemainingPoints);

        // Display 50 raised to 51 encodes as 13056/100 rounded, i.e. 131.
        var nextEncoded = (byte)Math.Min(255, ArenaGlobalRpgMathV01.PercentToEncodedUnsigned(nextDisplay));
        state.AttributesEncoded[attribute] = nextEncoded;
        state.AttributeRecoveryCeilingsEncoded[attribute] = nextEncoded;
        allocation.RemainingPoints -= delta;

        // Clear the remaining pool as soon as every attribute reaches display 100.
        if (state.AttributesEncoded.Values.All(value => ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(value) >= 100))
            allocation.RemainingPoints = 0;

        // MaximumHealth is not touched here; it was already raised in TryBeginLevelUp.
        RecalculateAfterLevelAttributeEdit(state, arenaClass, attributeId);
        var completed = allocation.RemainingPoints == 0;
        return new ArenaLevelUpAdjustmentResultV01(
            true,
            completed,
            completed ? "LEVEL_UP_ALLOCATION_READY_TO_COMMIT" : "LEVEL_UP_POINT_ALLOCATED",
            attributeId,
            nextDisplay,
            allocation.RemainingPoints);
    }

    /// <summary>
    /// Attribute changes were already applied during adjustment, so commit only clears the
    /// allocation, and it refuses while points remain.
    /// </summary>
    public static ArenaLevelUpCommitResultV01 CommitPendingLevelUp(ArenaGlobalRpgStateV01 state)
    {
        var allocation = state.PendingLevelUp;
        if (allocation is null)
            return new ArenaLevelUpCommitResultV01(false, "NO_LEVEL_UP_PENDING", 0);
        if (allocation.RemainingPoints != 0)
            return new ArenaLevelUpCommitResultV01(false, "LEVEL_UP_POINTS_REMAINING", allocation.RemainingPoints);

        state.PendingLevelUp = null;
        return new ArenaLevelUpCommitResultV01(true, "LEVEL_UP_ALLOCATION_COMMITTED", 0);
    }

    /// <summary>
    /// Recomputes every derived stat except MaximumHealth, using the same formulas as
    /// CalculateDerivedStats.
    /// </summary>
    public static void RecalculateAfterLevelAttributeEdit(ArenaGlobalRpgStateV01 state, ArenaClassDefinitionV01 arenaClass, ArenaAttributeIdV01 changedAttribute)
    {
        var strength = state.AttributesEncoded["Strength"];
        var endurance = state.AttributesEncoded["Endurance"];
        var intelligence = state.AttributesEncoded["Intelligence"];
        var strengthModifier = (unchecked((sbyte)(strength - 128)) + 6) / 13;
        state.Derived.StrengthDamageAddend = strengthModifier;
        state.Derived.Encumbrance = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(strength) * 5;
        var intPercent = ArenaGlobalRpgMathV01.EncodedToPercentSigned(intelligence);
        state.Derived.MaximumMagicka = arenaClass.OriginalId switch
        {
            0 or 4 => Math.Max(0, 2 * intPercent),
            1 or 5 => Math.Max(0, intPercent + intPercent / 2),
            2 => Math.Max(0, intPercent + intPercent / 4 + intPercent / 2),
            3 => Math.Max(0, 3 * intPercent),
            _ => 0
        };
        state.Derived.MaximumFatigueStored = ArenaGlobalRpgMathV01.FatigueStored(strength, endurance);
        state.Derived.MaximumFatigueDisplay = ArenaGlobalRpgMathV01.FatigueDisplay(strength, endurance);
        // An Intelligence edit refills magicka, except for the OriginalId 3 class, which drops to
        // 0; other edits only clamp it. Strength or Endurance edits refill fatigue the same way.
        if (changedAttribute == ArenaAttributeIdV01.Intelligence)
            state.Magicka = arenaClass.OriginalId == 3 ? 0 : state.Derived.MaximumMagicka;
        else
            state.Magicka = Math.Min(state.Magicka, state.Derived.MaximumMagicka);
        if (changedAttribute is ArenaAttributeIdV01.Strength or ArenaAttributeIdV01.Endurance)
            state.FatigueStored = state.Derived.MaximumFatigueStored;
        else
            state.FatigueStored = Math.Min(state.FatigueStored, state.Derived.MaximumFatigueStored);
    }

    /// <summary>
    /// Tries die faces 6, 5, 4 in turn until one divides the bound, raising the bound by one after
    /// each failed cycle, then sums divisor/dieSide draws and redraws totals above the original
    /// bound. Bound 9: 6, 5 and 4 fail, the divisor becomes 10, 6 fails and 5 fits, so two
    /// NextBelow(6) draws are summed and totals of 10 are redrawn.
    /// </summary>
    private static int RollLargeDie(int originalBound, ArenaRpgRngV01 rng)
    {
        var divisor = originalBound;
        var dieSide = 6;
        while (divisor % dieSide != 0)
        {
            dieSide = dieSide == 6 ? 5 : dieSide == 5 ? 4 : 6;
            if (dieSide == 6) divisor++;
        }
        int total;
        do
        {
            total = 0;
            for (var i = 0; i < divisor / dieSide; i++) total += rng.NextBelow(dieSide + 1);
        } while (total > originalBound);
        return total;
    }
}
