/*
 * Turns a citizen conversation request into dialogue text. The static authority holds the menu
 * lists, the rumor and "Where is" section numbers, the direction templates and the grid math that
 * turns player and target positions into a distance and one of eight compass words. The bridge
 * picks a section from the citizen's entity index and the repeat flag, draws a template from it
 * with the caller's RNG, and builds a substitution context from the world state and catalog. It
 * then hands the template and context to the resolver. Every public resolve path records the RNG
 * state before the draw, the state after, and how many draws were consumed, so a result can be
 * replayed.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>Immutable request for a citizen conversation menu.</summary>
public sealed record ArenaCitizenDialogueRequestV01(
    string StableCitizenId,
    bool RepeatInteraction,
    ArenaCitizenDialogueWorldContextV01 Context);

/// <summary>Citizen conversation menus, response pools and "Where is" direction rules.</summary>
public static class ArenaCitizenConversationAuthorityV01
{
    public const int AskAboutMenuPhysical = 343843;
    public const int CityWhereIsMenuPhysical = 344019;
    public const int WildernessWhereIsMenuPhysical = 344117;
    /// <summary>
    /// Rumor sections are chosen by ResolveRumor, and "Where is" sections only tag the result of
    /// ResolveWhereIs, whose templates come from the lists below rather than from the catalog.
    /// </summary>
    public const int GeneralRumorSection = 159;
    public const int WorkRumorSection = 160;
    public const int WhereIsFarSection = 260;
    public const int WhereIsNearSection = 261;
    /// <summary>
    /// The bound is exclusive: a distance of 15 cells gets a map inscription, while 16 gets a
    /// compass direction.
    /// </summary>
    public const int WhereIsNearDistanceExclusive = 16;
    public const string WildernessCityOnlyResponse = "That's in the city...";
    public const string WildernessUnknownResponse = "I have no idea. Try asking in town.";
    public const string CityUnknownResponse = "I'm not sure. Try asking someone outside.";

    public static readonly IReadOnlyList<string> AskAboutChoices =
        ["Who are you?", "Where is...", "Rumors...", "Exit"];
    public static readonly IReadOnlyList<string> RumorChoices = ["General", "Work", "Back"];
    public static readonly IReadOnlyList<string> CityWhereIsChoices =
        ["Inn", "Temple", "Equipment Store", "Mages Guild", "Palace", "City gates", "Nearest Inn", "Nearest Temple", "Nearest Store"];
    public static readonly IReadOnlyList<string> WildernessWhereIsChoices =
        ["Inn", "Temple", "Equipment Store", "Mages Guild", "Palace", "Work", "Nearest Inn", "Nearest Temple", "Nearest Dungeon"];
    /// <summary>
    /// Indexed by WhereIsDirectionSector, running clockwise from north in 45-degree steps, so the
    /// order must match the sector math.
    /// </summary>
    public static readonly IReadOnlyList<string> WhereIsDirectionNames =
        ["north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest"];
    /// <summary>
    /// Each far template carries %di, which ResolveWhereIs fills with the direction word after the
    /// general context is built.
    /// </summary>
    public static readonly IReadOnlyList<string> WhereIsFarTemplates =
    [
        "Oh, you'll find that %di of here.",
        "Now, I might be wrong but I'd look %di of here.",
        "I'm pretty sure it's %di of here...",
        "That's a bit %di of here, I'm sure of it.",
        "I would check to the %di if I were you.",
        "I'm not really sure. Go %di for a while and ask there.",
        "That's easy - it's %di of here.",
        "That's %di of here, last time I checked.",
    ];
    /// <summary>
    /// Near templates name the citizen through %n, which BuildContext sets to the citizen's name;
    /// they need no direction.
    /// </summary>
    public static readonly IReadOnlyList<string> WhereIsNearTemplates =
    [
        "Without hesitation %n asks for your map to inscribe the exact location.",
        "It'd be easy if I just showed you, %n says and inscribes the precise location on your map.",
        "Let me see your map, %n says. It's so nearby, it's easier just to show you.",
        "Why don't I just inscribe the exact location on your map? %n says, pulling out a feather pen.",
        "If I could see your map, I'll show you just how close you are. %n takes a pen from %g3 pocket.",
        "It's very near, %n says, reaching for your map. Let me show you how close you are.",
        "Here, give me your map, %n says. I'll show you how close you are.",
        "Give me just a moment and I'll show right on your map how close you are, %n says.",
    ];

    /// <summary>Returns the player's 128-unit map cell from arena-space coordinates.</summary>
    public static (int X, int Y) WhereIsPlayerCell(int playerArenaX, int playerArenaY) =>
        (playerArenaX >> 7, playerArenaY >> 7);

    /// <summary>
    /// Both points are compared in 128-unit cells: the player is reduced to a cell first, and the
    /// target is expected to be given in cells already.
    /// </summary>
    public static int WhereIsApproximateDistanceCells(int playerArenaX, int playerArenaY, int targetCellX, int targetCellY)
    {
        var (playerCellX, playerCellY) = WhereIsPlayerCell(playerArenaX, playerArenaY);
        return ArenaCitizenAuthorityV01.ApproximateDistance(playerCellX, playerCellY, targetCellX, targetCellY);
    }

    /// <summary>
    /// Example: 15 gives true (near template), and 16 or more gives false (far template).
    /// </summary>
    public static bool WhereIsUsesMapInscription(int approximateDistanceCells) =>
        approximateDistanceCells < WhereIsNearDistanceExclusive;

    /// <summary>
    /// Headings use 512 units per full turn. Cell Y growing is south and X growing is east, so a
    /// target directly south gives heading 0 and sector 4.
    /// </summary>
    public static int WhereIsDirectionSector(int playerArenaX, int playerArenaY, int targetCellX, int targetCellY)
    {
        var (playerCellX, playerCellY) = WhereIsPlayerCell(playerArenaX, playerArenaY);
        var heading = ExactHeading512(playerCellX, playerCellY, targetCellX, targetCellY);
        // Rotates so north lands at sector 0, adds half a sector (32) to round to the nearest
        // 64-unit slice, then divides by 64. Example: heading 255 (due north) gives 1 + 32 = 33,
        // and 33 >> 6 = 0, which is "north". A target in the player's own cell gives heading 0 and
        // so "south".
        return (((256 - heading) & 0x1FF) + 32 >> 6) & 7;
    }

    public static string WhereIsDirection(int playerArenaX, int playerArenaY, int targetCellX, int targetCellY) =>
        WhereIsDirectionNames[WhereIsDirectionSector(playerArenaX, playerArenaY, targetCellX, targetCellY)];

    /// <summary>
    /// Works in the +X/+Y quadrant using the smaller-over-larger ratio scaled to 64, so angles grow
    /// 0..64 from the +Y axis and then 63..127 toward +X. Mirror steps then place the result on the
    /// full circle.
    /// </summary>
    private static int ExactHeading512(int sourceX, int sourceY, int targetX, int targetY)
    {
        var deltaX = targetX - sourceX;
        var deltaY = targetY - sourceY;
        var absoluteX = Math.Abs(deltaX);
        var absoluteY = Math.Abs(deltaY);
        // Example: dx = 2 and dy = 1 takes the second branch, giving 127 - 1*64/2 = 95. Equal axes
        // such as dx = dy = 1 take the first branch and give 64, the diagonal. Math.Max guards the
        // divide when both deltas are zero.
        var heading = absoluteX <= absoluteY
            ? absoluteX * 64 / Math.Max(absoluteY, 1)
            : 127 - absoluteY * 64 / Math.Max(absoluteX, 1);
        if (deltaY < 0)
        {
            // Mirrors across the X axis: h becomes 255 - h, so a target due north (dx 0, dy < 0)
            // ends at 255.
            heading = -heading + 255;
        }
        if (deltaX < 0)
        {
            // Mirrors across the Y axis: h becomes 511 - h, so a target due west goes from 127 to
            // 384.
            heading = -heading + 511;
        }
        return heading & 0x1FF;
    }
}

/// <summary>Deterministic bridge from the active NPC/city state to citizen dialogue.</summary>
public sealed class ArenaCitizenDialogueBridgeV01
{
    public const string RuntimeAction = "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01";

    private readonly ArenaCitizenDialogueCatalogV01 catalog;
    /// <summary>
    /// One resolver instance serves every call on this bridge.
    /// </summary>
    private readonly ArenaCitizenDialogueResolverV01 resolver = new();

    public ArenaCitizenDialogueBridgeV01(ArenaCitizenDialogueCatalogV01 catalog)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public ArenaCitizenDialogueResolutionV01 Resolve(
        ArenaCitizenDialogueRequestV01 request,
        ArenaCitizenRngV01 rng)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (rng is null)
        {
            throw new ArgumentNullException(nameof(rng));
        }

        // A null entity index falls through to the role-based default in SelectSection.
        var section = SelectSection(request.Context.SemanticRole, request.Context.OriginalEntityIndex, request.RepeatInteraction);
        return ResolveSection(section, request, rng);
    }

    public ArenaCitizenDialogueResolutionV01 ResolveRumor(
        bool work,
        ArenaCitizenDialogueRequestV01 request,
        ArenaCitizenRngV01 rng)
    {
        // Relies on ResolveSection for the null checks on request and rng.
        return ResolveSection(work ? ArenaCitizenConversationAuthorityV01.WorkRumorSection : ArenaCitizenConversationAuthorityV01.GeneralRumorSection, request, rng);
    }

    public ArenaCitizenDialogueResolutionV01 ResolveWhereIs(
        int approximateDistanceCells,
        string direction,
        ArenaCitizenDialogueRequestV01 request,
        ArenaCitizenRngV01 rng)
    {
        if (approximateDistanceCells < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(approximateDistanceCells));
        }
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (rng is null)
        {
            throw new ArgumentNullException(nameof(rng));
        }

        // Decided before anything is drawn, so a far request without a direction throws without
        // advancing the RNG.
        var usesInscription = ArenaCitizenConversationAuthorityV01.WhereIsUsesMapInscription(approximateDistanceCells);
        if (!usesInscription && string.IsNullOrWhiteSpace(direction))
        {
            throw new ArgumentException("A far Where-is response requires a direction.", nameof(direction));
        }

        var templates = usesInscription
            ? ArenaCitizenConversationAuthorityV01.WhereIsNearTemplates
            : ArenaCitizenConversationAuthorityV01.WhereIsFarTemplates;
        var section = usesInscription
            ? ArenaCitizenConversationAuthorityV01.WhereIsNearSection
            : ArenaCitizenConversationAuthorityV01.WhereIsFarSection;
        // Captured before the template draw so the result reports the state it started from and
        // the total draws, including any draws the resolver makes through the context.
        var beforeState = rng.State;
        var beforeConsumption = rng.ConsumptionCount;
        // Example: a draw of 1001 with eight templates selects index 1001 % 8 = 1.
        var templateIndex = rng.NextUInt16() % templates.Count;
        var template = templates[templateIndex];
        // %di is set after BuildContext, so it overrides any %di value from there. Near templates
        // get whatever direction was passed, possibly null.
        var context = BuildContext(request.Context, rng, template)
            .Set("%di", direction, null);
        var (text, gender, steps) = resolver.Resolve(template, context);
        return new ArenaCitizenDialogueResolutionV01(
            text,
            gender,
            steps,
            section,
            templateIndex,
            request.RepeatInteraction,
            beforeState,
            rng.State,
            rng.ConsumptionCount - beforeConsumption);
    }

    public ArenaCitizenDialogueResolutionV01 ResolveSection(
        int section,
        ArenaCitizenDialogueRequestV01 request,
        ArenaCitizenRngV01 rng)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (rng is null)
        {
            throw new ArgumentNullException(nameof(rng));
        }

        // The pool is a catalog section, unlike ResolveWhereIs, which draws from the fixed
        // template lists.
        var pool = catalog.RequireSection(section);
        var beforeState = rng.State;
        var beforeConsumption = rng.ConsumptionCount;
        var templateIndex = rng.NextUInt16() % pool.Count;
        var template = pool[templateIndex];
        var context = BuildContext(request.Context, rng, template);
        var (text, gender, steps) = resolver.Resolve(template, context);
        return new ArenaCitizenDialogueResolutionV01(
            text, gender, steps, section, templateIndex, request.RepeatInteraction,
            beforeState, rng.State, rng.ConsumptionCount - beforeConsumption);
    }

    public string GenerateCitizenName(int raceId, ArenaCitizenDialogueGenderV01 gender, ushort nameSeed)
    {
        return ArenaCitizenNameRuntimeV01.GenerateHumanName(raceId, gender, nameSeed, catalog.NameChunks);
    }

    /// <summary>
    /// Fixed entity indexes map to first-meeting sections 103..112. Any other index, or none, uses
    /// 112 when the role contains "MUSIC" in any case and 100 otherwise. A repeat meeting adds 15;
    /// for example index 21 gives 103, or 118 on repeat.
    /// </summary>
    public static int SelectSection(string semanticRole, int? originalEntityIndex, bool repeat)
    {
        var firstTime = originalEntityIndex switch
        {
            16 => 106,
            17 => 104,
            18 or 19 or 20 or 30 => 107,
            21 => 103,
            22 or 23 => 108,
            24 or 25 => 112,
            26 => 111,
            28 => 109,
            29 => 105,
            31 => 110,
            _ => semanticRole.Contains("MUSIC", StringComparison.OrdinalIgnoreCase) ? 112 : 100,
        };
        return repeat ? firstTime + 15 : firstTime;
    }

    /// <summary>
    /// Starts from the world context's occupation, description, joke and oath. It replaces each one
    /// from the catalog only when a target record offset exists, the chosen template uses that
    /// token, and the matching catalog list is non-empty.
    /// </summary>
    private ArenaCitizenDialogueContextV01 BuildContext(
        ArenaCitizenDialogueWorldContextV01 source,
        ArenaCitizenRngV01 rng,
        string selectedTemplate)
    {
        var occupation = source.Occupation;
        var occupationDescription = source.OccupationDescription;
        var joke = source.Joke;
        var oath = source.Oath;
        // A transient pool ordinal takes priority. Failing that, a fixed entity index uses the
        // fixed-map offset, and with neither, no catalog substitution happens.
        var targetRecordOffset = source.TransientCitizenPoolOrdinal is int targetOrdinal
            ? ArenaCitizenAuthorityV01.SourceTargetRecordOffset(targetOrdinal)
            : source.OriginalEntityIndex is not null
                ? ArenaCitizenAuthorityV01.FixedMapFlatTargetRecordOffset
                : (ushort?)null;
        if (targetRecordOffset is not null)
        {
            var sourceRecord = targetRecordOffset.Value;
            if (selectedTemplate.Contains("%oc", StringComparison.Ordinal) && catalog.Occupations.Count > 0)
            {
                // The occupation seed drops the record's top bit, while the description lookup
                // below seeds with the full record value.
                var index = SourceIndex(sourceRecord & 0x7FFFu, catalog.Occupations.Count);
                occupation = catalog.RequireOccupation(index);
            }
            if (selectedTemplate.Contains("%doc", StringComparison.Ordinal) && catalog.OccupationDescriptions.Count > 0)
            {
                var descriptionIndex = SourceIndex(sourceRecord, catalog.OccupationDescriptions.Count);
                var entries = catalog.RequireOccupationDescriptions(descriptionIndex);
                // The description list is chosen by record, and the entry within it by the tick
                // counter. Jokes use the same tick seed, so both depend on the same counter.
                occupationDescription = entries[SourceIndex(source.SourcePitTickCounter, entries.Count)];
            }
            if (selectedTemplate.Contains("%jok", StringComparison.Ordinal) && catalog.Jokes.Count > 0)
            {
                joke = catalog.RequireJoke(SourceIndex(source.SourcePitTickCounter, catalog.Jokes.Count));
            }
            if (selectedTemplate.Contains("%oth", StringComparison.Ordinal) && catalog.OathsByProvince.Count > 0)
            {
                // The unsigned cast rejects negative and too-large province indexes with one
                // comparison.
                if ((uint)source.ProvinceIndex >= (uint)catalog.OathsByProvince.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(source.ProvinceIndex));
                }
                oath = catalog.RequireOath(source.ProvinceIndex,
                    SourceIndex(rng.State, catalog.OathsByProvince[source.ProvinceIndex].Count));
            }
        }

        // %fn and %pcf take the first space-separated word of each name. An empty or all-space
        // name leaves no entries, and indexing [0] then throws.
        var context = new ArenaCitizenDialogueContextV01(
            source.PlayerFullName, source.PlayerGender, rng)
        {
            InitialDialogueGender = source.CitizenGender,
            CurrentCitySeed = source.CitySeed,
            CurrentCityQuarter = source.CityQuarter,
            WeatherByQuarter = source.WeatherByQuarter,
        }.Set("%n", source.CitizenName)
            .Set("%cn", source.CityName)
            .Set("%ct", source.CityType)
            .Set("%ra", source.PlayerRaceName)
            .Set("%lp", source.ProvinceName)
            .Set("%fn", source.CitizenName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)[0])
            .Set("%pcf", source.PlayerFullName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)[0]);
        // Blank or null optional values are left unset rather than set to empty text.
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
    /// A fresh RNG seeded from the given value makes one 16-bit draw reduced modulo the count,
    /// leaving the shared conversation RNG untouched. A count of zero or less throws before any
    /// draw.
    /// </summary>
    private static int SourceIndex(uint seed, int exclusiveMaximum)
    {
        if (exclusiveMaximum <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(exclusiveMaximum));
        }

        var rng = new ArenaCitizenRngV01(seed, 0);
        return rng.NextUInt16() % exclusiveMaximum;
    }

    private static void SetIfPresent(ArenaCitizenDialogueContextV01 context, string sourceSpelling, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            context.Set(sourceSpelling, value);
        }
    }
}
