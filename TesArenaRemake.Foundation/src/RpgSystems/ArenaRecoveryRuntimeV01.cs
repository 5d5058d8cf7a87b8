/*
 * Applies timed recovery to a character. Each Advance call first raises attributes toward their
 * recovery ceilings, then restores health, fatigue and magicka scaled by the tick count and an
 * Endurance-based modifier. The rest checks report whether any of those three pools is still below
 * its maximum.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaRecoveryRuntimeV01
{
    /// <summary>Per-tick attribute, health, fatigue and magicka recovery.</summary>
    public static void Advance(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 state, ushort ticks, sbyte environmentRecoveryModifier = 0)
    {
        var arenaClass = registry.Class(state.ClassId);
        // Each attribute gains a tenth of encoded Endurance, capped by its ceiling; a missing
        // ceiling defaults to the current value, so that attribute does not change.
        var regen = state.AttributesEncoded.GetValueOrDefault("Endurance") / 10;
        foreach (var attribute in registry.Attributes)
        {
            var value = state.AttributesEncoded.GetValueOrDefault(attribute);
            var ceiling = state.AttributeRecoveryCeilingsEncoded.GetValueOrDefault(attribute, value);
            state.AttributesEncoded[attribute] = (byte)Math.Min(ceiling, value + regen);
        }
        // The modifier reads Endurance after the attribute step above has raised it.
        var enduranceModifier = ArenaGlobalRpgMathV01.EnduranceHealModifier(state.AttributesEncoded["Endurance"]);
        var healRatePermill = (ushort)(5 * enduranceModifier + 60 + (arenaClass.FullClassCode == 36 ? 20 : 0));
        // Max health 50, 10 ticks and rate 70 give 500*70/1000 = 35; the product with ticks is cut
        // to 16 bits first.
        var healthGain = (ushort)((uint)((ushort)(state.Derived.MaximumHealth * ticks) * healRatePermill) / 1000u);
        var regenerationBonus = arenaClass.FullClassCode == 15 && enduranceModifier > 0 ? enduranceModifier : 0;
        healthGain = (ushort)(healthGain + (regenerationBonus + environmentRecoveryModifier) * ticks);
        // A total at or below zero as a signed 16-bit value becomes 1, so each call heals at least
        // one point unless health is already at maximum.
        if (unchecked((short)healthGain) <= 0) healthGain = 1;
        state.Health = Math.Min(state.Derived.MaximumHealth, state.Health + healthGain);

        // Max fatigue is rebuilt from the recovered attributes and stored back; 16384 over one
        // tick gives base 16, times rate 80 at modifier 2, i.e. 1280.
        var maxFatigue = (ushort)(state.AttributesEncoded["Strength"] + state.AttributesEncoded["Endurance"] << 6);
        state.Derived.MaximumFatigueStored = maxFatigue;
        var fatigueBase = (ushort)((uint)(maxFatigue * ticks) / 1000u);
        var fatigueRatePermill = (ushort)(5 * enduranceModifier + 70);
        var fatigueGain = (ushort)(fatigueBase * fatigueRatePermill);
        state.FatigueStored = Math.Min(maxFatigue, state.FatigueStored + fatigueGain);

        if (arenaClass.SpellCapable && arenaClass.FullClassCode != 35 && state.Magicka < state.Derived.MaximumMagicka)
        {
            // Each tick restores an eighth of maximum magicka, after the product is cut to 16
            // bits.
            var magickaGain = (ushort)(state.Derived.MaximumMagicka * ticks) >> 3;
            state.Magicka = Math.Min(state.Derived.MaximumMagicka, state.Magicka + magickaGain);
        }
    }

    public static bool NeedsRestUntilHealed(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 state)
    {
        var arenaClass = registry.Class(state.ClassId);
        var healthShort = state.Health < state.Derived.MaximumHealth;
        var fatigueShort = state.FatigueStored < state.Derived.MaximumFatigueStored;
        // Magicka counts only under the same class conditions Advance uses to restore it, so a
        // rest never waits on a pool that does not refill.
        var magickaShort = arenaClass.SpellCapable && arenaClass.FullClassCode != 35 && state.Magicka < state.Derived.MaximumMagicka;
        return healthShort || fatigueShort || magickaShort;
    }

    public static bool IsRestComplete(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 state) => !NeedsRestUntilHealed(registry, state);
}
