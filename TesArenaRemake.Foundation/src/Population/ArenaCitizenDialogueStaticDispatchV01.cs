/*
 * Resolves the `%` token at a given offset in dialogue text to a handler offset, using a fixed
 * table grouped by the letter after `%`. TryDispatch checks for `%` and a lowercase initial, tries
 * that letter's three- and four-character rows, and, when a run of letters matches none, gives the
 * whole run the shared fallback handler. After "%cn" or "%g" one listed digit is consumed with the
 * token. The table, its grouping and the terminal fallback rows are built once and never change,
 * so a result depends only on the text and offset.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>Exact classic static `%` dispatch and per-initial terminal fallback rows.</summary>
public static class ArenaCitizenDialogueStaticDispatchV01
{
    public const string AuthorityId = "BB-NPC-01-EXACT-STATIC-DISPATCH";
    /// <summary>
    /// Shared by every fallback match and by the bare single-letter rows that list the same value.
    /// </summary>
    private const ushort FallbackHandlerOffset = 0x103C;

    /// <summary>
    /// Order is significant: within each initial the bare two-character token comes first, and
    /// TryDispatch takes it as the default and then tries the later rows in this order, stopping at
    /// the first hit. Handler offsets are not unique ("%ne" and "%nr" share one), so a row cannot
    /// be found by its offset.
    /// </summary>
    private static readonly ArenaCitizenDialogueDispatchRowV01[] ExactRowData =
    [
        new("%a", 0x0179, 0x76BA), new("%adj", 0x01F0, 0x76BE), new("%adn", 0x0184, 0x76C2), new("%adv", 0x01E7, 0x76C6),
        new("%amn", 0x01F9, 0x76CA), new("%an", 0x02B3, 0x76CE), new("%at", 0x0290, 0x76D2), new("%art", 0x025E, 0x76D6),
        new("%apr", 0x02D7, 0x76DA), new("%arc", 0x0277, 0x76DE), new("%b", 0x103C, 0x76E6), new("%ba", 0x02E5, 0x76EA),
        new("%c", 0x103C, 0x76F2), new("%ccs", 0x03F2, 0x76F6), new("%cll", 0x03D1, 0x76FA), new("%cn", 0x02F1, 0x76FE),
        new("%cp", 0x03DF, 0x7702), new("%ct", 0x03C3, 0x7706), new("%d", 0x103C, 0x770E), new("%da", 0x0400, 0x7712),
        new("%de", 0x0446, 0x7716), new("%des", 0x0466, 0x771A), new("%di", 0x046F, 0x771E), new("%dit", 0x04A9, 0x7722),
        new("%doc", 0x04E4, 0x7726), new("%ds", 0x0513, 0x772A), new("%du", 0x058A, 0x772E), new("%dnl", 0x04C5, 0x7732),
        new("%e", 0x103C, 0x773A), new("%ef", 0x05A7, 0x773E), new("%en", 0x05DC, 0x7742), new("%f", 0x103C, 0x774A),
        new("%fq", 0x06A1, 0x774E), new("%fn", 0x066E, 0x7752), new("%g", 0x06DA, 0x775A), new("%h", 0x103C, 0x7762),
        new("%hc", 0x070D, 0x7766), new("%hod", 0x071E, 0x776A), new("%i", 0x103C, 0x7772), new("%j", 0x103C, 0x777A),
        new("%jok", 0x075F, 0x777E), new("%k", 0x103C, 0x7786), new("%l", 0x103C, 0x778E), new("%lp", 0x0778, 0x7792),
        new("%m", 0x103C, 0x779A), new("%mi", 0x0786, 0x779E), new("%mn", 0x079F, 0x77A2), new("%mpr", 0x07B9, 0x77A6),
        new("%mqt", 0x07C7, 0x77AA), new("%mt", 0x07E2, 0x77AE), new("%n", 0x07F1, 0x77B6), new("%nap", 0x0840, 0x77BA),
        new("%nc", 0x0866, 0x77BE), new("%ncl", 0x088D, 0x77C2), new("%ne", 0x08A4, 0x77C6), new("%nh", 0x08D1, 0x77CA),
        new("%nhd", 0x08EE, 0x77CE), new("%nr", 0x08A4, 0x77D2), new("%nt", 0x094F, 0x77D6), new("%o", 0x0A72, 0x77DE),
        new("%oap", 0x0A8E, 0x77E2), new("%oc", 0x0AB2, 0x77E6), new("%omq", 0x0AC8, 0x77EA), new("%opp", 0x0AF3, 0x77EE),
        new("%oth", 0x0B2B, 0x77F2), new("%p", 0x103C, 0x77FA), new("%pcn", 0x0B99, 0x77FE), new("%pcf", 0x0B7D, 0x7802),
        new("%pre", 0x0BA6, 0x7806), new("%q", 0x103C, 0x780E), new("%qc", 0x0C0C, 0x7812), new("%qt", 0x07C7, 0x7816),
        new("%qf", 0x0BAF, 0x781A), new("%qmn", 0x0C20, 0x781E), new("%r", 0x0C50, 0x7826), new("%ra", 0x0C72, 0x782A),
        new("%rcn", 0x0CC7, 0x782E), new("%rf", 0x0C80, 0x7832), new("%rpn", 0x0CDA, 0x7836), new("%s", 0x103C, 0x783E),
        new("%sn", 0x0D2A, 0x7842), new("%st", 0x0CED, 0x7846), new("%suf", 0x0D21, 0x784A), new("%t", 0x0D47, 0x7852),
        new("%tan", 0x0D68, 0x7856), new("%tc", 0x0D7A, 0x785A), new("%tem", 0x0D8C, 0x785E), new("%tg", 0x0E9E, 0x7862),
        new("%ti", 0x058A, 0x7866), new("%tl", 0x0EB4, 0x786A), new("%tq", 0x0FF7, 0x786E), new("%tt", 0x1029, 0x7872),
        new("%u", 0x103C, 0x787A), new("%v", 0x103C, 0x7882), new("%w", 0x103C, 0x788A), new("%x", 0x103C, 0x7892),
        new("%y", 0x103C, 0x789A), new("%z", 0x103C, 0x78A2)
    ];

    /// <summary>
    /// Builds one row per letter 'a' to 'z'; the index of each letter picks its value from the
    /// 26-entry inline list, and every row carries FallbackHandlerOffset.
    /// </summary>
    private static readonly ArenaCitizenDialogueTerminalFallbackRowV01[] TerminalFallbackData =
        Enumerable.Range('a', 26).Select((value, index) => new ArenaCitizenDialogueTerminalFallbackRowV01(
            (char)value,
            FallbackHandlerOffset,
            new ushort[] { 0x76E2, 0x76EE, 0x770A, 0x7736, 0x7746, 0x7756, 0x775E, 0x776E, 0x7776, 0x7782, 0x778A, 0x7796, 0x77B2, 0x77DA, 0x77F6, 0x780A, 0x7822, 0x783A, 0x784E, 0x7876, 0x787E, 0x7886, 0x788E, 0x7896, 0x789E, 0x78A6 }[index])).ToArray();

    public static IReadOnlyList<ArenaCitizenDialogueDispatchRowV01> ExactRows => ExactRowData;
    public static IReadOnlyList<ArenaCitizenDialogueTerminalFallbackRowV01> TerminalFallbacks => TerminalFallbackData;

    public static bool TryDispatch(string source, int percentOffset, out ArenaCitizenDialogueDispatchMatchV01 match)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Casting to uint also rejects negative offsets, since they become large unsigned values.
        if ((uint)percentOffset >= (uint)source.Length || source[percentOffset] != '%')
        {
            match = null!;
            return false;
        }
        var initialOffset = percentOffset + 1;
        // Only lowercase initials are accepted; `%` at the end of the text or before an uppercase
        // letter, digit or space gives false.
        if (initialOffset >= source.Length || source[initialOffset] < 'a' || source[initialOffset] > 'z')
        {
            match = null!;
            return false;
        }

        var initial = source[initialOffset];
        if (!RowsByInitial.Value.TryGetValue(initial, out var initialRows))
        {
            match = null!;
            return false;
        }

        // Starts as the bare token, for example "%a" with length 2, which stands when the next
        // character is not a continuation letter, as in "%a," or "%g2".
        var selected = initialRows[0];
        var selectedLength = 2;
        var fallback = false;
        var afterInitial = initialOffset + 1;
        // A continuation letter must either complete a listed row or send the match to fallback;
        // it never stays as plain text after a two-character token.
        if (afterInitial < source.Length && IsExactSuffixContinuation(source[afterInitial]))
        {
            var exact = false;
            // A row whose third character matches is taken at length 3 when the text stops there,
            // even if the row has four characters: "%ad " selects "%adj", the first such row,
            // while "%amn" matches "%amn" at length 4 and "%anx" skips "%an" and moves on.
            foreach (var candidate in initialRows.Skip(1))
            {
                var suffix = candidate.Token.AsSpan(2);
                if (suffix.IsEmpty || suffix[0] != source[afterInitial]) continue;
                var followingOffset = afterInitial + 1;
                if (followingOffset >= source.Length || !IsExactSuffixContinuation(source[followingOffset]))
                {
                    selected = candidate;
                    selectedLength = 3;
                    exact = true;
                    break;
                }
                if (suffix.Length == 2 && suffix[1] == source[followingOffset])
                {
                    selected = candidate;
                    selectedLength = 4;
                    exact = true;
                    break;
                }
            }
            // Consumes the whole lowercase run: "%is" becomes token "%is", length 3, with the
            // fallback handler, because 'i' has only the bare row.
            if (!exact)
            {
                fallback = true;
                var end = afterInitial;
                while (end < source.Length && source[end] is >= 'a' and <= 'z') end++;
                selectedLength = end - percentOffset;
            }
        }

        var normalizedToken = fallback ? source.Substring(percentOffset, selectedLength) : selected.Token;
        var handlerOffset = fallback ? FallbackHandlerOffset : selected.HandlerOffset;
        var numericLength = 0;
        // Digits are folded in only for exact matches: "%cn2" and "%g3" consume one more character
        // while the token stays "%cn" or "%g".
        if (!fallback && percentOffset + selectedLength < source.Length)
        {
            var next = source[percentOffset + selectedLength];
            if ((normalizedToken == "%cn" && next == '2') ||
                (normalizedToken == "%g" && next is '2' or '3'))
                numericLength = 1;
        }
        var consumedText = source.Substring(percentOffset, selectedLength + numericLength);
        match = new ArenaCitizenDialogueDispatchMatchV01(
            percentOffset,
            normalizedToken,
            consumedText,
            handlerOffset,
            selectedLength,
            numericLength,
            fallback);
        return true;
    }

    private static bool IsExactSuffixContinuation(char value) => value is >= 'a' and < 'z';

    /// <summary>
    /// Built on first use, after ExactRowData is set; GroupBy keeps table order inside each group,
    /// which the first-row default and the first-hit search depend on.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<char, IReadOnlyList<ArenaCitizenDialogueDispatchRowV01>>> RowsByInitial =
        new(() => ExactRowData.GroupBy(row => row.Token[1]).ToDictionary(group => group.Key, group => (IReadOnlyList<ArenaCitizenDialogueDispatchRowV01>)group.ToArray()));
}
