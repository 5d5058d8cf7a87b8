/*
 * Builds, checks, prices and stores player-made spells. Each effect subtype's FormulaId selects a
 * profile that sets which of the six parameters P0..P5 the effect uses, their ranges and steps,
 * which behavior flags it allows and which pairs must be ordered. ValidateCustomSpell checks a
 * specification against these profiles and the registry, and the Create methods throw on any
 * error. Cost starts in CalculateLocalEffectCost for each effect, is scaled by a class coefficient
 * and summed, then multiplied by a target-range factor. Specifications round-trip through a
 * fixed-size little-endian byte record, and stored Base64 records become spell definitions whose
 * ids have bit 7 set.
 */
using System.Text;

namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaSpellmakerRuntimeV01
{
    public const int OriginalFormulaCallbackCount = 17;
    /// <summary>
    /// Builds one parameter rule: the index into P0..P5, the inclusive minimum and maximum, and a
    /// step counted from the minimum.
    /// </summary>
    private static ArenaSpellmakerParameterRuleV01 R(int index, ushort minimum, ushort maximum, ushort step = 1) => new(index, minimum, maximum, step);
    /// <summary>
    /// Builds a profile; low and high are the behavior-flag bits the formula permits, and p01/p23
    /// turn on the P0 &lt;= P1 and P2 &lt;= P3 checks.
    /// </summary>
    private static ArenaSpellmakerFormulaProfileV01 Profile(byte formulaId, IReadOnlyList<ArenaSpellmakerParameterRuleV01> parameters, byte low = 0, byte high = 0, bool p01 = false, bool p23 = false) => new(formulaId, parameters, low, high, p01, p23);
    /// <summary>
    /// Profiles keyed by formula id 1..17. Any parameter index not listed for a formula must stay
    /// zero when validated.
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, ArenaSpellmakerFormulaProfileV01> FormulaProfiles = new Dictionary<byte, ArenaSpellmakerFormulaProfileV01>
    {
        [1] = Profile(1,[R(0,1,100), R(1,1,100), R(2,1,100), R(3,1,100), R(4,1,20)], p01:true, p23:true),
        [2] = Profile(2,[R(0,1,100), R(1,1,100), R(2,1,100), R(3,1,100), R(4,1,20), R(5,5,99)], p01:true, p23:true),
        [3] = Profile(3,[R(0,1,100), R(1,1,100), R(4,1,20)]),
        [4] = Profile(4,[R(0,1,100), R(1,1,100), R(4,1,20), R(2,1,100), R(3,1,24), R(5,6,24,6)]),
        [5] = Profile(5,[R(0,1,100), R(1,1,100), R(4,1,20), R(5,1,24), R(2,1,20)]),
        [6] = Profile(6,[R(0,1,100), R(5,5,99,5), R(1,1,10), R(4,1,10)]),
        [7] = Profile(7,[R(0,1,100)]),
        [8] = Profile(8,[R(0,1,10), R(5,5,99)], low:128),
        [9] = Profile(9,[R(0,1,100), R(1,1,99), R(4,1,3)]),
        [10] = Profile(10,[R(0,1,100), R(1,1,99), R(4,1,20), R(5,1,99), R(2,1,20)], high:1),
        [11] = Profile(11,[R(0,1,99), R(1,1,99), R(4,1,20)]),
        [12] = Profile(12,[R(0,1,100), R(1,1,100), R(4,1,20), R(5,1,10)]),
        [13] = Profile(13,[R(0,1,10)]),
        [14] = Profile(14,[R(0,1,100), R(1,1,100), R(4,1,20), R(5,1,99), R(2,1,20)]),
        [15] = Profile(15,[R(0,1,99), R(1,5,60,5), R(4,30,60,30)]),
        [16] = Profile(16,[R(0,1,100), R(1,1,100), R(4,1,20), R(2,1,100), R(3,1,24), R(5,5,60,5)]),
        [17] = Profile(17,[R(0,1,100), R(5,15,95,5), R(1,1,10), R(4,1,10)]),
    };

    /// <summary>
    /// Throws for any id outside the table instead of returning null, so callers can use the
    /// profile without a null check.
    /// </summary>
    public static ArenaSpellmakerFormulaProfileV01 FormulaProfile(byte formulaId) => FormulaProfiles.GetValueOrDefault(formulaId) ?? throw new InvalidDataException("UNKNOWN_SPELLMAKER_FORMULA");

    /// <summary>
    /// Looks up the subtype by its OriginalId inside the effect's list; SingleOrDefault also throws
    /// if two subtypes share that id.
    /// </summary>
    public static ArenaSpellmakerSubtypeDefinitionV01 Subtype(ArenaGlobalRpgRegistryV01 registry, byte effectId, byte subtypeId) =>
        registry.Effect(effectId).Subtypes.SingleOrDefault(value => value.OriginalId == subtypeId) ?? throw new InvalidDataException("UNKNOWN_EFFECT_SUBTYPE");

    /// <summary>
    /// Every parameter the profile uses is set to its rule's minimum and all others stay zero, so
    /// the result passes the range and unused-parameter checks. For formula 6 this gives P0=1,
    /// P1=1, P4=1, P5=5.
    /// </summary>
    public static ArenaSpellEffectSlotV01 CreateDefaultEffectSlot(ArenaGlobalRpgRegistryV01 registry, int slot, byte effectId, byte subtypeId = 0)
    {
        var subtype = Subtype(registry, effectId, subtypeId);
        var values = new ushort[6];
        foreach (var parameter in FormulaProfile(subtype.FormulaId).Parameters) values[parameter.ParameterIndex] = parameter.Minimum;
        return new(slot, effectId, subtypeId, 0, values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    /// <summary>
    /// Gathers every error instead of stopping at the first one, so a single call reports all
    /// problems; an empty list means the spell is valid.
    /// </summary>
    public static IReadOnlyList<string> ValidateCustomSpell(ArenaGlobalRpgRegistryV01 registry, ArenaCustomSpellSpecificationV01 specification)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(specification.Name)) errors.Add("NAME_REQUIRED");
        // The name must encode to at most 31 ASCII bytes, and every character must be 1..127.
        if (Encoding.ASCII.GetByteCount(specification.Name) > 31) errors.Add("NAME_TOO_LONG");
        if (specification.Name.Any(value => value == '\0' || value > 127)) errors.Add("NAME_NOT_SOURCE_ASCII");
        if (specification.Effects.Count is < 1 or > 3) errors.Add("EFFECT_COUNT_OUT_OF_RANGE");
        if (specification.Effects.Any(value => value.EffectId >= ArenaGlobalRpgAuthorityV01.OriginalEffectCount)) errors.Add("UNKNOWN_EFFECT");
        // Slots must equal their list positions 0, 1, 2, so a gap or a reordering is rejected.
        if (!specification.Effects.Select((value, index) => value.Slot == index).All(value => value)) errors.Add("NONCANONICAL_EFFECT_SLOT_ORDER");
        if (specification.Effects.Select(value => value.EffectId).Distinct().Count() != specification.Effects.Count) errors.Add("DUPLICATE_EFFECT");
        var ids = specification.Effects.Select(value => value.EffectId).ToArray();
        // Each pair is checked in one direction only: the set of the earlier effect must contain
        // the later id. Every failing pair adds its own INCOMPATIBLE_EFFECTS entry.
        for (var i = 0; i < ids.Length; i++)
            for (var j = i + 1; j < ids.Length; j++)
                if (!registry.EffectCompatibility.GetValueOrDefault(ids[i], new HashSet<byte>()).Contains(ids[j])) errors.Add("INCOMPATIBLE_EFFECTS");
        // Targets 0..4 are accepted.
        if ((byte)specification.Target > 4) errors.Add("UNKNOWN_TARGET");
        if (!Enum.IsDefined(typeof(ArenaSpellElementV01), specification.Element)) errors.Add("UNKNOWN_ELEMENT");

        // The permitted flag bits are the union of the masks of all effects in the spell, built up
        // inside the loop below.
        byte allowedLow = 0, allowedHigh = 0;
        // Unknown effect ids were already reported above and are skipped here, so registry.Effect
        // is only called with ids in range.
        foreach (var effect in specification.Effects.Where(value => value.EffectId < ArenaGlobalRpgAuthorityV01.OriginalEffectCount))
        {
            var subtype = registry.Effect(effect.EffectId).Subtypes.SingleOrDefault(value => value.OriginalId == effect.Subtype);
            if (subtype is null) { errors.Add("UNKNOWN_EFFECT_SUBTYPE"); continue; }
            var profile = FormulaProfile(subtype.FormulaId);
            allowedLow |= profile.BehaviorFlagsLowMask;
            allowedHigh |= profile.BehaviorFlagsHighMask;
            var values = new ushort[] { effect.P0,effect.P1,effect.P2,effect.P3,effect.P4,effect.P5 };
            var owned = profile.Parameters.Select(value => value.ParameterIndex).ToHashSet();
            foreach (var parameter in profile.Parameters)
            {
                var value = values[parameter.ParameterIndex];
                // The step is counted from the minimum: for formula 4, P5 spans 6..24 in steps of
                // 6, so 12 gives (12-6)%6=0 and passes, while 10 gives 4 and fails.
                if (value < parameter.Minimum || value > parameter.Maximum || (value - parameter.Minimum) % parameter.Step != 0) errors.Add($"EFFECT_{effect.EffectId:D2}_P{parameter.ParameterIndex}_OUT_OF_RANGE");
            }
            if (Enumerable.Range(0,6).Any(index => !owned.Contains(index) && values[index] != 0)) errors.Add($"EFFECT_{effect.EffectId:D2}_UNUSED_PARAMETER_NONZERO");
            if (profile.EnforceP0AtMostP1 && effect.P0 > effect.P1) errors.Add("P0_MUST_NOT_EXCEED_P1");
            if (profile.EnforceP2AtMostP3 && effect.P2 > effect.P3) errors.Add("P2_MUST_NOT_EXCEED_P3");
        }
        // Any flag bit that no effect's profile allows is rejected, for example the low 0x80 bit
        // unless some effect uses formula 8.
        if ((specification.BehaviorFlagsLow & ~allowedLow) != 0) errors.Add("UNSUPPORTED_LOW_BEHAVIOR_FLAG");
        if ((specification.BehaviorFlagsHigh & ~allowedHigh) != 0) errors.Add("UNSUPPORTED_HIGH_BEHAVIOR_FLAG");
        return errors;
    }

    /// <summary>
    /// Returns the same instance after validation; the errors are joined with commas into the
    /// exception message.
    /// </summary>
    public static ArenaCustomSpellSpecificationV01 CreateCustomSpell(ArenaGlobalRpgRegistryV01 registry, ArenaCustomSpellSpecificationV01 specification)
    {
        var errors = ValidateCustomSpell(registry, specification);
        if (errors.Count > 0) throw new InvalidDataException(string.Join(',', errors));
        return specification;
    }

    /// <summary>
    /// Checks the input first, then builds a new specification, so the caller's object and its
    /// effect list are left unchanged.
    /// </summary>
    public static ArenaCustomSpellSpecificationV01 CreateCanonicalCustomSpell(ArenaGlobalRpgRegistryV01 registry, int classId, ArenaCustomSpellSpecificationV01 specification)
    {
        var errors = ValidateCustomSpell(registry, specification);
        if (errors.Count > 0) throw new InvalidDataException(string.Join(',', errors));
        var canonical = new ArenaCustomSpellSpecificationV01
        {
            Name = specification.Name,
            Target = specification.Target,
            Element = specification.Element,
            BehaviorFlagsLow = specification.BehaviorFlagsLow,
            BehaviorFlagsHigh = specification.BehaviorFlagsHigh,
            Effects = specification.Effects.Select((effect, slot) => effect with { Slot = slot }).ToList(),
        };
        // The element is kept only if some effect needs an element selector. In that case None
        // becomes Magic; if no effect needs one, the element is forced to None.
        var usesElement = canonical.Effects.Any(effect => registry.Effect(effect.EffectId).ElementSelectorRequired);
        canonical.Element = usesElement ? canonical.Element == ArenaSpellElementV01.None ? ArenaSpellElementV01.Magic : canonical.Element : ArenaSpellElementV01.None;
        // The target is raised to the highest MinimumTarget among the effects, and 0xFFFF counts
        // as no requirement. It is never lowered.
        var requiredTarget = canonical.Effects.Select(effect => Subtype(registry, effect.EffectId, effect.Subtype).MinimumTarget).Where(value => value != 0xFFFF).DefaultIfEmpty((ushort)0).Max();
        if ((byte)canonical.Target < requiredTarget) canonical.Target = (ArenaSpellTargetV01)(byte)requiredTarget;
        // The cost is computed after the target and element are adjusted, because the target feeds
        // the range factor.
        canonical.StoredPointCost = CalculateStoredPointCost(registry, registry.Class(classId), canonical);
        return canonical;
    }

    /// <summary>
    /// Result = (sum of scaled effect costs × range factor) &gt;&gt; 1, kept in 16 bits. For
    /// example, one effect with local cost 10 and coefficient 4 scales to (10×4)&gt;&gt;1=20. With
    /// target 2 and minimum target 1 the factor is 2+2-1=3, giving (20×3)&gt;&gt;1=30.
    /// </summary>
    public static ushort CalculateStoredPointCost(ArenaGlobalRpgRegistryV01 registry, ArenaClassDefinitionV01 arenaClass, ArenaCustomSpellSpecificationV01 specification)
    {
        ushort effectCost = 0;
        foreach (var effect in specification.Effects)
        {
            var subtype = Subtype(registry, effect.EffectId, effect.Subtype);
            var local = CalculateLocalEffectCost(subtype.FormulaId, effect, subtype.C0, subtype.C1, subtype.C2,
                specification.BehaviorFlagsLow, specification.BehaviorFlagsHigh);
            var coefficient = ClassEffectCoefficient(arenaClass.FullClassCode, effect.EffectId);
            // A coefficient of 0 leaves the local cost unscaled, and a coefficient of 2 has the
            // same effect because ×2>>1 cancels.
            var coefficientCost = coefficient == 0 ? local : (ushort)((local * coefficient) >>> 1);
            effectCost += coefficientCost;
        }
        var range = (byte)specification.Target;
        // The factor starts at 2 and each effect adds the amount by which the target exceeds that
        // effect's minimum target.
        ushort extraRange = 2;
        foreach (var effect in specification.Effects)
        {
            var required = Subtype(registry, effect.EffectId, effect.Subtype).MinimumTarget;
            if (required == 0xFFFF) required = 0;
            extraRange = (ushort)(extraRange + range - required);
        }
        return (ushort)((ushort)(effectCost * extraRange) >> 1);
    }

    internal static ushort TruncateToU16(uint value) => (ushort)value;

    /// <summary>
    /// Indexes a per-class table by effect id. Class codes without a table return 0, which leaves
    /// effect costs unscaled.
    /// </summary>
    private static byte ClassEffectCoefficient(byte fullClassCode, byte effectId) => fullClassCode switch
    {
        36 => new byte[] {2,4,2,1,4,2,2,0,0,1,1,1,1,1,0,2,2,2,2,2,1,2,2,2,2}[effectId],
        34 => new byte[] {1,1,2,4,1,2,2,0,0,1,1,4,4,2,0,2,2,2,2,2,4,1,2,2,2}[effectId],
        229 => new byte[] {1,4,2,2,2,1,2,0,0,2,2,2,2,2,2,1,1,2,1,1,2,2,2,2,2}[effectId],
        _ => 0,
    };

    /// <summary>
    /// Each formula combines the parameters with the subtype constants c0..c2. Every step wraps to
    /// 16 bits, and a zero divisor throws.
    /// </summary>
    public static ushort CalculateLocalEffectCost(int formulaId, ArenaSpellEffectSlotV01 parameters, ushort c0, ushort c1, ushort c2, byte behaviorFlagsLow = 0, byte behaviorFlagsHigh = 0)
    {
        ushort U16(uint value) => (ushort)value;
        ushort Add(ushort left, ushort right) => U16((uint)left + right);
        ushort Mul(ushort left, ushort right) => U16((uint)left * right);
        ushort Div(ushort numerator, ushort denominator) => denominator == 0 ? throw new InvalidDataException("SPELLMAKER_ZERO_DIVISOR") : (ushort)(numerator / denominator);
        // The product is formed at 32 bits before dividing, so only the quotient is truncated to
        // 16 bits.
        ushort MulDiv(ushort left, ushort right, ushort denominator) => denominator == 0 ? throw new InvalidDataException("SPELLMAKER_ZERO_DIVISOR") : U16((uint)(left * right) / denominator);
        var p0 = parameters.P0; var p1 = parameters.P1; var p2 = parameters.P2; var p3 = parameters.P3; var p4 = parameters.P4; var p5 = parameters.P5;
        // These are the averages of the two range pairs. For example, P0=10 and P1=20 give p01=15,
        // and P2=4 and P3=6 give p23=5.
        var p01 = (ushort)(Add(p0, p1) / 2); var p23 = (ushort)(Add(p2, p3) / 2);
        ushort Base34() => Add(Mul(c0, p0), Mul(c1, Div(p1, p4)));
        return formulaId switch
        {
            1 => Add(Mul(c0, p01), Mul(c1, Div(p23, p4))),
            2 => Add(Add(Mul(c0, p01), Mul(c1, Div(p23, p4))), Mul(c2, p5)),
            3 => Base34(),
            4 or 16 => MulDiv(Add(Base34(), Mul(c2, (ushort)(p5 / 6))), p2, p3),
            5 => MulDiv(Base34(), p5, p2),
            6 or 17 => MulDiv(Add(Mul(c0, p0), Mul(c1, (ushort)(p5 / 5))), p4, p1),
            7 or 13 => Mul(c0, p0),
            8 => Mul(Add(Mul(c0, p0), Mul(c1, p5)), (behaviorFlagsLow & 0x80) != 0 ? (ushort)2 : (ushort)1),
            9 => Mul(Base34(), 2),
            10 => MulDiv(Mul(Base34(), (behaviorFlagsHigh & 1) != 0 ? (ushort)1 : (ushort)4), p5, p2),
            11 => Base34(),
            12 => Add(Base34(), Mul(c2, p5)),
            14 => Add(Base34(), Mul(c2, Div(p5, p2))),
            15 => Add(Add(Mul(c0, p0), Mul(c1, (ushort)((ushort)(60 - p1) / 5))), Mul(c2, (ushort)(p4 / 30))),
            _ => throw new ArgumentOutOfRangeException(nameof(formulaId), formulaId, "Original spellmaker formula ID must be 1..17."),
        };
    }

    /// <summary>
    /// Integer division by level+1. For example, cost 30 at stored level 2 costs 10 magicka.
    /// </summary>
    public static int CalculateCustomSpellMagickaCost(ArenaCustomSpellSpecificationV01 specification, byte storedLevel)
        => specification.StoredPointCost / (storedLevel + 1);

    /// <summary>
    /// The doubled cost is truncated to 16 bits, so 40000 becomes 80000 mod 65536 = 14464.
    /// </summary>
    public static ushort CalculateCustomSpellServiceCost(ArenaCustomSpellSpecificationV01 specification)
        => (ushort)(specification.StoredPointCost * 2);

    public static ArenaSpellDefinitionV01 ToSpellDefinition(ArenaCustomSpellSpecificationV01 specification, int customSlot)
    {
        // Custom ids are 128 OR slot, and the checked cast throws if that does not fit in a byte.
        if (customSlot is < 0 or >= ArenaGlobalRpgAuthorityV01.CustomSpellCapacity) throw new ArgumentOutOfRangeException(nameof(customSlot));
        return new($"ARENA-CUSTOM-SPELL-{customSlot:D2}-V01",
            checked((byte)(128 | customSlot)),
            specification.Name, specification.Target, specification.Element, specification.StoredPointCost,
            specification.BehaviorFlagsLow, specification.BehaviorFlagsHigh, specification.Effects.ToArray());
    }

    public static ArenaSpellDefinitionV01 ResolveKnownSpell(
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 owner,
        byte spellId)
    {
        if (spellId < ArenaGlobalRpgAuthorityV01.OriginalSpellCount)
        {
            if (!owner.Spellbook.Contains(spellId)) throw new InvalidOperationException("SPELL_NOT_KNOWN");
            return registry.Spell(spellId);
        }
        // The low seven bits give the record index; bit 7 must be set, or the id is not a custom
        // spell.
        var slot = spellId & 127;
        if ((spellId & 128) == 0 || slot >= owner.CustomSpellRecordsBase64.Count) throw new InvalidOperationException("CUSTOM_SPELL_NOT_KNOWN");
        var record=Convert.FromBase64String(owner.CustomSpellRecordsBase64[slot]);
        return ToSpellDefinition(DeserializeCustomSpell(registry,record),slot);
    }

    /// <summary>
    /// Built-in spells come first in spellbook order, then custom records in slot order. Each
    /// record is decoded and checked again, so one bad record makes the whole call throw.
    /// </summary>
    public static IReadOnlyList<ArenaSpellDefinitionV01> KnownSpells(
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 owner)
        => owner.Spellbook.Select(spellId => registry.Spell(spellId))
            .Concat(owner.CustomSpellRecordsBase64.Select((record, slot) =>
                ToSpellDefinition(DeserializeCustomSpell(registry, Convert.FromBase64String(record)), slot))).ToArray();

    /// <summary>
    /// Validates first, so only a valid specification is written. Effect ids 41..43 start as 0xFF
    /// to mark empty slots.
    /// </summary>
    public static byte[] SerializeCustomSpell(ArenaGlobalRpgRegistryV01 registry, ArenaCustomSpellSpecificationV01 specification)
    {
        CreateCustomSpell(registry, specification);
        var record = new byte[ArenaGlobalRpgAuthorityV01.SpellRecordSize]; Array.Fill(record, (byte)0); record[41]=record[42]=record[43]=0xFF;
        // The name is written from offset 52. The three effects' values are stored as six
        // little-endian u16 arrays at offsets 0, 6, 12, 18, 24 and 30, with two bytes per slot.
        var name = Encoding.ASCII.GetBytes(specification.Name); Array.Copy(name, 0, record, 52, Math.Min(name.Length, 32));
        record[36] = (byte)specification.Target; record[38] = (byte)specification.Element;
        record[39] = specification.BehaviorFlagsLow; record[40] = specification.BehaviorFlagsHigh;
        for (var i = 0; i < specification.Effects.Count; i++)
        {
            var effect = specification.Effects[i];
            WriteU16(record, i * 2, effect.P0); WriteU16(record, 6 + i * 2, effect.P1);
            WriteU16(record, 12 + i * 2, effect.P2); WriteU16(record, 18 + i * 2, effect.P3);
            WriteU16(record, 24 + i * 2, effect.P4); WriteU16(record, 30 + i * 2, effect.P5);
            record[41 + i] = effect.EffectId; record[44 + i] = effect.Subtype; record[47 + i] = effect.AuxiliarySelector;
        }
        WriteU16(record, 50, specification.StoredPointCost);
        return record;
    }

    /// <summary>
    /// Reverses SerializeCustomSpell and then validates the result, so a malformed record throws
    /// instead of returning.
    /// </summary>
    public static ArenaCustomSpellSpecificationV01 DeserializeCustomSpell(ArenaGlobalRpgRegistryV01 registry, ReadOnlySpan<byte> record)
    {
        if (record.Length != ArenaGlobalRpgAuthorityV01.SpellRecordSize) throw new InvalidDataException("Custom spell record must be exactly 85 bytes.");
        // The name ends at the first zero byte within the 33 bytes from offset 52, or uses all 33
        // bytes if there is none.
        var nameLength = record.Slice(52,33).IndexOf((byte)0); if (nameLength < 0) nameLength = 33;
        var specification = new ArenaCustomSpellSpecificationV01
        {
            Name = Encoding.ASCII.GetString(record.Slice(52, nameLength)), Target=(ArenaSpellTargetV01)record[36], Element=(ArenaSpellElementV01)record[38],
            BehaviorFlagsLow=record[39], BehaviorFlagsHigh=record[40], StoredPointCost=ReadU16(record,50),
        };
        for (var i = 0; i < 3; i++)
        {
            // Empty slots are skipped but the index of each stored effect is kept. An empty slot
            // before a used one therefore fails the slot-order check during validation.
            var id = record[41+i]; if (id == 0xFF) continue;
            specification.Effects.Add(new(i,id,record[44+i],record[47+i],ReadU16(record,i*2),ReadU16(record,6+i*2),ReadU16(record,12+i*2),ReadU16(record,18+i*2),ReadU16(record,24+i*2),ReadU16(record,30+i*2)));
        }
        CreateCustomSpell(registry, specification); return specification;
    }
    /// <summary>
    /// Writes the low byte first, the little-endian order that ReadU16 reads back.
    /// </summary>
    private static void WriteU16(Span<byte> record, int offset, ushort value) { record[offset]=(byte)value; record[offset+1]=(byte)(value>>8); }
    private static ushort ReadU16(ReadOnlySpan<byte> record, int offset)=>(ushort)(record[offset]|(record[offset+1]<<8));
}
