using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Global RPG spell, effect duration, interception, and authoritative state mutation runtime.
/// Original executable order is preserved: compute cost, validate caster, debit once, evaluate selected local
/// interceptions, then apply surviving effects to the recipient state. Hostile area recipients pay only own local
/// recipient interceptions after one caster debit; original self-area casts remain caster-only.
/// </summary>
public static class ArenaMagicRuntimeV01
{
	/// <summary>Applies one interception-aware spell, including spell-self area recipient expansion.</summary>
	public static ArenaAreaCastResultV01 CastArea(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster,
		int spellId, ushort centerWorldX, ushort centerWorldY, IEnumerable<ArenaAreaActorV01> candidates,
		bool validWorldTarget = true)
	{
		return CastArea(registry, caster, registry.Spell(spellId), centerWorldX, centerWorldY, candidates, validWorldTarget);
	}

	/// <summary>Applies one definition-aware spell, including spell-self area recipient expansion.</summary>
	public static ArenaAreaCastResultV01 CastArea(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster,
		ArenaSpellDefinitionV01 spell, ushort centerWorldX, ushort centerWorldY,
		IEnumerable<ArenaAreaActorV01> candidates, bool validWorldTarget = true)
	{
		int cost = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, caster.StoredLevel);
		if (spell.Target is not (ArenaSpellTargetV01.AreaTouch or ArenaSpellTargetV01.AreaRanged))
			throw new InvalidOperationException("CastArea requires original target/range ID 3 or 4.");
		// These rejections return before any debit and before the random state is read. A rejected
		// cast leaves the caster's magicka and RNG untouched.
		if (caster.Silenced)
			return new ArenaAreaCastResultV01(ArenaEffectResolutionV01.RejectedSilenced, cost, 0, Array.Empty<ArenaCastResultV01>(), "REJECT_BEFORE_DEBIT:SILENCED");
		if (caster.Magicka < cost)
			return new ArenaAreaCastResultV01(ArenaEffectResolutionV01.RejectedNoMagicka, cost, 0, Array.Empty<ArenaCastResultV01>(), "REJECT_BEFORE_DEBIT:INSUFFICIENT_MAGICKA");
		if (!validWorldTarget)
			return new ArenaAreaCastResultV01(ArenaEffectResolutionV01.RejectedInvalidTarget, cost, 0, Array.Empty<ArenaCastResultV01>(), "REJECT_BEFORE_DEBIT:INVALID_AREA_CENTER");

		IReadOnlyList<ArenaAreaActorV01> recipients = SelectAreaRecipients(centerWorldX, centerWorldY, candidates);
		if (spell.Target == ArenaSpellTargetV01.AreaCaster)
			recipients = recipients.Where(candidate => !ReferenceEquals(candidate.State, caster)).ToArray();

		caster.Magicka -= cost;
		var results = new List<ArenaCastResultV01>();
		foreach (ArenaAreaActorV01 recipient in recipients)
		{
			// Cast debits the full cost again for each recipient, so the cost is restored just
			// before each call. This leaves exactly one net debit, however many recipients there
			// are. With no recipients the single debit at line 46 still stands.
			caster.Magicka += cost;
			ArenaCastResultV01 recipientResult = Cast(registry, caster, spell, recipient.State);
			if (recipientResult.Resolution is ArenaEffectResolutionV01.RejectedSilenced or ArenaEffectResolutionV01.RejectedNoMagicka or ArenaEffectResolutionV01.RejectedInvalidTarget)
				caster.Magicka -= cost;
			results.Add(recipientResult);
		}

		// With no recipients the cast still counts as Applied, because the magicka is already
		// spent. If any recipient took effect, the whole cast is Applied. Otherwise the first
		// recipient's outcome stands for the area.
		return new ArenaAreaCastResultV01(
			results.Count == 0 ? ArenaEffectResolutionV01.Applied : results.Any(result => result.Resolution == ArenaEffectResolutionV01.Applied) ? ArenaEffectResolutionV01.Applied : results[0].Resolution,
			cost, recipients.Count, results,
			"SOURCE_0x2D6A9:AREA_21_TILE_MASK;SOURCE_0x2A631:ONE_DEBIT_MULTI_RECIPIENT");
	}

	/// <summary>Selects original global actors using the exact 21-tile chebyshev limit.</summary>
	public static IReadOnlyList<ArenaAreaActorV01> SelectAreaRecipients(ushort centerWorldX, ushort centerWorldY,
		IEnumerable<ArenaAreaActorV01> candidates)
	{
		// Each world coordinate covers 128 units per tile. The tile X is doubled into the low byte
		// and the tile Y fills the high byte. For example, world (300, 400) gives tile (2, 3),
		// which packs to 3 * 256 + 4 = 772.
		ushort center = PackOriginalAreaTile(centerWorldX, centerWorldY);
		var admitted = OriginalAreaPackedOffsets.Select(offset => (ushort)(center + offset)).ToHashSet();
		// Only the first player and the first eight non-player candidates are taken, and the
		// Active, type 197 and tile checks run after that cut. An inactive or out-of-range
		// candidate can therefore use one of the nine slots.
		return candidates.Where(candidate => candidate.IsPlayer).Take(1)
			.Concat(candidates.Where(candidate => !candidate.IsPlayer).Take(8))
			.Where(candidate => candidate.Active && candidate.OriginalType != 197)
			.Where(candidate => admitted.Contains(PackOriginalAreaTile(candidate.WorldX, candidate.WorldY))).ToArray();
	}

	private static ushort PackOriginalAreaTile(ushort worldX, ushort worldY)
	{
		int xTile = worldX >> 7;
		return (ushort)(((worldY >> 7) & 0xFF) << 8 | (xTile * 2 & 0xFF));
	}

	/// <summary>
	/// Adding these offsets to a packed centre gives a 5x5 tile block without its four corners, 21
	/// tiles in all. One tile column is 2 and one tile row is 256, so -514 means two rows up and
	/// one column left. The sum is truncated to 16 bits.
	/// </summary>
	private static readonly short[] OriginalAreaPackedOffsets = new short[]
	{
		-514, -512, -510,
		-260, -258, -256, -254, -252,
		-4, -2, 0, 2, 4,
		260, 258, 256, 254, 252,
		514, 512, 510
	};

	/// <summary>Applies one original spell with selected local response and exact effect mutation.</summary>
	public static ArenaCastResultV01 Cast(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster,
		int spellId, ArenaGlobalRpgStateV01? target, bool validWorldTarget = true)
	{
		return Cast(registry, caster, registry.Spell(spellId), target, validWorldTarget);
	}

	/// <summary>Applies one caller-admitted spell definition with selected local response and exact effect mutation.</summary>
	public static ArenaCastResultV01 Cast(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 caster,
		ArenaSpellDefinitionV01 spell, ArenaGlobalRpgStateV01? target, bool validWorldTarget = true)
	{
		int cost = ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, caster.StoredLevel);
		if (caster.Silenced)
			return new ArenaCastResultV01(ArenaEffectResolutionV01.RejectedSilenced, cost, 0, 0, Array.Empty<Guid>(), "REJECT_BEFORE_DEBIT:SILENCED");
		if (caster.Magicka < cost)
			return new ArenaCastResultV01(ArenaEffectResolutionV01.RejectedNoMagicka, cost, 0, 0, Array.Empty<Guid>(), "REJECT_BEFORE_DEBIT:INSUFFICIENT_MAGICKA");
		if (!validWorldTarget || spell.Target is ArenaSpellTargetV01.SingleTouch or ArenaSpellTargetV01.SingleRanged or ArenaSpellTargetV01.AreaRanged && target is null)
			return new ArenaCastResultV01(ArenaEffectResolutionV01.RejectedInvalidTarget, cost, 0, 0, Array.Empty<Guid>(), "REJECT_BEFORE_DEBIT:INVALID_TARGET");

		// The caster is committed before recipient responses and a successful interception never refunds it.
		caster.Magicka -= cost;
		ArenaGlobalRpgStateV01 recipient = spell.Target == ArenaSpellTargetV01.SelfOrNone ? caster : target ?? caster;
		// The RNG is rebuilt from state stored on the caster. It is written back on every exit
		// after the debit, so each roll below advances the caster's sequence even when an
		// interception ends the cast.
		var rng = new ArenaRpgRngV01(caster.RngState) { ConsumptionCount = caster.RngConsumptionCount };
		// Source order checks sorceror intrinsic immunity after the caster debit and before ordinary interceptions.
		if (registry.Class(recipient.ClassId).FullClassCode == 35 && InterceptsSorcerorIntrinsic(recipient, rng))
		{
			// The gain is the stored point cost divided by level with integer division. The result
			// is capped at maximum magicka.
			int magickaGain = spell.StoredPointCost / recipient.DisplayLevel;
			recipient.Magicka = Math.Min(recipient.Derived.MaximumMagicka, recipient.Magicka + magickaGain);
			CommitRng(caster, rng);
			return new ArenaCastResultV01(ArenaEffectResolutionV01.Absorbed, cost, 0, 0, Array.Empty<Guid>(), "SOURCE_ORDER_0x2D808:SORCEROR_INTRINSIC_ABSORPTION_CAPPED");
		}
		// The checks run in a fixed order: resistance (24), then absorption (22), then reflection
		// (23). Each check that finds an active status consumes one roll, so reordering them
		// changes every later roll.
		if (Intercepts(recipient, 24, caster.StoredLevel, rng))
		{
			CommitRng(caster, rng);
			return new ArenaCastResultV01(ArenaEffectResolutionV01.Resisted, cost, 0, 0, Array.Empty<Guid>(), "SOURCE_ORDER_0x2D808:SPELL_RESISTANCE");
		}
		if (Intercepts(recipient, 22, caster.StoredLevel, rng))
		{
			// Absorption restores the scaled casting cost, not the stored point cost. The total is
			// capped at maximum magicka.
			recipient.Magicka = Math.Min(recipient.Derived.MaximumMagicka, recipient.Magicka + cost);
			CommitRng(caster, rng);
			return new ArenaCastResultV01(ArenaEffectResolutionV01.Absorbed, cost, 0, 0, Array.Empty<Guid>(), "SOURCE_ORDER_0x2D808:ABSORPTION_CAPPED");
		}
		bool reverse = Intercepts(recipient, 23, caster.StoredLevel, rng);
		// On reflection the effects land on the caster. Magnitudes and durations are still scaled
		// by the caster's level.
		ArenaGlobalRpgStateV01 actualRecipient = reverse ? caster : recipient;

		var instances = new List<Guid>();
		int healthChange = 0;
		int applied = 0;
		int immuneSkipped = 0;
		foreach (ArenaSpellEffectSlotV01 effect in spell.Effects.Where(v => v.Active))
		{
			int magnitude = ResolveMagnitude(effect, caster.StoredLevel, rng);
			switch (effect.EffectId)
			{
				case 1:
				case 4:
					// One percentage roll is drawn per damage effect, after that effect's
					// magnitude rolls.
					int delta = AdjustElementalDamage(actualRecipient, (byte)spell.Element, magnitude, rng.NextBelow(100));
					// Transport sign is health loss in this mutation helper; negative amounts are recoveries.
					if (delta >= 0)
					{
						actualRecipient.Health = Math.Max(0, actualRecipient.Health - delta);
						healthChange -= delta;
					}
					else
					{
						int previous = actualRecipient.Health;
						actualRecipient.Health = Math.Min(actualRecipient.Derived.MaximumHealth, actualRecipient.Health - delta);
						healthChange += actualRecipient.Health - previous;
					}
					applied++;
					break;
				case 0:
					// An immune subtype counts the effect as skipped, not applied. The cast is
					// reported as RejectedImmune only when every active effect was skipped this
					// way.
					if (actualRecipient.PermanentConditionImmunities.Contains(effect.Subtype))
						// The original exact self subtype gate does not reject the whole spell; it continues
						// evaluating later parsed effects and consumes no duplicate compatibility state.
						immuneSkipped++;
					else
					{
						AddDuration(effect, spell, magnitude, caster.StoredLevel, actualRecipient, instances);
						applied++;
					}
					break;
				case 12:
				case 20:
					int healBefore = actualRecipient.Health;
					actualRecipient.Health = Math.Min(actualRecipient.Derived.MaximumHealth, actualRecipient.Health + magnitude);
					healthChange += actualRecipient.Health - healBefore;
					applied++;
					break;
				case 21:
					actualRecipient.Silenced = true;
					AddDuration(effect, spell, magnitude, caster.StoredLevel, actualRecipient, instances);
					applied++;
					break;
				case 10:
					AddDuration(effect, spell, magnitude, caster.StoredLevel, actualRecipient, instances);
					applied++;
					break;
				case 22:
					AddDuration(effect, spell, ResolveInterceptStrength(effect, caster.StoredLevel, false), caster.StoredLevel, actualRecipient, instances);
					applied++;
					break;
				case 23:
				case 24:
					AddDuration(effect, spell, ResolveInterceptStrength(effect, caster.StoredLevel, true), caster.StoredLevel, actualRecipient, instances);
					applied++;
					break;
				case 3:
					actualRecipient.Silenced = false;
					applied++;
					break;
				case 2:
				case 5:
				case 9:
				case 11:
				case 13:
				case 14:
				case 15:
				case 16:
				case 17:
				case 18:
				case 19:
					AddDuration(effect, spell, magnitude, caster.StoredLevel, actualRecipient, instances);
					applied++;
					break;
				case 6:
				case 7:
					// OPEN passage and lock-effect mutation belongs to the owning door/lock consumer; no stat mask here.
					AddDuration(effect, spell, magnitude, caster.StoredLevel, actualRecipient, instances);
					applied++;
					break;
			}
		}

		CommitRng(caster, rng);
		// The magicka stays debited even when the cast is reported as RejectedImmune.
		if (applied == 0 && immuneSkipped > 0)
			return new ArenaCastResultV01(ArenaEffectResolutionV01.RejectedImmune, cost, 0, 0, instances, "SOURCE_CAUSE_SUBTYPE_TABLE:PERMANENT_CONDITION_IMMUNITY");
		return new ArenaCastResultV01(reverse ? ArenaEffectResolutionV01.Reflected : ArenaEffectResolutionV01.Applied, cost,
			applied, healthChange, instances, reverse ? "SOURCE_ORDER_0x2D808:REFLECTION" : "FOUNDATION_AUTHORITATIVE_EFFECT_APPLICATION");
	}

	/// <summary>Advances duration-bearing effects and removes only expired transient effects.</summary>
	public static void AdvanceEffects(ArenaGlobalRpgStateV01 state, int ticks)
	{
		if (ticks < 0)
			throw new ArgumentOutOfRangeException(nameof(ticks));
		foreach (ArenaActiveSpellEffectV01 effect in state.ActiveEffects)
			effect.RemainingTicks = Math.Max(0, effect.RemainingTicks - ticks);
		// Zero ticks still removes effects already at zero. Silence is cleared once no effect 21
		// remains, so silence lasts exactly as long as its timed entry.
		state.ActiveEffects.RemoveAll(v => v.RemainingTicks == 0);
		if (state.ActiveEffects.All(v => v.EffectId != 21))
			state.Silenced = false;
	}

	private static int ResolveMagnitude(ArenaSpellEffectSlotV01 effect, byte storedLevel, ArenaRpgRngV01 rng)
	{
		// If P1 is below P0, no roll is made and P0 is used as is. Example: P0..P1 = 2..6 rolls 4,
		// and P2..P3 = 1..3 rolls 2. At stored level 9 with P4 = 5, the bonus is 2 * (10 / 5) = 4,
		// giving a magnitude of 8.
		int magnitude = effect.P1 >= effect.P0 ? rng.NextInclusive(effect.P0, effect.P1) : effect.P0;
		int levelSpan = Math.Max(1, effect.P4);
		int levelBonus = effect.P3 >= effect.P2 ? rng.NextInclusive(effect.P2, effect.P3) * ((storedLevel + 1) / levelSpan) : 0;
		// The exact original query clamps negative final totals through its unsigned magnitude table; consumption
		// order itself remains unchanged and transport cannot represent healing negative damage.
		return Math.Max(0, magnitude + levelBonus);
	}

	private static void AddDuration(ArenaSpellEffectSlotV01 effect, ArenaSpellDefinitionV01 spell, int magnitude,
		byte casterStoredLevel, ArenaGlobalRpgStateV01 recipient, List<Guid> instances)
	{
		// Example: P5 = 3, stored level 9, P2 = 2 gives 3 + (10 / 2) * 3 = 18 ticks. The duration
		// is never below 1, so a new effect is never removed on the next advance with zero ticks.
		int time = effect.P5 + (casterStoredLevel + 1) / Math.Max(1, effect.P2) * effect.P5;
		var active = new ArenaActiveSpellEffectV01
		{
			SourceSpellId = spell.OriginalId,
			EffectId = effect.EffectId,
			ElementId = effect.EffectId is 0 or 10 ? (byte)effect.Subtype : (byte)spell.Element,
			Magnitude = magnitude,
			RemainingTicks = Math.Max(1, time)
		};
		// A fixed status is refreshed in place on its newest matching entry, so its InstanceId
		// survives. Any older duplicates are then removed, leaving one entry per effect and key.
		ArenaActiveSpellEffectV01? retained = IsFixedStatusEffect(active.EffectId)
			? recipient.ActiveEffects.LastOrDefault(v => v.EffectId == active.EffectId && v.ElementId == active.ElementId)
			: null;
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
		recipient.ActiveEffects.RemoveAll(v => !ReferenceEquals(v, retained) && v.EffectId == active.EffectId && v.ElementId == active.ElementId);
		instances.Add(retained.InstanceId);
	}

	private static int ResolveInterceptStrength(ArenaSpellEffectSlotV01 effect, byte casterStoredLevel, bool includeBase)
	{
		// The query uses the same husk `(level + 1) / divisor` recipe as the damage branches, independently of spell point cost.
		ushort levelBonus = (ushort)((casterStoredLevel + 1) / Math.Max(1, effect.P4) * effect.P1);
		// Both the sum and the bonus are truncated to 16 bits. Example: P1 = 5, P4 = 4, level 7
		// gives (8 / 4) * 5 = 10, and with P0 = 20 the strength is 30.
		return includeBase ? (ushort)(effect.P0 + levelBonus) : levelBonus;
	}

	/// <summary>Computes the exact 16-bit raw percentage threshold before the source's post-extract 0..100 coercions.</summary>
	public static ushort CalculateInterceptThreshold(ushort statusStrength, byte targetStoredLevel, byte casterStoredLevel)
	{
		// The level difference is taken as a signed byte, then the total is cut to 16 bits, and a
		// negative total stays 0 rather than wrapping. Example: strength 30, target level 5, caster
		// level 3 gives 30 + 2 * 5 + 1 = 41, which intercepts on rolls 0 to 40.
		int standing = (sbyte)((targetStoredLevel + 1) - (casterStoredLevel + 1));
		return (ushort)Math.Max(0, statusStrength + standing * 5 + 1);
	}

	private static bool Intercepts(ArenaGlobalRpgStateV01 recipient, byte effectId, byte casterStoredLevel,
		ArenaRpgRngV01 rng)
	{
		ArenaActiveSpellEffectV01? status = recipient.ActiveEffects.LastOrDefault(v => v.EffectId == effectId);
		if (status is null) return false;
		// Query 5/6/7: standing coerces the signed level-field difference, threshold coerces its 16-bit total, then roll <.
		ushort threshold = CalculateInterceptThreshold((ushort)status.Magnitude, recipient.StoredLevel, casterStoredLevel);
		return rng.NextBelow(100) < threshold;
	}

	private static bool InterceptsSorcerorIntrinsic(ArenaGlobalRpgStateV01 recipient, ArenaRpgRngV01 rng)
	{
		int intelligence = recipient.AttributesEncoded.GetValueOrDefault("Intelligence");
		int willpower = recipient.AttributesEncoded.GetValueOrDefault("Willpower");
		// Original 0x2D5ED caps at 192/256 and keeps the source's zero-roll boundary.
		int threshold = Math.Min(192, (intelligence + willpower) / 2);
		return rng.NextBelow(256) < threshold;
	}

	private static bool IsFixedStatusEffect(byte effectId) => effectId is 10 or 15 or 16 or 17 or 21 or 22 or 23 or 24;

	/// <summary>Applies the final elemental adjustment branches after one magnitude and one percentage roll have occurred.</summary>
	public static int AdjustElementalDamage(ArenaGlobalRpgStateV01 target, byte elementId, int magnitude, int percentRoll)
	{
		if (percentRoll is < 0 or >= 100) throw new ArgumentOutOfRangeException(nameof(percentRoll));

		// Injury directions use the effective unsigned field, while healing inverts the signed adjustment before resistance.
		short delta = (short)-magnitude;
		int resistance = target.AttributesEncoded.GetValueOrDefault("Willpower") / 26;
		if (delta >= 0)
		{
			delta = (short)(delta - resistance);
			if (delta <= 0) return 0;
		}
		else
		{
			delta = (short)(delta + resistance);
			if (delta >= 0) return 0;
		}

		// Elements 5 and above skip the half-damage roll and all race or type modifiers.
		if (elementId >= 5) return -delta;
		byte chance = target.ElementalFullDamageChance.Length > elementId ? target.ElementalFullDamageChance[elementId] : (byte)0;
		bool full = percentRoll < chance;
		// A failed full-damage roll halves the delta by an arithmetic shift. For example, -18
		// becomes -9, which is returned as 9 points of health loss.
		short final = full ? delta : (short)(delta >> 1);
		if (target.OriginalDynamicActorType is { } original)
		{
			if (original == 17 && elementId == 0) final += final;
			else if (original == 18 && elementId is 0 or 1) final >>= 1;
			else if (original == 18 && elementId == 3) final += final;
			else if (original == 19 && elementId is 0 or 1) final >>= 1;
			else if (original == 19 && elementId == 3) final = (short)-final;
		}
		else
		{
			bool sourceRace = target.RaceId == 2 && elementId == 1 || target.RaceId == 0 && elementId == 4;
			bool paperChase = target.ActiveEffects.Any(v => v.EffectId == 10 && v.ElementId == elementId);
			// Race protection or an active effect 10 for this element halves damage on a full roll
			// and cancels it otherwise.
			if (sourceRace || paperChase) final = full ? (short)(delta >> 1) : (short)0;
		}
		return -final;
	}

	private static void CommitRng(ArenaGlobalRpgStateV01 caster, ArenaRpgRngV01 rng)
	{
		caster.RngState = rng.State;
		caster.RngConsumptionCount = rng.ConsumptionCount;
	}
}
