/*
 * Converts between encoded attribute values and display percents with rounding, and holds the
 * level threshold, fatigue, healing and casting formulas used by the character and recovery
 * runtimes.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public static class ArenaGlobalRpgMathV01
{
    /// <summary>
    /// Rounds halves up: 128 gives 12800/256 = 50 exactly, while 1 gives 100/256, which stays 0.
    /// </summary>
    public static int EncodedToPercentUnsigned(int value)
    {
        var scaled = unchecked((uint)((ushort)value * 100));
        var q = Math.DivRem(scaled, 256, out var rem);
        return checked((int)(q + (rem >= 128 ? 1u : 0u)));
    }
    public static int PercentToEncodedUnsigned(int value)
    {
        var scaled = unchecked((uint)((ushort)value * 256));
        var q = Math.DivRem(scaled, 100, out var rem);
        return checked((int)(q + (rem >= 50 ? 1u : 0u)));
    }
    public static int EncodedToPercentSigned(int value) => RoundSignedDivision(checked(value * 100), 256);
    public static int PercentToEncodedSigned(int value) => RoundSignedDivision(checked(value * 256), 100);
    /// <summary>
    /// Division truncates toward zero, so 166 gives 2 and 100 gives 0.
    /// </summary>
    public static int EnduranceHealModifier(byte encodedEndurance) => (encodedEndurance - 116) / 25;

    /// <summary>
    /// Rounds halves away from zero: -150/100 gives -2 and -130/100 gives -1.
    /// </summary>
    public static int RoundSignedDivision(int numerator, int denominator)
    {
        var q = numerator / denominator;
        if (Math.Abs(numerator % denominator) * 2 >= denominator) q += Math.Sign(numerator);
        return q;
    }

    /// <summary>
    /// Starting from the seed, each level multiplies by 30/16 through level 8 and by 24/16 beyond,
    /// truncating each step; seed 100 gives 187 at level 1 and 350 at level 2.
    /// </summary>
    public static uint ExperienceThreshold(ushort seed, int candidateLevel)
    {
        if (candidateLevel < 0) throw new ArgumentOutOfRangeException(nameof(candidateLevel));
        uint threshold = seed;
        for (var level = 1; level <= candidateLevel; level++)
        {
            var multiplier = level <= 8 ? 30u : 24u;
            threshold = unchecked(threshold * multiplier >> 4);
        }
        return threshold;
    }

    /// <summary>
    /// Counts consecutive thresholds reached, capped at 255: seed 100 and 200 experience pass 100
    /// and 187 but not 350, giving 2.
    /// </summary>
    public static byte LevelForExperience(ushort seed, uint experience)
    {
        byte level = 0;
        for (var candidate = 0; candidate < 255; candidate++)
        {
            if (experience < ExperienceThreshold(seed, candidate)) break;
            level = checked((byte)Math.Min(candidate + 1, 255));
        }
        return level;
    }

    public static int CastingCost(ushort storedPointCost, byte storedLevel) => storedPointCost / (storedLevel + 1);
    /// <summary>
    /// Encoded 128 and 128 give 256&lt;&lt;6 = 16384 stored and 100 displayed.
    /// </summary>
    public static int FatigueStored(byte strength, byte endurance) => unchecked((ushort)((strength + endurance) << 6));
    public static int FatigueDisplay(byte strength, byte endurance) => (int)Math.Round((strength + endurance) * 100.0 / 256.0, MidpointRounding.AwayFromZero);
}
