namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The shared RPG generator, the same source generator as the loot compiler's: every draw
/// multiplies the state by 7143469 modulo 2^32, counts one consumption and yields the high 16
/// bits. A zero seed would keep the state at zero forever, so it is replaced by 1.
/// </summary>
public sealed class ArenaRpgRngV01
{
    public ArenaRpgRngV01(uint seed) => State = seed == 0 ? 1u : seed;

    public uint State { get; private set; }
    public ulong ConsumptionCount { get; set; }

    public ushort NextUInt16()
    {
        unchecked { State *= 7143469u; }
        ConsumptionCount++;
        return (ushort)(State >> 16);
    }

    /// <summary>One draw, reduced modulo the bound: 0..upperExclusive-1.</summary>
    public int NextBelow(int upperExclusive)
    {
        if (upperExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(upperExclusive));
        return NextUInt16() % upperExclusive;
    }

    /// <summary>One draw in minimum..maximum, both ends included.</summary>
    public int NextInclusive(int minimum, int maximum) => minimum + NextBelow(maximum - minimum + 1);
}
