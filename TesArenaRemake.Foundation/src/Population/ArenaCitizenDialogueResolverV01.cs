namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The values that fill the `%` tokens of one spoken line. A token may carry the gender of the
/// person it names; writing it switches the pronouns that follow to that gender.
/// </summary>
public sealed class ArenaCitizenDialogueContextV01
{
    private readonly Dictionary<string, (string Value, ArenaCitizenDialogueGenderV01? Gender)> values =
        new(StringComparer.Ordinal);

    public ArenaCitizenDialogueContextV01(string playerFullName, ArenaCitizenDialogueGenderV01 playerGender,
        ArenaCitizenRngV01 rng)
    {
        Rng = rng ?? throw new ArgumentNullException(nameof(rng));
        Set("%pcn", playerFullName, playerGender);
    }

    public ArenaCitizenRngV01 Rng { get; }
    public ArenaCitizenDialogueGenderV01 InitialDialogueGender { get; init; }
    public uint CurrentCitySeed { get; init; }
    public byte CurrentCityQuarter { get; init; }
    public IReadOnlyList<byte> WeatherByQuarter { get; init; } = [];

    /// <summary>A null value is written as empty text.</summary>
    public ArenaCitizenDialogueContextV01 Set(string token, string? value, ArenaCitizenDialogueGenderV01? gender = null)
    {
        values[token] = (value ?? "", gender);
        return this;
    }

    public bool TryGet(string token, out string value, out ArenaCitizenDialogueGenderV01? gender)
    {
        bool found = values.TryGetValue(token, out var entry);
        (value, gender) = found ? entry : ("", null);
        return found;
    }
}

/// <summary>
/// Fills a template's `%` tokens through the static dispatch table. "%g" gives he/she/it, "%g2"
/// him/her/it and "%g3" his/her/its in the current gender; a token with no value is left as
/// written. Every token found is reported in order.
/// </summary>
public sealed class ArenaCitizenDialogueResolverV01
{
    public (string Text, ArenaCitizenDialogueGenderV01 FinalGender, IReadOnlyList<ArenaCitizenDialogueDispatchMatchV01> Steps)
        Resolve(string template, ArenaCitizenDialogueContextV01 context)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(context);
        var text = new System.Text.StringBuilder(template.Length);
        var steps = new List<ArenaCitizenDialogueDispatchMatchV01>();
        var gender = context.InitialDialogueGender;
        for (int offset = 0; offset < template.Length;)
        {
            if (!ArenaCitizenDialogueStaticDispatchV01.TryDispatch(template, offset, out var match))
            {
                text.Append(template[offset++]);
                continue;
            }
            steps.Add(match);
            offset += match.ConsumedText.Length;
            if (match.NormalizedToken == "%g")
            {
                text.Append(Pronoun(gender, match.ConsumedText));
            }
            else if (context.TryGet(match.ConsumedText, out var value, out var tokenGender)
                     || context.TryGet(match.NormalizedToken, out value, out tokenGender))
            {
                text.Append(value);
                gender = tokenGender ?? gender;
            }
            else
            {
                text.Append(match.ConsumedText);
            }
        }
        return (text.ToString(), gender, steps);
    }

    private static string Pronoun(ArenaCitizenDialogueGenderV01 gender, string consumedText)
    {
        int form = consumedText.EndsWith('2') ? 1 : consumedText.EndsWith('3') ? 2 : 0;
        return gender switch
        {
            ArenaCitizenDialogueGenderV01.Male => new[] { "he", "him", "his" }[form],
            ArenaCitizenDialogueGenderV01.Female => new[] { "she", "her", "her" }[form],
            _ => new[] { "it", "it", "its" }[form],
        };
    }
}

public sealed record ArenaCitizenDialogueResolutionV01(
    string Text,
    ArenaCitizenDialogueGenderV01 FinalGender,
    IReadOnlyList<ArenaCitizenDialogueDispatchMatchV01> Steps,
    int Section,
    int TemplateIndex,
    bool RepeatInteraction,
    uint RngPrestate,
    uint RngPoststate,
    ulong RngConsumptionCount);
