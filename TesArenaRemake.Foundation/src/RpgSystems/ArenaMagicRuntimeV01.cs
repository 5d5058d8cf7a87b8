/*
 * Resolves spell casts in two steps: a prepare step checks silence, magicka and target validity
 * and debits the caster's magicka once, and a resolve step applies the spell to one target or to
 * each recipient picked around an area tile. Cast and CastArea chain the two steps. PrepareCast
 * and the ResolvePrepared methods can also be called separately, as long as the prepared record
 * matches the spell. For each recipient, ApplyPreparedCast runs the interception checks first,
 * then applies each active effect slot to health, magicka, the silence flag or the recipient's
 * active-effect list. Random rolls come from a generator rebuilt from the caster's stored RNG
 * state and written back afterwards, so the sequence carries over between casts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaMagicRuntimeV01
{
    /// <summary>
    /// Each offset is added to a packed center tile, where the high byte holds the row and the low
    /// byte holds twice the column, so ±256 moves one row and ±2 moves one column. Read that way,
    /// the table covers rows -2 to +2, with columns -1 to +1 on the outer two rows and -2 to +2 on
    /// the inner three. For example, -514 is two rows up and one column left.
    /// </summary>
    private static readonly short[] OriginalAreaPackedOffsets =
    [
        -514, -512, -510,
        -260, -258, -256, -254, -252,
        -4, -2, 0, 2, 4,
        260, 258, 256, 254, 252,
        514, 512, 510,
    ];
    /// <summary>
    /// Takes the first player candidate and the first eight non-player candidates in enumeration
    /// order, player first, and only then drops inactive actors and those of original type 197.
    /// Dropped candidates still use up places in the cap. The remaining actors must pack to an
    /// admitted tile, so at most nine come back. candidates is enumerated more than once, so it
    /// must yield the same sequence each time.
    /// </summary>
    public static IReadOnlyList<ArenaAreaActorV01> SelectAreaRecipients(ushort centerWorldX, ushort centerWorldY,
                                                                        IEnumerable<ArenaAreaActorV01> candidates)
    {
        var center = PackOriginalAreaTile(centerWorldX, centerWorldY);
        var admitted = OriginalAreaPackedOffsets.Select(offset => unchecked((ushort)(center + offset))).ToHashSet();
        return candidates.Where(candidate => candidate.IsPlayer).Take(1)
                         .Concat(candidates.Where(candidate => !candidate.IsPlayer).Take(8))
                         .Where(candidate => candidate.Active && candidate.OriginalType != 197)
                         .Where(candidate => admitted.Contains(PackOriginalAreaTile(candidate.WorldX, candidate.WorldY)))
                         .ToArray();
    }
    /// <summary>
    /// Looks the spell up by ID in the registry and delegates to the definition-based overload.
    /// </summary>
    public static ArenaAreaCastResultV01 CastArea(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster,
                                                  int spellId, ushort centerWorldX, ushort centerWorldY,
                                                  IEnumerable<ArenaAreaActorV01> candidates,
                                                  bool validWorldTarget = true) =>
        CastArea(registry, caster, registry.Spell(spellId), centerWorldX, centerWorldY, candidates, validWorldTarget);
    /// <summary>
    /// Non-area spells throw before any magicka changes. validWorldTarget reaches PrepareCast
    /// unchanged, with no recipient null check, unlike Cast. A failed preparation returns its
    /// rejection with zero recipients and no per-actor results, and the caster keeps the magicka.
    /// </summary>
    public static ArenaAreaCastResultV01 CastArea(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster,
                                                  ArenaSpellDefinitionV01 spell, ushort centerWorldX,
                                                  ushort centerWorldY, IEnumerable<ArenaAreaActorV01> candidates,
                                                  bool validWorldTarget = true)
    {
        if (spell.Target is not ArenaSpellTargetV01.AreaCaster and not ArenaSpellTargetV01.AreaRanged)
            throw new InvalidOperationException("CastArea requires original target/range ID 3 or 4.");
        var prepared = PrepareCast(caster, spell, validWorldTarget);
        return prepared.Prepared
            ? ResolvePreparedAreaCast(registry, caster, spell, centerWorldX, centerWorldY, candidates, prepared)
            : new ArenaAreaCastResultV01(prepared.Resolution, prepared.MagickaCost, 0,
                Array.Empty<ArenaCastResultV01>(), prepared.Telemetry);
    }
    public static ArenaAreaCastResultV01 ResolvePreparedAreaCast(ArenaGlobalRpgRegistryV01 registry,
                                                                 ArenaGlobalRpgStateV01 caster,
                                                                 ArenaSpellDefinitionV01 spell,
                                                                 ushort centerWorldX, ushort centerWorldY,
                                                                 IEnumerable<ArenaAreaActorV01> candidates,
                                                                 ArenaPreparedCastV01 prepared)
    {
        // Throws unless prepared is a successful preparation of this same spell ID and target
        // kind.
        RequirePreparedSpell(spell, prepared);
        if (spell.Target is not ArenaSpellTargetV01.AreaCaster and not ArenaSpellTargetV01.AreaRanged)
            throw new InvalidOperationException("ResolvePreparedAreaCast requires original target/range ID 3 or 4.");
        var actors = SelectAreaRecipients(centerWorldX, centerWorldY, candidates);
        // Caster-centred area spells leave out the caster, matched by state reference. Ranged area
        // spells can include the caster when it stands in range.
        if (spell.Target == ArenaSpellTargetV01.AreaCaster)
            actors = actors.Where(candidate => !ReferenceEquals(candidate.State, caster)).ToArray();
        var results = new List<ArenaCastResultV01>();
        // Every recipient is charged the same single cost already debited by PrepareCast. The
        // caster's RNG state advances from one recipient to the next, so the recipient order
        // changes the rolls.
        foreach (var actor in actors)
            results.Add(ApplyPreparedCast(registry, caster, spell, actor.State, prepared.MagickaCost));
        // The aggregate is Applied when nobody was in range or any recipient got Applied;
        // otherwise it is the first recipient's outcome. Reflected does not count as Applied here,
        // so an area where every recipient reflected reports the first recipient's resolution.
        var aggregate = results.Count == 0 ? ArenaEffectResolutionV01.Applied
            : results.Any(result => result.Resolution == ArenaEffectResolutionV01.Applied)
                ? ArenaEffectResolutionV01.Applied : results[0].Resolution;
        return new ArenaAreaCastResultV01(aggregate, prepared.MagickaCost, actors.Count, results,
            "SOURCE_0x2D6A9:AREA_21_TILE_MASK;SOURCE_0x2A631:ONE_DEBIT_MULTI_RECIPIENT");
    }

    private static ushort PackOriginalAreaTile(ushort worldX, ushort worldY)
    {
        // Tiles are world units divided by 128. For example, worldX 1000 gives tileX 7 and low
        // byte 14, and worldY 300 gives row 2, so the packed tile is 0x020E. Columns above 127
        // wrap once doubled into the low byte.
        var tileX = worldX >> 7;
        return unchecked((ushort)((((worldY >> 7) & 0xFF) << 8) | ((tileX * 2) & 0xFF)));
    }
    public static ArenaCastResultV01 Cast(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster, int spellId,
                                          ArenaGlobalRpgStateV01? target, bool validWorldTarget = true) =>
        Cast(registry, caster, registry.Spell(spellId), target, validWorldTarget);

    public static ArenaCastResultV01 Cast(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster,
                                          ArenaSpellDefinitionV01 spell, ArenaGlobalRpgStateV01? target,
                                          bool validWorldTarget = true)
    {
        // Ranged, touch and area-ranged spells need a non-null target as well as validWorldTarget;
        // every other kind needs only validWorldTarget.
        var validTarget = validWorldTarget && (spell.Target is not (ArenaSpellTargetV01.Ranged
                                                   or ArenaSpellTargetV01.Touch or ArenaSpellTargetV01.AreaRanged) || target is not null);
        var prepared = PrepareCast(caster, spell, validTarget);
        return prepared.Prepared
            ? ResolvePreparedCast(registry, caster, spell, target, prepared)
            : new ArenaCastResultV01(prepared.Resolution, prepared.MagickaCost, 0, 0,
                Array.Empty<Guid>(), prepared.Telemetry);
    }

    public static ArenaPreparedCastV01 PrepareCast(ArenaGlobalRpgStateV01 caster, ArenaSpellDefinitionV01 spell,
                                                   bool validTarget)
    {
        // The cost is computed before any check, so rejections still report it.
        var cost = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, caster.StoredLevel);
        // Checks run in the order silence, magicka, target, and the first failure returns without
        // debiting or touching the RNG.
        if (caster.Silenced)
            return new ArenaPreparedCastV01(false, ArenaEffectResolutionV01.RejectedSilenced, cost, spell.OriginalId,
                spell.Target, "REJECT_BEFORE_DEBIT:SILENCED");
        // Magicka exactly equal to the cost passes and leaves zero.
        if (caster.Magicka < cost)
            return new ArenaPreparedCastV01(false, ArenaEffectResolutionV01.RejectedNoMagicka, cost, spell.OriginalId,
                spell.Target, "REJECT_BEFORE_DEBIT:INSUFFICIENT_MAGICKA");
        if (!validTarget)
            return new ArenaPreparedCastV01(false, ArenaEffectResolutionV01.RejectedInvalidTarget, cost,
                spell.OriginalId, spell.Target, "REJECT_BEFORE_DEBIT:INVALID_TARGET");
        caster.Magicka -= cost;
        return new ArenaPreparedCastV01(true, ArenaEffectResolutionV01.Applied, cost, spell.OriginalId, spell.Target,
            "SOURCE_0x2A40F:POST_DEBIT_CAST_PREPARED");
    }
    public static ArenaCastResultV01 ResolvePreparedCast(ArenaGlobalRpgRegistryV01 registry,
                                                         ArenaGlobalRpgStateV01 caster,
                                                         ArenaSpellDefinitionV01 spell,
                                                         ArenaGlobalRpgStateV01? target,
                                                         ArenaPreparedCastV01 prepared)
    {
        RequirePreparedSpell(spell, prepared);
        // Reached when the cast was prepared with a valid target but resolved with none: the
        // magicka is already spent, there is no refund and no roll is drawn.
        if (spell.Target is (ArenaSpellTargetV01.Ranged or ArenaSpellTargetV01.Touch
                or ArenaSpellTargetV01.AreaRanged) && target is null)
            return new ArenaCastResultV01(ArenaEffectResolutionV01.RejectedInvalidTarget, prepared.MagickaCost, 0,
                0, Array.Empty<Guid>(), "REJECT_AFTER_DEBIT:PROJECTILE_NO_RECIPIENT");
        return ApplyPreparedCast(registry, caster, spell, target, prepared.MagickaCost);
    }

    private static void RequirePreparedSpell(ArenaSpellDefinitionV01 spell, ArenaPreparedCastV01 prepared)
    {
        if (!prepared.Prepared || prepared.SpellId != spell.OriginalId || prepared.Target != spell.Target)
            throw new InvalidOperationException("PREPARED_CAST_IDENTITY_MISMATCH");
    }

    private static ArenaCastResultV01 ApplyPreparedCast(ArenaGlobalRpgRegistryV01 registry,
                                                        ArenaGlobalRpgStateV01 caster,
                                                        ArenaSpellDefinitionV01 spell,
                                                        ArenaGlobalRpgStateV01? target,
                                                        int cost)
    {
        // Caster-target spells always land on the caster. Other kinds fall back to the caster when
        // the target is null.
        var recipient = spell.Target != ArenaSpellTargetV01.Caster
            ? target ?? caster : caster;
        // A local generator resumes from the caster's stored state, and every return below commits
        // it back through CommitRng.
        var rng = new ArenaRpgRngV01(caster.RngState)
        {
            ConsumptionCount = caster.RngConsumptionCount
        };
        // Interception order is the class-35 intrinsic, then resistance, absorption and
        // reflection, and the first three each end the cast with no effects applied. The &&
        // short-circuit means the intrinsic roll is drawn only for class code 35. Each later check
        // draws only when the recipient carries that status, so the number of draws varies by
        // recipient.
        if (registry.Class(recipient.ClassId).FullClassCode == 35 &&
            InterceptsSorcerorIntrinsic(recipient, rng))
        {
            // Integer division: point cost 45 at display level 4 restores 11 magicka, capped at
            // the maximum.
            var magnitude = spell.StoredPointCost / recipient.DisplayLevel;
            recipient.Magicka = Math.Min(recipient.Derived.MaximumMagicka, recipient.Magicka + magnitude);
            CommitRng(caster, rng);
            return new ArenaCastResultV01(ArenaEffectResolutionV01.Absorbed, cost, 0, 0, Array.Empty<Guid>(),
                "SOURCE_ORDER_0x2D808:SORCEROR_INTRINSIC_ABSORPTION_CAPPED");
        }
        if (Intercepts(recipient, (byte)ArenaSpellEffectIdV01.SpellResistance, caster.StoredLevel, rng))
        {
            CommitRng(caster, rng); return new ArenaCastResultV01(ArenaEffectResolutionV01.Resisted, cost, 0, 0, Array.Empty<Guid>(), "SOURCE_ORDER_0x2D808:SPELL_RESISTANCE");
        }
        if (Intercepts(recipient, (byte)ArenaSpellEffectIdV01.SpellAbsorption, caster.StoredLevel, rng))
        {
            // The amount absorbed is the caster's debited cost, not the spell's stored point cost.
            recipient.Magicka = Math.Min(recipient.Derived.MaximumMagicka, recipient.Magicka + cost);
            CommitRng(caster, rng); return new ArenaCastResultV01(ArenaEffectResolutionV01.Absorbed, cost, 0, 0, Array.Empty<Guid>(), "SOURCE_ORDER_0x2D808:ABSORPTION_CAPPED");
        }
        // Reflection sends the effects to the caster without running the caster's own interception
        // checks, and the result reports Reflected.
        var reflect = Intercepts(recipient, (byte)ArenaSpellEffectIdV01.Reflection,
            caster.StoredLevel, rng);
        if (reflect) recipient = caster;
        var effectHealthDelta = 0;
        var applied = 0;
        var immuneRejections = 0;
        var instances = new List<Guid>();
        foreach (var effect in spell.Effects.Where(v => v.Active))
        {
            // Magnitude is rolled for every active slot before the switch, even for slots that
            // ignore it, so those slots still advance the RNG.
            var magnitude = ResolveMagnitude(effect, caster.StoredLevel, rng);
            // Effect IDs not listed here are skipped and not counted as applied.
            switch ((ArenaSpellEffectIdV01)effect.EffectId)
            {
                case ArenaSpellEffectIdV01.ElementalDamage:
                case ArenaSpellEffectIdV01.ElementalBane:
                    // The second roll decides full versus halved damage. A positive adjusted value
                    // is damage and a negative one is healing.
                    var adjusted = AdjustElementalDamage(recipient, (byte)spell.Element, magnitude,
                        rng.NextBelow(100));
                    if (adjusted >= 0)
                    {
                        // Health floors at zero, while the running delta takes the whole adjusted
                        // amount; the healing branch records only the gain left after the
                        // maximum-health cap.
                        recipient.Health = Math.Max(0, recipient.Health - adjusted);
                        effectHealthDelta -= adjusted;
                    }
                    else
                    {
                        var before = recipient.Health;
                        recipient.Health = Math.Min(recipient.Derived.MaximumHealth, recipient.Health - adjusted);
                        effectHealthDelta += recipient.Health - before;
                    }
                    applied++;
                    break;
                case ArenaSpellEffectIdV01.TemporaryCondition:
                    // Immune subtypes are counted rather than applied, and they matter only when
                    // nothing else in the spell applies.
                    if (recipient.PermanentConditionImmunities.Contains(effect.Subtype))
                        immuneRejections++;
                    else { AddDuration(effect, spell, magnitude, caster.StoredLevel, recipient, instances); applied++; }
                    break;
                case ArenaSpellEffectIdV01.AbilityPower:
                case ArenaSpellEffectIdV01.AttributePower:
                    var before2 = recipient.Health;
                    recipient.Health = Math.Min(recipient.Derived.MaximumHealth, recipient.Health + magnitude);
                    effectHealthDelta += recipient.Health - before2;
                    applied++;
                    break;
                case ArenaSpellEffectIdV01.Silence:
                    recipient.Silenced = true;
                    AddDuration(effect, spell, magnitude, caster.StoredLevel, recipient, instances);
                    applied++;
                    break;
                case ArenaSpellEffectIdV01.TemporaryEffect:
                    AddDuration(effect, spell, magnitude, caster.StoredLevel, recipient, instances);
                    applied++;
                    break;
                case ArenaSpellEffectIdV01.SpellAbsorption:
                    // Absorption stores intercept strength without the P0 base; reflection and
                    // resistance include it. Intercepts later reads this stored magnitude as the
                    // status strength.
                    AddDuration(effect, spell, ResolveInterceptStrength(effect, caster.StoredLevel, false),
                        caster.StoredLevel, recipient, instances);
                    applied++;
                    break;
                case ArenaSpellEffectIdV01.Reflection:
                case ArenaSpellEffectIdV01.SpellResistance:
                    AddDuration(effect, spell, ResolveInterceptStrength(effect, caster.StoredLevel, true),
                        caster.StoredLevel, recipient, instances);
                    applied++;
                    break;
                case ArenaSpellEffectIdV01.SilenceCancel:
                    // Clears the flag only; Silence entries stay in the active list until they
                    // expire.
                    recipient.Silenced = false; applied++; break;
                case ArenaSpellEffectIdV01.Chameleon:
                case ArenaSpellEffectIdV01.Invisibility:
                case ArenaSpellEffectIdV01.ResistMagic:
                case ArenaSpellEffectIdV01.ResistCold:
                case ArenaSpellEffectIdV01.ResistFire:
                case ArenaSpellEffectIdV01.ResistPoison:
                case ArenaSpellEffectIdV01.ResistShock:
                case ArenaSpellEffectIdV01.ResistParalysis:
                case ArenaSpellEffectIdV01.Paralysis:
                case ArenaSpellEffectIdV01.Levitate:
                case ArenaSpellEffectIdV01.Slowfall:
                    AddDuration(effect, spell, magnitude, caster.StoredLevel, recipient, instances);
                    applied++; break;
                case ArenaSpellEffectIdV01.WaterWalking:
                case ArenaSpellEffectIdV01.WaterBreathing:
                    AddDuration(effect, spell, magnitude, caster.StoredLevel, recipient, instances);
                    applied++; break;
            }
        }
        CommitRng(caster, rng);
        // RejectedImmune needs at least one immune condition and nothing applied. A spell with no
        // active slots still returns Applied or Reflected with a count of zero.
        if (applied == 0 && immuneRejections != 0)
            return new ArenaCastResultV01(ArenaEffectResolutionV01.RejectedImmune, cost, 0, 0, instances, "SOURCE_CAUSE_SUBTYPE_TABLE:PERMANENT_CONDITION_IMMUNITY");
        return new ArenaCastResultV01(reflect ? ArenaEffectResolutionV01.Reflected : ArenaEffectResolutionV01.Applied,
            cost, applied, effectHealthDelta, instances,
            reflect ? "SOURCE_ORDER_0x2D808:REFLECTION" : "FOUNDATION_AUTHORITATIVE_EFFECT_APPLICATION");
    }
    public static void AdvanceEffects(ArenaGlobalRpgStateV01 state, int ticks)
    {
        // Each effect counts down with a floor of zero, and zero entries are removed, including
        // ones already at zero when ticks is 0. For example, 5 remaining minus 8 ticks gives 0, so
        // the entry goes. Silenced is cleared once no Silence entry remains.
        if (ticks < 0) throw new ArgumentOutOfRangeException(nameof(ticks));
        foreach (var effect in state.ActiveEffects) effect.RemainingTicks = Math.Max(0, effect.RemainingTicks - ticks);
        state.ActiveEffects.RemoveAll(v => v.RemainingTicks == 0);
        if (state.ActiveEffects.All(v => v.EffectId != (byte)ArenaSpellEffectIdV01.Silence)) state.Silenced = false;
    }
    private static int ResolveMagnitude(ArenaSpellEffectSlotV01 effect, byte storedLevel, ArenaRpgRngV01 rng)
    {
        // An inverted range falls back to a fixed P0 base or a zero scaling part without drawing.
        // Example: base roll 4 from 2..6, scaling roll 2 from 1..3, P4 3 and stored level 7 give
        // 8/3 = 2, so 4 + 2*2 = 8.
        var startingRange = effect.P1 >= effect.P0 ? rng.NextInclusive(effect.P0, effect.P1) : effect.P0;
        var scalingRange = effect.P3 >= effect.P2 ? rng.NextInclusive(effect.P2, effect.P3) : 0;
        var levelDivisor = Math.Max(1, (int)effect.P4);
        return Math.Max(0, startingRange + scalingRange * ((storedLevel + 1) / levelDivisor));
    }
    private static void AddDuration(ArenaSpellEffectSlotV01 effect, ArenaSpellDefinitionV01 spell, int magnitude,
                                    byte casterStoredLevel, ArenaGlobalRpgStateV01 recipient, List<Guid> instances)
    {
        // Evaluated left to right as P5 + ((level+1)/P2)*P5, using the same P2 that
        // ResolveMagnitude treats as the low end of its scaling roll. Example: P5 10, P2 4 and
        // level 7 give 10 + 2*10 = 30 ticks, never fewer than 1.
        var duration = effect.P5 + (casterStoredLevel + 1) /
            Math.Max(1, (int)effect.P2) * effect.P5;
        var active = new ArenaActiveSpellEffectV01
        {
            SourceSpellId = spell.OriginalId, EffectId = effect.EffectId,
            ElementId = effect.EffectId is (byte)ArenaSpellEffectIdV01.TemporaryCondition
                or (byte)ArenaSpellEffectIdV01.TemporaryEffect ? effect.Subtype : (byte)spell.Element,
            Magnitude = magnitude, RemainingTicks = Math.Max(1, duration)
        };
        // Fixed status effects refresh the latest entry with the same effect and element instead
        // of stacking. Other duplicates are removed and the kept entry's InstanceId is reported,
        // so instances can hold an ID that already existed. All other effects append a new entry.
        var retained = IsFixedStatusEffect(active.EffectId) ? recipient.ActiveEffects.LastOrDefault(v =>
            v.EffectId == active.EffectId && v.ElementId == active.ElementId) : null;
        if (retained is null)
        {
            recipient.ActiveEffects.Add(active);
            instances.Add(active.InstanceId);
            return;
        }
        retained.SourceSpellId = active.SourceSpellId;
        retained.Magnitude = active.Magnitude;
        retained.RemainingTicks = active.RemainingTicks;
        retained.SourceKind = active.SourceKind;
        recipient.ActiveEffects.RemoveAll(v => !ReferenceEquals(v, retained) &&
            v.EffectId == active.EffectId && v.ElementId == active.ElementId);
        instances.Add(retained.InstanceId);
    }
    private static int ResolveInterceptStrength(ArenaSpellEffectSlotV01 effect, byte casterStoredLevel,
                                                bool includeBase)
    {
        // Example: level 9 with P4 5 gives 10/5 = 2; times P1 10 gives 20, and adding a P0 of 15
        // gives 35. Both values are truncated to 16 bits.
        var scaled = unchecked((ushort)(((casterStoredLevel + 1) / Math.Max(1, (int)effect.P4)) * effect.P1));
        return includeBase ? unchecked((ushort)(effect.P0 + scaled)) : scaled;
    }
    public static ushort CalculateInterceptThreshold(ushort statusStrength, byte targetStoredLevel,
                                                     byte casterStoredLevel)
    {
        // rContestResist @0x29976 subtracts the ZERO-based CASTER level from the
        // RECIPIENT level, then applies the fixed +/-5 and final +1 affine.
        var levelDelta = unchecked((sbyte)((targetStoredLevel + 1) - (casterStoredLevel + 1)));
        // The +1 terms cancel, and the sbyte cast wraps differences beyond ±127. Example: strength
        // 35, target level 4 and caster level 6 give 35 - 10 + 1 = 26, and the result never goes
        // below zero.
        return unchecked((ushort)Math.Max(0, statusStrength + levelDelta * 5 + 1));
    }
    private static bool Intercepts(ArenaGlobalRpgStateV01 recipient, byte effectId, byte casterStoredLevel,
                                   ArenaRpgRngV01 rng)
    {
        // Only the last matching entry's magnitude counts. A threshold of 100 or more admits every
        // roll below 100, and 0 admits none.
        var status = recipient.ActiveEffects.LastOrDefault(v => v.EffectId == effectId);
        if (status is null) return false;
        var threshold = CalculateInterceptThreshold(unchecked((ushort)status.Magnitude), recipient.StoredLevel,
            casterStoredLevel);
        return rng.NextBelow(100) < threshold;
    }
    private static bool InterceptsSorcerorIntrinsic(ArenaGlobalRpgStateV01 recipient, ArenaRpgRngV01 rng)
    {
        // Missing attribute keys count as zero. Example: 150 and 110 average to 130, under the 192
        // cap, so rolls 0 to 129 from NextBelow(256) intercept.
        var intelligence = recipient.AttributesEncoded.GetValueOrDefault("Intelligence");
        var willpower = recipient.AttributesEncoded.GetValueOrDefault("Willpower");
        var threshold = Math.Min(192, (intelligence + willpower) / 2);
        return rng.NextBelow(256) < threshold;
    }
    /// <summary>
    /// These effects refresh in place in AddDuration; every other effect adds a new instance.
    /// </summary>
    private static bool IsFixedStatusEffect(byte effectId) => effectId is
        (byte)ArenaSpellEffectIdV01.TemporaryEffect or (byte)ArenaSpellEffectIdV01.ResistShock or
        (byte)ArenaSpellEffectIdV01.ResistParalysis or (byte)ArenaSpellEffectIdV01.Paralysis or
        (byte)ArenaSpellEffectIdV01.Silence or
        (byte)ArenaSpellEffectIdV01.SpellAbsorption or (byte)ArenaSpellEffectIdV01.Reflection or
        (byte)ArenaSpellEffectIdV01.SpellResistance;
    /// <summary>
    /// Returns the amount to subtract from health: positive is damage, negative is healing and 0 is
    /// no change. Willpower mitigation comes first, then the element-5-and-above bypass, the
    /// full-damage roll, and finally the actor-type or race/ward adjustment.
    /// </summary>
    public static int AdjustElementalDamage(ArenaGlobalRpgStateV01 target, byte elementId, int magnitude,
                                            int percentRoll)
    {
        if (percentRoll is < 0 or >= 100) throw new ArgumentOutOfRangeException(nameof(percentRoll));
        // Willpower/26 is subtracted first; a result that reaches or crosses zero yields no change.
        var delta = unchecked((short)(-magnitude));
        // Example: magnitude 20 with willpower 78 gives mitigation 3, so delta moves from -20 to
        // -17. A magnitude of 0 always returns 0.
        var willpowerMitigation = target.AttributesEncoded.GetValueOrDefault("Willpower") / 26;
        if (delta >= 0)
        {
            delta = unchecked((short)(delta - willpowerMitigation));
            if (delta <= 0) return 0;
        }
        else
        {
            delta = unchecked((short)(delta + willpowerMitigation));
            if (delta >= 0) return 0;
        }
        // Elements 5 and above return the mitigated amount without the roll or any modifier,
        // though the roll is still range-checked.
        if (elementId >= 5) return -delta;
        var fullDamageChance = target.ElementalFullDamageChance.Length > elementId
            ? target.ElementalFullDamageChance[elementId] : (byte)0;
        // With a chance of 40, rolls 0 to 39 keep full damage. The right shift of a negative value
        // rounds toward more damage: -17 >> 1 is -9, so the result is 9.
        var halved = percentRoll >= fullDamageChance;
        var result = unchecked(halved ? (short)(delta >> 1) : delta);
        // At most one actor-type rule applies; an ice ghost hit by shock negates the result,
        // turning damage into healing. Having an actor type skips the race and ward rule below.
        if (target.OriginalDynamicActorType is { } actor)
        {
            if (actor == (byte)ArenaOriginalActorTypeV01.FireAtronach && elementId == (byte)ArenaSpellElementV01.Fire)
                result = unchecked((short)(result + result));
            else if (actor == (byte)ArenaOriginalActorTypeV01.IceAtronach &&
                     elementId is (byte)ArenaSpellElementV01.Fire or (byte)ArenaSpellElementV01.Cold)
                result = unchecked((short)(result >> 1));
            else if (actor == (byte)ArenaOriginalActorTypeV01.IceAtronach &&
                     elementId == (byte)ArenaSpellElementV01.Shock)
                result = unchecked((short)(result + result));
            else if (actor == (byte)ArenaOriginalActorTypeV01.IceGhost &&
                     elementId is (byte)ArenaSpellElementV01.Fire or (byte)ArenaSpellElementV01.Cold)
                result = unchecked((short)(result >> 1));
            else if (actor == (byte)ArenaOriginalActorTypeV01.IceGhost &&
                     elementId == (byte)ArenaSpellElementV01.Shock)
                result = unchecked((short)(-result));
        }
        else if (target.RaceId == 2 && elementId == (byte)ArenaSpellElementV01.Cold ||
                 target.RaceId == 0 && elementId == (byte)ArenaSpellElementV01.Magic ||
                 target.ActiveEffects.Any(v => v.EffectId == (byte)ArenaSpellEffectIdV01.TemporaryEffect &&
                                               v.ElementId == elementId))
            result = halved ? (short)0 : unchecked((short)(delta >> 1));
        // Without an actor type, race 2 against cold, race 0 against magic, or an active
        // TemporaryEffect keyed to this element turns a halved hit into 0 and a full hit into
        // half. The final negation makes positive mean damage.
        return -result;
    }
    /// <summary>
    /// Without this write-back, the caster's next cast would repeat the same rolls and consumption
    /// count.
    /// </summary>
    private static void CommitRng(ArenaGlobalRpgStateV01 caster, ArenaRpgRngV01 rng)
    {
        caster.RngState = rng.State;
        caster.RngConsumptionCount = rng.ConsumptionCount;
    }
}
