/*
 * Exercises the RPG runtime end to end against fixture characters, spells and a class from
 * GameplayFixtures. It covers character creation, level-up allocation, spell casting and area
 * casts, elemental damage, the spellmaker's cost, serialization and validation, effect and
 * recovery ticking, save and load, and loading data tables from disk. Each test builds fresh state
 * through Character() and reads definitions from one registry created per test instance. Only the
 * data-table test touches the file system, under a unique temp folder that Dispose removes.
 */
using System.Text.Json;
using TesArenaRemake.Foundation.RpgSystems;
using static Foundation.Tests.Gameplay.GameplayFixtures;

namespace Foundation.Tests.Gameplay;

public sealed class RpgTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each test instance its own folder, so tests running in parallel never
    /// share files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "gameplay-" + Guid.NewGuid().ToString("N"));
    private readonly ArenaGlobalRpgRegistryV01 registry = Registry();

    public void Dispose()
    {
        // The folder is created only by the data-table test, so it may be absent here. The
        // recursive delete also removes the JSON files written inside it.
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void CreatesACharacterAndLevelsItUp()
    {
        // A new character starts with eight encoded attributes and full health and magicka, which
        // the next assertions pin down.
        var state = Character();
        Assert.Equal(8, state.AttributesEncoded.Count);
        Assert.True(state.Health > 0 && state.Health == state.Derived.MaximumHealth);
        Assert.Equal(state.Derived.MaximumMagicka, state.Magicka);
        var mage = registry.Class(MageClass);

        // At zero experience the level-up is refused with a code rather than an exception. Adding
        // 900 experience is enough to cross the first threshold.
        Assert.Equal("LEVEL_THRESHOLD_NOT_REACHED", ArenaCharacterRuntimeV01.TryBeginLevelUp(state, mage).Code);
        ArenaCharacterRuntimeV01.AddExperience(state, 900);
        var begin = ArenaCharacterRuntimeV01.TryBeginLevelUp(state, mage);
        Assert.True(begin.Advanced && begin.AllocationPending);
        // Beginning the level-up moves the displayed level from 1 to 2 at once, but leaves
        // allocation pending. A second begin is refused until the pending allocation is committed.
        Assert.Equal((1, 2), (begin.DisplayLevelBefore, begin.DisplayLevelAfter));
        Assert.InRange(begin.PointsToAllocate, 4, 6);
        Assert.Equal("ALLOCATION_ALREADY_PENDING", ArenaCharacterRuntimeV01.TryBeginLevelUp(state, mage).Code);

        // Lowering below the entry value and committing early are refused.
        Assert.Equal("ATTRIBUTE_ENTRY_BASELINE", ArenaCharacterRuntimeV01.AdjustPendingLevelUp(state, mage, ArenaAttributeIdV01.Strength, -1).Code);
        Assert.Equal("LEVEL_UP_POINTS_REMAINING", ArenaCharacterRuntimeV01.CommitPendingLevelUp(state).Code);

        // The strength percentage is read before allocation so the final check can compare against
        // it.
        var strength = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(state.AttributesEncoded["Strength"]);
        ArenaLevelUpAdjustmentResultV01 step;
        // Strength is raised one point at a time until a step is refused or reports completion.
        // Every point lands on strength, so it ends PointsToAllocate higher, for example 4 to 6
        // points above its entry value.
        do step = ArenaCharacterRuntimeV01.AdjustPendingLevelUp(state, mage, ArenaAttributeIdV01.Strength, 1);
        while (step.Applied && !step.Completed);
        Assert.Equal("LEVEL_UP_ALLOCATION_READY_TO_COMMIT", step.Code);
        Assert.Equal(strength + begin.PointsToAllocate, ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(state.AttributesEncoded["Strength"]));
        // A successful commit clears PendingLevelUp and keeps the displayed level at 2.
        Assert.True(ArenaCharacterRuntimeV01.CommitPendingLevelUp(state).Committed);
        Assert.Null(state.PendingLevelUp);
        Assert.Equal(2, state.DisplayLevel);
    }

    [Fact]
    public void ALevelUpWithPoorEnduranceKeepsMaximumHealthAtOneInsteadOfWrapping()
    {
        var state = Character();
        // Zero endurance and a maximum health of 10 set up a level-up whose health change would
        // push the maximum below one.
        state.AttributesEncoded["Endurance"] = 0;
        state.Derived.MaximumHealth = 10;
        // AwardExperience both adds the experience and completes the level-up for this class. The
        // expected maximum health is 1, not a wrapped value.
        ArenaCharacterRuntimeV01.AwardExperience(state, registry.Class(MageClass), 900);
        Assert.Equal((2, 1), (state.DisplayLevel, (int)state.Derived.MaximumHealth));
    }

    [Fact]
    public void CastsASpellUnlessSilencedOutOfMagickaOrResisted()
    {
        var caster = Character();
        var target = Character(seed: 999);
        // Magicka is captured before the cast so the debit can be checked exactly: the test
        // expects FireBolt to cost 20.
        var magicka = caster.Magicka;

        var hit = ArenaMagicRuntimeV01.Cast(registry, caster, FireBolt, target);
        Assert.Equal(ArenaEffectResolutionV01.Applied, hit.Resolution);
        Assert.Equal(magicka - 20, caster.Magicka);
        Assert.True(hit.HealthDelta < 0);
        // Target health equals its maximum plus the negative delta, floored at 0.
        Assert.Equal(Math.Max(0, target.Derived.MaximumHealth + hit.HealthDelta), target.Health);

        // A ranged spell with no target is refused before magicka is spent.
        Assert.Equal(ArenaEffectResolutionV01.RejectedInvalidTarget, ArenaMagicRuntimeV01.Cast(registry, caster, FireBolt, null).Resolution);
        caster.Silenced = true;
        Assert.Equal(ArenaEffectResolutionV01.RejectedSilenced, ArenaMagicRuntimeV01.Cast(registry, caster, FireBolt, target).Resolution);
        caster.Silenced = false;
        // At 19 magicka the 20-point spell is refused, and nothing is deducted.
        var left = caster.Magicka = 19;
        Assert.Equal(ArenaEffectResolutionV01.RejectedNoMagicka, ArenaMagicRuntimeV01.Cast(registry, caster, FireBolt, target).Resolution);
        Assert.Equal(left, caster.Magicka);

        // A spell resistance effect stronger than any roll resists, after the debit.
        caster.Magicka = 100;
        // A SpellResistance effect of magnitude 200 is added to the target, far above the rolls
        // the test expects.
        target.ActiveEffects.Add(new ArenaActiveSpellEffectV01 { EffectId = (byte)ArenaSpellEffectIdV01.SpellResistance, Magnitude = 200, RemainingTicks = 5 });
        var health = target.Health;
        Assert.Equal(ArenaEffectResolutionV01.Resisted, ArenaMagicRuntimeV01.Cast(registry, caster, FireBolt, target).Resolution);
        // Magicka drops from 100 to 80 even though the spell is resisted, while target health
        // stays unchanged.
        Assert.Equal((80, health), (caster.Magicka, target.Health));

        // A weak resistance on a recipient five levels below the caster gives no threshold, not a wrapped one.
        caster.StoredLevel = 5;
        caster.Magicka = 100;
        // The last active effect is the resistance added above; lowering it to 1 makes it weak.
        target.ActiveEffects[^1].Magnitude = 1;
        Assert.Equal(ArenaEffectResolutionV01.Applied, ArenaMagicRuntimeV01.Cast(registry, caster, FireBolt, target).Resolution);
    }

    [Fact]
    public void CastsAnAreaSpellOnceOnTheActorsAroundTheCenter()
    {
        var caster = Character();
        var near = Character(seed: 7);
        var far = Character(seed: 8);
        var magicka = caster.Magicka;
        // The center is (300, 640). The near actor stands 128 units east and the far one 384 units
        // east, and the test expects only the near one to be affected.
        var result = ArenaMagicRuntimeV01.CastArea(registry, caster, FireBall, 300, 640,
        [
            new ArenaAreaActorV01 { WorldX = 300 + 128, WorldY = 640, State = near },
            new ArenaAreaActorV01 { WorldX = 300 + 128 * 3, WorldY = 640, State = far },
        ]);
        Assert.Equal(ArenaEffectResolutionV01.Applied, result.Resolution);
        Assert.Equal(1, result.RecipientCount);
        // The caster pays 40 once for the whole area, however many recipients there are.
        Assert.Equal(magicka - 40, caster.Magicka);
        Assert.True(near.Health < near.Derived.MaximumHealth);
        Assert.Equal(far.Derived.MaximumHealth, far.Health);
        // FireBolt is not an area spell, so CastArea throws instead of returning a rejected
        // resolution.
        Assert.Throws<InvalidOperationException>(() => ArenaMagicRuntimeV01.CastArea(registry, caster, FireBolt, 300, 640, []));
    }

    [Fact]
    public void RaceZeroHalvesMagicDamageOnly()
    {
        var target = Character();
        // Willpower is set to 0, and slot 4 of ElementalFullDamageChance to 100, so the result
        // depends only on the element and the final argument 0.
        target.AttributesEncoded["Willpower"] = 0;
        target.ElementalFullDamageChance[4] = 100;
        // With the final argument 0, magic damage of 10 becomes 5 and poison damage stays at 10.
        Assert.Equal(5, ArenaMagicRuntimeV01.AdjustElementalDamage(target, (byte)ArenaSpellElementV01.Magic, 10, 0));
        Assert.Equal(10, ArenaMagicRuntimeV01.AdjustElementalDamage(target, (byte)ArenaSpellElementV01.Poison, 10, 0));
    }

    [Fact]
    public void MakesCostsSavesAndReadsBackACustomSpell()
    {
        var state = Character();
        var specification = new ArenaCustomSpellSpecificationV01
        {
            Name = "Flame", Target = ArenaSpellTargetV01.Ranged, Element = ArenaSpellElementV01.None,
            Effects = [ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, 0, 1)],
        };
        // Canonicalising turns an Element of None into Magic for this class, and computes the
        // stored point cost.
        var canonical = ArenaSpellmakerRuntimeV01.CreateCanonicalCustomSpell(registry, MageClass, specification);
        Assert.Equal(ArenaSpellElementV01.Magic, canonical.Element);
        // Formula 1 gives 1×1 + 1×(1/1) = 2; class 36 doubles effect 1 to 4; range 2 over the
        // required 1 gives (4 × 3) >> 1 = 6.
        Assert.Equal(6, canonical.StoredPointCost);
        // The expected service cost of 12 is twice the stored cost of 6.
        Assert.Equal(12, ArenaSpellmakerRuntimeV01.CalculateCustomSpellServiceCost(canonical));

        // The serialized record is expected to be exactly 85 bytes. It is stored as base64 in the
        // character's custom spell list.
        var record = ArenaSpellmakerRuntimeV01.SerializeCustomSpell(registry, canonical);
        Assert.Equal(85, record.Length);
        state.CustomSpellRecordsBase64.Add(Convert.ToBase64String(record));
        // Custom spell ids start at 128, so 128 resolves the first stored record. 129 has no
        // record and throws.
        var known = ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, state, 128);
        Assert.Equal(("Flame", 128, (ushort)6), (known.Name, (int)known.OriginalId, known.StoredPointCost));
        Assert.Equal(canonical.Effects[0], known.Effects[0]);
        // The resolved custom spell casts like a built-in one.
        Assert.Equal(ArenaEffectResolutionV01.Applied, ArenaMagicRuntimeV01.Cast(registry, state, known, Character(seed: 3)).Resolution);

        // A 32-character name and P0 9 above P1 2 each break one rule. Validation reports both
        // codes in this order, and serialization refuses the spec outright.
        var invalid = new ArenaCustomSpellSpecificationV01 { Name = new string('x', 32), Effects = [canonical.Effects[0] with { P0 = 9, P1 = 2 }] };
        Assert.Equal(new[] { "NAME_TOO_LONG", "P0_MUST_NOT_EXCEED_P1" }, ArenaSpellmakerRuntimeV01.ValidateCustomSpell(registry, invalid));
        Assert.Throws<InvalidDataException>(() => ArenaSpellmakerRuntimeV01.SerializeCustomSpell(registry, invalid));
        Assert.Throws<InvalidOperationException>(() => ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, state, 129));
    }

    [Fact]
    public void RecoversAndRunsDownActiveEffectsOverTime()
    {
        var caster = Character();
        var target = Character(seed: 5);
        // Silence leaves a single active effect of 10 ticks on the target and sets its Silenced
        // flag.
        Assert.Equal(ArenaEffectResolutionV01.Applied, ArenaMagicRuntimeV01.Cast(registry, caster, Silence, target).Resolution);
        Assert.True(target.Silenced);
        Assert.Equal(10, target.ActiveEffects.Single().RemainingTicks);
        // After 9 ticks one remains and the target stays silenced. The 10th tick ends it and
        // removes the effect from the list.
        ArenaMagicRuntimeV01.AdvanceEffects(target, 9);
        Assert.True(target.Silenced);
        ArenaMagicRuntimeV01.AdvanceEffects(target, 1);
        Assert.False(target.Silenced);
        Assert.Empty(target.ActiveEffects);

        target.Health = 1;
        target.Magicka = 0;
        // At 1 health and 0 magicka, the character needs rest before it counts as healed.
        Assert.True(ArenaRecoveryRuntimeV01.NeedsRestUntilHealed(registry, target));
        ArenaRecoveryRuntimeV01.Advance(registry, target, 1);
        Assert.True(target.Health > 1 && target.Magicka > 0);
        // Rest is advanced 10 units at a time until IsRestComplete. The 100-step cap keeps a
        // failure from hanging the test.
        for (var hour = 0; hour < 100 && !ArenaRecoveryRuntimeV01.IsRestComplete(registry, target); hour++)
            ArenaRecoveryRuntimeV01.Advance(registry, target, 10);
        Assert.Equal((target.Derived.MaximumHealth, target.Derived.MaximumMagicka), (target.Health, target.Magicka));
    }

    [Fact]
    public void SavesAndLoadsTheRpgStateAsADeepCopy()
    {
        var state = Character();
        state.Spellbook.Add(FireBolt);
        // Save and Load round-trip the state. Changes to the copy's spellbook and attributes must
        // not reach the original, so no lists or dictionaries are shared.
        var copy = ArenaGlobalRpgPersistenceV01.Load(ArenaGlobalRpgPersistenceV01.Save(state));
        copy.Spellbook.Add(Silence);
        copy.AttributesEncoded["Luck"] = 1;
        Assert.Equal(FireBolt, Assert.Single(state.Spellbook));
        Assert.NotEqual(1, state.AttributesEncoded["Luck"]);
        Assert.Equal(state.Derived.MaximumHealth, copy.Derived.MaximumHealth);
        // A document with a foreign schemaId is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ArenaGlobalRpgPersistenceV01.Load("""{"schemaId":"OTHER"}"""));
    }

    [Fact]
    public void LoadsRpgDataTablesFromAFolderAndRefusesAMalformedOne()
    {
        Directory.CreateDirectory(root);
        // b.json is written before a.json, so the expected order below shows that LoadDirectory
        // sorts documents by file name.
        File.WriteAllText(Path.Combine(root, "b.json"), """{"schema":"arena-rpg-data-v1","rows":[{"id":"spell:1","display_name":"Bolt","source_reference":"test","confidence":"high","raw_source_path":"x","cost":20}]}""");
        // height is listed in unresolved_fields but also carries a value (3), and validation flags
        // this as an error.
        File.WriteAllText(Path.Combine(root, "a.json"), """{"schema":"arena-rpg-data-v1","rows":[{"id":"race:0","display_name":null,"source_reference":"test","confidence":"low","raw_source_path":"x","unresolved_fields":["display_name","height"],"height":3}]}""");
        var documents = ArenaRpgDataLoader.LoadDirectory(root);
        Assert.Equal(new[] { "a.json", "b.json" }, documents.Select(document => Path.GetFileName(document.SourcePath)));
        Assert.True(ArenaRpgDataLoader.Validate(documents[1]).Passed);
        // Numeric row values are exposed as long integers; cost reads back as 20.
        Assert.Equal((long?)20, documents[1].Rows[0].Values["cost"].Integer);
        var failed = ArenaRpgDataLoader.Validate(documents[0]);
        Assert.Contains(failed.Errors, error => error.Contains("unresolved field 'height'"));
        // The failed result still lets the caller throw on demand through ThrowIfFailed.
        Assert.Throws<InvalidDataException>(failed.ThrowIfFailed);

        // A trailing comma is invalid JSON, so loading the whole folder fails with a JsonException
        // from the parser.
        File.WriteAllText(Path.Combine(root, "c.json"), """{"schema":"arena-rpg-data-v1","rows":[],}""");
        Assert.ThrowsAny<JsonException>(() => ArenaRpgDataLoader.LoadDirectory(root));
        // This c.json parses, but its row has a blank source_reference and no display_name.
        // LoadDirectory itself throws InvalidDataException, without a separate Validate call.
        File.WriteAllText(Path.Combine(root, "c.json"), """{"schema":"arena-rpg-data-v1","rows":[{"id":"x","source_reference":" ","confidence":"c","raw_source_path":"p"}]}""");
        Assert.Throws<InvalidDataException>(() => ArenaRpgDataLoader.LoadDirectory(root));
    }
}
