/*
 * Turns a citizen dialogue request into resolved text. It picks a catalog section, either from the
 * entity index and repeat flag or from an explicit rumor section. It then draws a line from that
 * section with the caller's shared generator, builds a token context from world data, and passes
 * the chosen line to the resolver. The generator is used in a fixed order: the line pick happens
 * first, and only then is the context built, which reads the generator's state and also receives
 * the generator itself. The returned resolution records the generator state before and after the
 * call and how many draws the whole call used. Name generation is handed to the name runtime along
 * with the catalog's name chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.Population;

public sealed class ArenaCitizenDialogueBridgeV01
{
    public const string RuntimeAction = "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01";
    private readonly ArenaCitizenDialogueCatalogV01 catalog;
    /// <summary>
    /// One resolver instance is created per bridge and reused by every call.
    /// </summary>
    private readonly ArenaCitizenDialogueResolverV01 resolver = new();

    public ArenaCitizenDialogueBridgeV01(ArenaCitizenDialogueCatalogV01 catalog)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public ArenaCitizenDialogueResolutionV01 Resolve(
        ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        // Resolve derives the section from the context and then delegates to ResolveSection.
        // ResolveSection checks for null again, because callers may also reach it directly.
        int section = SelectSection(
            request.Context.SemanticRole,
            request.Context.OriginalEntityIndex,
            request.RepeatInteraction);
        return ResolveSection(section, request, rng);
    }

    /// <summary>
    /// Skips SelectSection: true gives section 160 and false gives 159, and the repeat flag never
    /// shifts these sections. Null checks happen inside ResolveSection.
    /// </summary>
    public ArenaCitizenDialogueResolutionV01 ResolveRumor(
        bool work, ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        return ResolveSection(
            work ? ArenaCitizenConversationAuthorityV01.WorkRumorSection
                 : ArenaCitizenConversationAuthorityV01.GeneralRumorSection,
            request, rng);
    }

    public ArenaCitizenDialogueResolutionV01 ResolveSection(
        int section, ArenaCitizenDialogueRequestV01 request, ArenaCitizenRngV01 rng)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (rng is null) throw new ArgumentNullException(nameof(rng));
        IReadOnlyList<string> lines = catalog.RequireSection(section);
        // The state and counter are captured before any draw. The resolution therefore covers the
        // line pick, the context building and whatever the resolver itself draws.
        uint rngBefore = rng.State;
        ulong mutationBefore = rng.ConsumptionCount;
        // Example: a draw of 1003 from a 7-line section gives 1003 % 7 = 2, so the third line is
        // used.
        int selected = rng.NextUInt16() % lines.Count;
        // The context is built after the line pick, so the oath index comes from the state left by
        // that pick.
        ArenaCitizenDialogueContextV01 context = BuildContext(request.Context, rng);
        var (text, finalGender, receipt) = resolver.Resolve(lines[selected], context);
        return new ArenaCitizenDialogueResolutionV01(
            text, finalGender, receipt, section, selected,
            request.RepeatInteraction, rngBefore, rng.State,
            rng.ConsumptionCount - mutationBefore);
    }

    public string GenerateCitizenName(
        int raceId, ArenaCitizenDialogueGenderV01 gender, ushort nameSeed)
    {
        return ArenaCitizenNameRuntimeV01.GenerateHumanName(
            raceId, gender, nameSeed, catalog.NameChunks);
    }

    /// <summary>
    /// Known entity indices take precedence. Only an unlisted or null index falls back to the role
    /// test, where any role containing "MUSIC" (case-insensitive) maps to 112, the same section as
    /// 24 and 25. Anything else maps to 100.
    /// </summary>
    public static int SelectSection(string semanticRole, int? originalEntityIndex, bool repeat)
    {
        int initial = originalEntityIndex switch
        {
            16 => 106, 17 => 104,
            18 or 19 or 20 or 30 => 107,
            22 or 23 => 108, 24 or 25 => 112, 26 => 111,
            28 => 109, 29 => 105, 31 => 110,
            _ when semanticRole.Contains("MUSIC", StringComparison.OrdinalIgnoreCase) => 112,
            _ => 100
        };
        // A repeat interaction shifts the section by 15. For example, index 17 gives 104, or 119
        // on a repeat.
        return repeat ? initial + 15 : initial;
    }

    private ArenaCitizenDialogueContextV01 BuildContext(
        ArenaCitizenDialogueWorldContextV01 source, ArenaCitizenRngV01 rng)
    {
        string occupation = source.Occupation;
        string occupationDescription = source.OccupationDescription;
        string joke = source.Joke;
        string oath = source.Oath;
        // Only citizens from the transient pool get this override: the world-supplied occupation,
        // description, joke and oath are replaced with catalog picks. These picks are derived
        // deterministically from the pool ordinal, the tick counter and the current generator
        // state.
        if (source.TransientCitizenPoolOrdinal is { } ordinal)
        {
            ushort targetRecord = ArenaCitizenAuthorityV01.SourceTargetRecordOffset(ordinal);
            // The occupation seed drops the top bit of the 16-bit record, while the description
            // seed keeps it. For example, 0x8005 gives 0x0005 for the occupation and 0x8005 for
            // the description.
            int occupationIndex = SourceIndex(targetRecord & 0x7FFFu, catalog.Occupations.Count);
            occupation = catalog.RequireOccupation(occupationIndex);
            int descriptionIndex = SourceIndex(targetRecord, catalog.OccupationDescriptions.Count);
            IReadOnlyList<string> descriptions = catalog.RequireOccupationDescriptions(descriptionIndex);
            // The description and the joke are both seeded from the same tick counter, so their
            // raw draws are identical before each modulo.
            occupationDescription = descriptions[SourceIndex(source.SourcePitTickCounter, descriptions.Count)];
            joke = catalog.RequireJoke(SourceIndex(source.SourcePitTickCounter, catalog.Jokes.Count));
            // The unsigned comparison rejects negative indices and indices past the end in one
            // test, and it runs before OathsByProvince is indexed.
            if ((uint)source.ProvinceIndex >= (uint)catalog.OathsByProvince.Count)
                throw new ArgumentOutOfRangeException(nameof(source.ProvinceIndex));
            // SourceIndex seeds a separate generator from the current state, so the shared
            // generator is not stepped by this pick.
            oath = catalog.RequireOath(source.ProvinceIndex,
                SourceIndex(rng.State, catalog.OathsByProvince[source.ProvinceIndex].Count));
        }
        var context = new ArenaCitizenDialogueContextV01(
                source.PlayerFullName, source.PlayerGender, rng)
            {
                InitialDialogueGender = source.CitizenGender,
                CurrentCitySeed = source.CitySeed,
                CurrentCityQuarter = source.CityQuarter,
                WeatherByQuarter = source.WeatherByQuarter,
            }
            .Set("%n", source.CitizenName)
            .Set("%cn", source.CityName)
            .Set("%ct", source.CityType)
            .Set("%ra", source.PlayerRaceName)
            .Set("%lp", source.ProvinceName)
            .Set("%fn", source.CitizenName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)[0])
            .Set("%pcf", source.PlayerFullName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)[0]);
        // Blank values leave the token unset rather than setting it to an empty or whitespace
        // string.
        SetIfPresent(context, "%hc", source.HomeCityName);
        SetIfPresent(context, "%en", source.EquipmentShopName);
        SetIfPresent(context, "%t", source.RulerTitle);
        SetIfPresent(context, "%rf", source.RulerName);
        SetIfPresent(context, "%tem", source.TempleName);
        SetIfPresent(context, "%oc", occupation);
        SetIfPresent(context, "%doc", occupationDescription);
        SetIfPresent(context, "%jok", joke);
        SetIfPresent(context, "%oth", oath);
        SetIfPresent(context, "%sn", source.SnakeName);
        return context;
    }

    /// <summary>
    /// Uses the first 16-bit draw of a fresh generator, so the same seed and maximum always give
    /// the same index. A maximum of zero or less throws before any modulo.
    /// </summary>
    private static int SourceIndex(uint seed, int exclusiveMaximum)
    {
        if (exclusiveMaximum <= 0) throw new ArgumentOutOfRangeException(nameof(exclusiveMaximum));
        return new ArenaCitizenRngV01(seed).NextUInt16() % exclusiveMaximum;
    }

    private static void SetIfPresent(
        ArenaCitizenDialogueContextV01 context, string sourceSpelling, string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) context.Set(sourceSpelling, value);
    }
}
