/*
 * Plans a transient guard response. A countdown queue delays it by 15 updates, and appearance and
 * batch rolls decide whether guards come and what kind. SelectPlacement then finds a cell around
 * an origin, and CreateTransientGuard builds the actor. Batch planning and guard creation draw
 * from the shared citizen generator, and the combat profile's post-state is written back into it.
 * Calls must therefore run in the same order to reproduce results.
 */
using System;
using System.Linq;

namespace TesArenaRemake.Foundation.Population;

public static class ArenaGuardResponseAuthorityV01
{
    public const string AuthorityId = "BB-NPC-02-GUARD-POST-ADMISSION-V01";
    public const byte QueueDelayUpdates = 15, GuardClassId = 16;
    public const ushort GuardSpriteFlat = 192;
    /// <summary>
    /// Cumulative upper bounds on a 0..99 roll for guard types 0, 1 and 2.
    /// </summary>
    private static readonly byte[] TypeThresholds = { 60, 90, 100 };
    /// <summary>
    /// Base guard level for each city type index 0..2.
    /// </summary>
    private static readonly byte[] CityTypeMinimums = { 6, 5, 4 };
    /// <summary>
    /// Candidates are probed row by row from −1 to 1, left to right, so the origin cell is the
    /// fifth one tried.
    /// </summary>
    private static readonly (int X, int Y)[] PlacementOffsets =
    {
        (-1,-1), (0,-1), (1,-1), (-1,0), (0,0), (1,0), (-1,1), (0,1), (1,1)
    };

    public static ArenaGuardQueueStateV01 ArmQueue() => new(QueueDelayUpdates, true);
    /// <summary>
    /// A valid state keeps remaining at most 15, with the callback armed exactly while remaining is
    /// nonzero. Each tick decrements and reports firing only on the tick that reaches 0, so after
    /// ArmQueue the 15th tick fires. An idle queue stays idle and never fires again.
    /// </summary>
    public static ArenaGuardQueueTickV01 AdvanceQueue(ArenaGuardQueueStateV01 state)
    {
        if (state.UpdatesRemaining > QueueDelayUpdates || (state.UpdatesRemaining == 0) != !state.CallbackArmed)
            throw new ArgumentException("INVALID_GUARD_QUEUE_STATE", nameof(state));
        if (state.UpdatesRemaining == 0) return new(state, false);
        byte remaining = (byte)(state.UpdatesRemaining - 1);
        return new(new(remaining, remaining != 0), remaining == 0);
    }

    /// <summary>
    /// The chance is 100 minus 10 per player level, floored at 50, e.g. level 3 gives 70, so a roll
    /// below 70 brings guards. Level 0 always succeeds because rolls stop at 99.
    /// </summary>
    public static ArenaGuardAppearanceDecisionV01 EvaluateAppearance(int playerLevel, int roll0To99)
    {
        if (playerLevel < 0) throw new ArgumentOutOfRangeException(nameof(playerLevel));
        if (roll0To99 is < 0 or > 99) throw new ArgumentOutOfRangeException(nameof(roll0To99));
        int chance = Math.Max(100 - 10 * playerLevel, 50);
        return new(chance, roll0To99 < chance);
    }

    /// <summary>
    /// Rolls 0..60 give type 0, 61..90 give type 1 and 91..99 give type 2. The last threshold of
    /// 100 stops the loop for every valid roll.
    /// </summary>
    public static int SelectGuardType(int roll0To99)
    {
        if (roll0To99 is < 0 or > 99) throw new ArgumentOutOfRangeException(nameof(roll0To99));
        int type = 0;
        while (TypeThresholds[type] < roll0To99) type++;
        return type;
    }
    /// <summary>
    /// City type 0..2 selects the base, then guard type and variation each add 0..2, e.g. city 1,
    /// type 2 and variation 1 give 5 + 2 + 1 = 8.
    /// </summary>
    public static int GuardLevel(int cityTypeIndex, int guardType, int variation0To2)
    {
        if ((uint)cityTypeIndex >= CityTypeMinimums.Length || (uint)guardType >= 3 || (uint)variation0To2 >= 3)
            throw new ArgumentOutOfRangeException();
        return CityTypeMinimums[cityTypeIndex] + guardType + variation0To2;
    }
    public static int RequestedGuardCount(int roll0To2)
    {
        if ((uint)roll0To2 >= 3) throw new ArgumentOutOfRangeException(nameof(roll0To2));
        return roll0To2 + 1;
    }

    public static ArenaGuardBatchPlanV01 CreateBatchPlan(int cityTypeIndex, ArenaCitizenRngV01 rng)
    {
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        // The proven dispatcher draws type, level, then count. Level bounds are min..min+2.
        int type = SelectGuardType(rng.NextUInt16() % 100);
        int level = GuardLevel(cityTypeIndex, type, rng.NextUInt16() % 3);
        int count = RequestedGuardCount(rng.NextUInt16() % 3);
        return new(type, level, count);
    }

    /// <summary>
    /// Returns the first accepted neighbour with its offset index and cell coordinates. When none
    /// of the nine candidates accepts, the result has Placed false and 9 as its last value.
    /// </summary>
    public static ArenaGuardPlacementResultV01 SelectPlacement(int originCellX, int originCellY,
        Func<int, int, bool> accepts)
    {
        if (accepts is null) throw new ArgumentNullException(nameof(accepts));
        for (int i = 0; i < PlacementOffsets.Length; i++)
        {
            var (dx, dy) = PlacementOffsets[i];
            if (accepts(originCellX + dx, originCellY + dy))
                return new(true, i, originCellX + dx, originCellY + dy, i);
        }
        return new(false, -1, 0, 0, PlacementOffsets.Length);
    }

    /// <summary>
    /// Requires a placed result and a batch within the plan's ranges. One draw chooses between two
    /// sprites per type, giving GUARD01..GUARD06, e.g. type 1 with an odd draw gives GUARD04.CFA.
    /// The generator state after that draw seeds the combat profile. The profile's post-state and
    /// consumption are then copied back, so later draws continue after it.
    /// </summary>
    public static ArenaActorInstance CreateTransientGuard(string mapId, int levelIndex,
        long eventSequence, ArenaGuardPlacementResultV01 placement,
        ArenaGuardBatchPlanV01 batch, ArenaCitizenRngV01 rng, float elevation)
    {
        if (!placement.Placed) throw new ArgumentException("GUARD_PLACEMENT_REQUIRED", nameof(placement));
        if ((uint)batch.GuardType >= 3 || batch.GuardLevel < 0 || batch.RequestedGuardCount is < 1 or > 3)
            throw new ArgumentOutOfRangeException(nameof(batch));
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        int spriteType = batch.GuardType * 2 + (rng.NextUInt16() & 1) + 1;
        // The event sequence, padded to eight digits, distinguishes guards created on the same map
        // and level.
        string stableId = $"{mapId}:L{levelIndex:D3}:citizen-guard:{eventSequence:D8}";
        uint preState = rng.State;
        var combat = ArenaHumanoidCombatProfileGeneratorV01.Generate(stableId, GuardClassId,
            batch.GuardLevel, preState, "SOURCE_GUARD_CITY_TYPE_LEVEL_TABLE_EXACT");
        rng.State = combat.ConstructorFullRngPoststate;
        rng.ConsumptionCount += combat.ConstructorFullRngConsumptionCount;
        // The actor stands at the center of the chosen cell and takes equipment and gold from the
        // combat profile. It has no loot table or guaranteed drops.
        return new ArenaActorInstance
        {
            SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
            StableInstanceId = stableId,
            SourceRecordId = "GUARD" + spriteType.ToString("D2") + ".CFA",
            MapId = mapId, Level = levelIndex,
            Cell = new ArenaPopulationCell { X = placement.CellX, Y = placement.CellY },
            SubcellPosition = new ArenaPopulationSubcell { X = .5f, Y = .5f },
            Elevation = elevation,
            Disposition = "GENERATED_EXACT_TRANSIENT_GUARD_RESPONSE",
            AuthorityProvenance = new[] { AuthorityId, "1000:118D4", "1000:11D3C" },
            UnresolvedFields = Array.Empty<string>(),
            ActorTemplateId = "ARENA-HUMANOID-CLASS-016-V01", ActorKind = "HUMANOID_CLASS",
            OriginalClassId = GuardClassId, OriginalClassCode = ArenaHumanoidPresentationResolverV01.FullClassCode(GuardClassId),
            PresentationResolverId = "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01",
            PresentationSourceAssetId = "GUARD" + spriteType.ToString("D2") + ".CFA",
            PresentationAuthorityStatus = "SOURCE_GUARD_TYPE_VISUAL_EXACT",
            CombatGenerationProfileId = "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01",
            SourceActorLevel = batch.GuardLevel, SourceActorLevelAuthority = "SOURCE_GUARD_CITY_TYPE_LEVEL_TABLE_EXACT",
            CombatGenerationRngPrestate = preState,
            CombatGenerationRngPoststate = combat.ConstructorFullRngPoststate,
            CombatGenerationRngConsumptionCount = combat.ConstructorFullRngConsumptionCount,
            CombatGenerationAuthorityStatus = combat.CombatAuthorityStatus,
            InitialFacingDegrees = 0,
            InitialFacingAuthority = "SOURCE_GUARD_PLACEMENT_HEADING_RUNTIME_BOUND",
            SpawnMode = "TRANSIENT_GUARD_RESPONSE",
            ActivationState = "ACTIVE_HOSTILE_PLAYER_TARGET_BOUND",
            HostilityFaction = "HOSTILE_HUMANOID",
            PersistenceProfileId = "ARENA-PERSISTENCE-TRANSIENT-GUARD-NONE-V01",
            LootTableReference = null, RespawnAuthorityState = "ORIGINAL_TRANSIENT_OFFLOAD_RECONSTRUCTED",
            FixedEquipmentReferences = combat.GeneratedEquipment.Select(value => value.ItemDefinitionId).ToArray(),
            FixedEquipmentItems = combat.GeneratedEquipment,
            GeneratedGoldAmount = combat.GeneratedGoldAmount,
            GeneratedEquipmentAuthorityStatus = combat.CombatAuthorityStatus,
            GuaranteedDropReferences = Array.Empty<string>()
        };
    }
}
