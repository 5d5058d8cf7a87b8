/*
 * Builds a citizen name deterministically from a race id, a gender and a 16-bit seed. Each race
 * has per-gender rule lists, and each rule either appends a literal, always picks a chunk, or
 * picks a chunk only if a percentage roll passes. Every roll and pick draws from the same
 * multiplicative state in rule order. Because of this, changing a rule list, its order or a chance
 * value changes every name produced for that race.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Population;

public static class ArenaCitizenNameRuntimeV01
{
    /// <summary>
    /// Builds a name from the race's rule list, the first for males and the second for females,
    /// drawing every chunk from one generator seeded with the name seed.
    /// </summary>
    public static string GenerateHumanName(int raceId, ArenaCitizenDialogueGenderV01 gender, ushort nameSeed,
        IReadOnlyList<List<string>> chunks)
    {
        if ((uint)raceId >= (uint)Rules.Length) throw new ArgumentOutOfRangeException(nameof(raceId));
        if (gender is not (ArenaCitizenDialogueGenderV01.Male or ArenaCitizenDialogueGenderV01.Female))
            throw new ArgumentOutOfRangeException(nameof(gender));
        var nameState = new NameState { state = nameSeed, chunks = chunks ?? throw new ArgumentNullException(nameof(chunks)) };
        var name = new System.Text.StringBuilder();
        // Chunk and literal rules never roll. A chance rule rolls NextUInt16 % 100 and passes when
        // the result is below Chance, so 75 passes on rolls 0 to 74. A failed roll still uses up a
        // draw, which shifts every later pick.
        foreach (var rule in Rules[raceId][(int)gender])
        {
            if (rule.Type == RuleType.Literal) name.Append(rule.Literal);
            else if (rule.Type == RuleType.Chunk || NextUInt16(ref nameState) % 100 < rule.Chance)
                name.Append(PickChunk(rule.Chunk, ref nameState));
        }
        return name.ToString();
    }

    /// <summary>
    /// The factories fill unused fields with -1 or an empty string, and only the field matching
    /// Type is read.
    /// </summary>
    private readonly record struct Rule(RuleType Type, int Chunk, string Literal, int Chance)
    {
        public static Rule C(int value) => new(RuleType.Chunk, value, "", -1);
        public static Rule L(string value) => new(RuleType.Literal, -1, value, -1);
        public static Rule P(int value, int chance) => new(RuleType.Chance, value, "", chance);
    }

    private enum RuleType
    {
        Chunk,
        Literal,
        Chance
    }

    /// <summary>
    /// Indexed by race id and then gender, with eight races in all. Race 1 has no space literal,
    /// and its female list adds chunk 10. Race 2 appends "sen" to the surname. Every race can be
    /// used only if chunks has entries up to index 46.
    /// </summary>
    private static readonly Rule[][][] Rules =
    [
        [
            [Rule.C(0), Rule.C(1), Rule.L(" "), Rule.C(4), Rule.C(5)],
            [Rule.C(2), Rule.C(3), Rule.L(" "), Rule.C(4), Rule.C(5)],
        ],
        [
            [Rule.C(6), Rule.C(7), Rule.C(8), Rule.P(9, 75)],
            [Rule.C(6), Rule.C(7), Rule.C(8), Rule.P(9, 75), Rule.C(10)],
        ],
        [
            [Rule.C(11), Rule.C(12), Rule.L(" "), Rule.C(15), Rule.C(16), Rule.L("sen")],
            [Rule.C(13), Rule.C(14), Rule.L(" "), Rule.C(15), Rule.C(16), Rule.L("sen")],
        ],
        [
            [Rule.C(17), Rule.C(18), Rule.L(" "), Rule.C(21), Rule.C(22)],
            [Rule.C(19), Rule.C(20), Rule.L(" "), Rule.C(21), Rule.C(22)],
        ],
        [
            [Rule.C(23), Rule.C(24), Rule.L(" "), Rule.C(27), Rule.C(28)],
            [Rule.C(25), Rule.C(26), Rule.L(" "), Rule.C(27), Rule.C(28)],
        ],
        [
            [Rule.C(29), Rule.C(30), Rule.L(" "), Rule.C(33), Rule.C(34)],
            [Rule.C(31), Rule.C(32), Rule.L(" "), Rule.C(33), Rule.C(34)],
        ],
        [
            [Rule.C(35), Rule.C(36), Rule.L(" "), Rule.C(39), Rule.C(40)],
            [Rule.C(37), Rule.C(38), Rule.L(" "), Rule.C(39), Rule.C(40)],
        ],
        [
            [Rule.C(41), Rule.C(42), Rule.L(" "), Rule.C(45), Rule.C(46)],
            [Rule.C(43), Rule.C(44), Rule.L(" "), Rule.C(45), Rule.C(46)],
        ],
    ];

    private struct NameState
    {
        public uint state;
        public IReadOnlyList<List<string>> chunks;
    }

    private static ushort NextUInt16(ref NameState nameState)
    {
        // The state is multiplied with no increment and wraps at 32 bits. For example, seed 1
        // becomes 7143469, whose top 16 bits give 109. A seed of 0 stays 0, so every pick takes a
        // chunk's first entry and every chance roll passes.
        nameState.state = nameState.state * 7143469u;
        return (ushort)(nameState.state >> 16);
    }

    private static string PickChunk(int chunk, ref NameState nameState)
    {
        // A missing or empty chunk list throws, with the chunk number in the message, before any
        // modulo is taken.
        if ((uint)chunk >= (uint)nameState.chunks.Count || nameState.chunks[chunk].Count == 0)
            throw new InvalidOperationException($"CITIZEN_NAME_CHUNK_REQUIRED:{chunk}");
        return nameState.chunks[chunk][NextUInt16(ref nameState) % nameState.chunks[chunk].Count];
    }
}
