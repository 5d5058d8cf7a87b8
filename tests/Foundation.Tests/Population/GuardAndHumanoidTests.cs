/*
 * Covers the guard response and humanoid presentation authorities. The first test arms the guard
 * queue and advances it sixteen times, expecting exactly one callback on the fifteenth tick and a
 * disarmed zero state afterwards. It then checks an appearance decision, draws a guard batch,
 * picks a placement beside a cell and creates a transient guard from it, counting RNG draws along
 * the way. The second test resolves monk and knight body and overlay assets, where '@' in a
 * template is replaced by the view digit. It then builds a monk combat bundle from a generated
 * profile.
 */
using TesArenaRemake.Foundation.Population;

namespace Foundation.Tests.Population;

public class GuardAndHumanoidTests
{
    [Fact]
    public void ArmAndAdvanceTheGuardQueueThenPlaceAGuard()
    {
        var state = ArenaGuardResponseAuthorityV01.ArmQueue();
        var fired = new List<bool>();
        for (int i = 0; i < 16; i++)
        {
            var tick = ArenaGuardResponseAuthorityV01.AdvanceQueue(state);
            fired.Add(tick.CallbackFired);
            state = tick.State;
        }
        // Index 14 means the fifteenth AdvanceQueue call fires. The state returned by each tick is
        // passed into the next call.
        Assert.Equal(14, fired.IndexOf(true));
        Assert.Single(fired, true);
        Assert.Equal(new ArenaGuardQueueStateV01(0, false), state);
        Assert.Equal(new ArenaGuardAppearanceDecisionV01(70, true), ArenaGuardResponseAuthorityV01.EvaluateAppearance(3, 69));

        var rng = new ArenaCitizenRngV01(777);
        var batch = ArenaGuardResponseAuthorityV01.CreateBatchPlan(1, rng);
        // The guard level falls in the range from 5 + type to 7 + type.
        Assert.InRange(batch.GuardLevel, 5 + batch.GuardType, 7 + batch.GuardType);
        // Only (11,10) passes the predicate, so that neighbour of (10,10) is the cell chosen.
        var placement = ArenaGuardResponseAuthorityV01.SelectPlacement(10, 10, (x, y) => x == 11 && y == 10);
        Assert.Equal(new ArenaGuardPlacementResultV01(true, 5, 11, 10, 5), placement);

        // From this count, creating the guard uses one draw of its own plus the draws it reports
        // for combat generation.
        ulong before = rng.ConsumptionCount;
        var guard = ArenaGuardResponseAuthorityV01.CreateTransientGuard("CITY", 0, 3, placement, batch, rng, 1.5f);
        // The guard ordinal 3 is padded to eight digits in the stable id.
        Assert.Equal("CITY:L000:citizen-guard:00000003", guard.StableInstanceId);
        Assert.Equal((11, 10, 1.5f), (guard.Cell.X, guard.Cell.Y, guard.Elevation));
        // The source asset is GUARD0 followed by 2 × type + 1 or 2 × type + 2, so type 1 allows
        // GUARD03 or GUARD04.
        Assert.Matches($"^GUARD0[{batch.GuardType * 2 + 1}{batch.GuardType * 2 + 2}].CFA$", guard.SourceRecordId);
        Assert.Equal(rng.State, guard.CombatGenerationRngPoststate);
        Assert.Equal(before + 1 + guard.CombatGenerationRngConsumptionCount, rng.ConsumptionCount);
        Assert.Contains(guard.FixedEquipmentItems, item => item.ItemFamily == "WEAPON");
        // A placement in which no cell passed the predicate is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => ArenaGuardResponseAuthorityV01.CreateTransientGuard("CITY", 0, 4,
            ArenaGuardResponseAuthorityV01.SelectPlacement(0, 0, (_, _) => false), batch, rng, 0));
    }

    [Fact]
    public void ResolveHumanoidPresentationAndCombatBundle()
    {
        var monk = ArenaHumanoidPresentationResolverV01.ResolveSourceBoundedSpawnDefault(12);
        Assert.Equal((ArenaHumanoidBodyFamilyV01.Monk, "0@mnkwlk.cfa"), (monk.BodyFamily, monk.BodyTemplate));
        Assert.Equal("03mnkwlk.cfa", monk.ResolveBodyAsset(3));
        var knight = ArenaHumanoidPresentationResolverV01.Resolve(new ArenaHumanoidPresentationInputV01(17,
            ArenaHumanoidSexV01.Female, true, false, false, ArenaHumanoidWeaponOverlayV01.Axe, true));
        // Overlays take a two-digit prefix built from the view, so view 2 gives "02paxe.cfa" and
        // "02pshld.cfa".
        Assert.Equal(("0@pltwlk.cfa", "02paxe.cfa", "02pshld.cfa"),
            (knight.BodyTemplate, knight.ResolveWeaponOverlayAsset(2), knight.ResolveShieldOverlayAsset(2)));

        // The seed is derived from the stable id, so the same id always produces the same profile.
        var profile = ArenaHumanoidCombatProfileGeneratorV01.Generate("CITY:monk", 12, 3,
            ArenaHumanoidCombatProfileGeneratorV01.StableSeed("CITY:monk"), "TEST_LEVEL");
        var bundle = ArenaHumanoidPresentationResolverV01.ResolveCombatBundle(profile);
        // Asset names start with the sex digit, 1 for female. The walk assets use views 1 to 5,
        // and the kick action uses view 1 with no weapon overlay.
        int sex = profile.Sex == ArenaHumanoidSexV01.Female ? 1 : 0;
        Assert.Equal(ArenaHumanoidActionFamilyV01.MonkKick, bundle.EquippedAction);
        Assert.Equal(Enumerable.Range(1, 5).Select(view => $"{sex}{view}mnkwlk.cfa"), bundle.WalkBodyAssets);
        Assert.Equal($"{sex}1mnkkic.cfa", bundle.ActionBodyAsset);
        Assert.Null(bundle.ActionWeaponOverlayAsset);
    }
}
