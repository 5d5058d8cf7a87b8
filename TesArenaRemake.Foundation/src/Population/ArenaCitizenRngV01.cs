namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The citizen generator: the state is multiplied by 7143469 modulo 2^32 on every draw, which
/// returns the high 16 bits and counts one consumption. A zero state stays zero.
/// </summary>
public sealed class ArenaCitizenRngV01
{
    public ArenaCitizenRngV01(uint seed, ulong consumptionCount = 0)
    {
        State = seed;
        ConsumptionCount = consumptionCount;
    }

    public uint State { get; set; }
    public ulong ConsumptionCount { get; set; }

    public ushort NextUInt16()
    {
        unchecked { State *= 7143469u; }
        ConsumptionCount++;
        return (ushort)(State >> 16);
    }
}
