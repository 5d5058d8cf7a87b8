/*
 * Exercises the citizen dialogue bridge on a hand-built catalog whose strings echo their own
 * index, so each output shows which table entry and section were picked. Catalog fills the tables
 * and sections 0100 to 0129, 0159 and 0160 with placeholder templates, and can remove some of
 * them. Request builds a fixed world context with a female player and a male citizen. The tests
 * load the catalog from JSON and resolve greeting, rumor, where-is and section lines while sharing
 * one seeded RNG. They also check the name-generation rules, the fallback to the context
 * occupation, and the refusals for an incomplete catalog and an out-of-pool ordinal.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TesArenaRemake.Foundation.Population;

namespace Foundation.Tests.Population;

public class CitizenDialogueTests
{
    /// <summary>
    /// Each key in omittedSections is removed after filling, so a test can produce a catalog that
    /// is short of a section.
    /// </summary>
    private static ArenaCitizenDialogueCatalogV01 Catalog(params string[] omittedSections)
    {
        var catalog = new ArenaCitizenDialogueCatalogV01
        {
            TemplateSourceSha256 = new string('a', 64), NameChunkSourceSha256 = new string('b', 64),
            Occupations = Enumerable.Range(0, 100).Select(i => "occupation" + i).ToList(),
            OccupationDescriptions = Enumerable.Range(0, 100).Select(i => new List<string> { "d" + i, "e" + i, "f" + i }).ToList(),
            Jokes = Enumerable.Range(0, 24).Select(i => "joke" + i).ToList(),
            OathsByProvince = Enumerable.Range(0, 8).Select(p => Enumerable.Range(0, 10).Select(i => $"oath{p}.{i}").ToList()).ToList(),
            NameChunks = Enumerable.Range(0, 58).Select(i => new List<string> { "a" + i, "b" + i }).ToList(),
        };
        // Keys are four-digit strings, so 100 becomes "0100". Each template starts with its own
        // number in brackets, so tests can see which section was chosen.
        foreach (var section in Enumerable.Range(100, 30).Append(159).Append(160))
            catalog.Sections[section.ToString("D4")] = [$"[{section}] Hello %pcf, I am %n, %g3 trade is %oc in %cn."];
        // Sections 0159 and 0160 are overwritten after the loop with rumor templates that use
        // other tokens.
        catalog.Sections["0159"] = ["They say %rf of %lp is ill; %g is old."];
        catalog.Sections["0160"] = ["%g asks %pcn; now %g knows %g2."];
        foreach (var omitted in omittedSections) catalog.Sections.Remove(omitted);
        return catalog;
    }

    /// <summary>
    /// Serializes with snake_case names, the form that LoadCanonical is given in the first test.
    /// </summary>
    private static string Json(ArenaCitizenDialogueCatalogV01 catalog) =>
        JsonSerializer.Serialize(catalog, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

    /// <summary>
    /// poolOrdinal defaults to 3, matching the ":citizen:03" id; the refusal test passes 15
    /// instead.
    /// </summary>
    private static ArenaCitizenDialogueRequestV01 Request(int? poolOrdinal = 3, string occupation = "") => new("CITY:L000:citizen:03", false,
        new ArenaCitizenDialogueWorldContextV01("Ria Silverfist", ArenaCitizenDialogueGenderV01.Female, "Breton", "Olaf Stone",
            ArenaCitizenDialogueGenderV01.Male, "Rihad", "city", "Hammerfell", "Sentinel", "", "King", "Ahmed", "",
            occupation, "", "", "", "", "CITIZEN_NPC_SPAWN", null, 7, 1, [0, 0, 0, 0], 1, poolOrdinal, 42));

    [Fact]
    public void LoadCatalogAndResolveGreetingRumorWhereIsAndSection()
    {
        // The catalog is loaded through JSON, so the test covers the canonical loader as well as
        // the bridge.
        var bridge = new ArenaCitizenDialogueBridgeV01(ArenaCitizenDialogueCatalogV01.LoadCanonical(Json(Catalog())));
        var rng = new ArenaCitizenRngV01(99);

        var greeting = bridge.Resolve(Request(), rng);
        Assert.Equal(100, greeting.Section);
        // For this request, %pcf becomes the player's first name, %n the citizen's full name, %g3
        // "his" for the male citizen and %cn the city. %oc picks one of the numbered occupations.
        Assert.Matches(@"^\[100\] Hello Ria, I am Olaf Stone, his trade is occupation\d+ in Rihad\.$", greeting.Text);
        // The result reports the RNG state after resolving, and this greeting consumed exactly one
        // draw.
        Assert.Equal(rng.State, greeting.RngPoststate);
        Assert.Equal(1UL, greeting.RngConsumptionCount);

        var rumor = bridge.ResolveRumor(false, Request(), rng);
        // With this context, %rf yields Ahmed, %lp yields Hammerfell and %g gives the male
        // citizen's "he".
        Assert.Equal("They say Ahmed of Hammerfell is ill; he is old.", rumor.Text);
        var work = bridge.ResolveRumor(true, Request(), rng);
        // The true flag picks the 0160 template. Its first %g gives "he" and the later ones "she"
        // and "her" after %pcn, so the line ends with FinalGender Female.
        Assert.Equal(("he asks Ria Silverfist; now she knows her.", ArenaCitizenDialogueGenderV01.Female), (work.Text, work.FinalGender));

        // Both coordinates are 10 × 128 = 1280 units. The distance and direction helpers take them
        // with the target (40, 10), and the result selects section 260 and "east".
        var (x, y) = (10 * 128, 10 * 128);
        int distance = ArenaCitizenConversationAuthorityV01.WhereIsApproximateDistanceCells(x, y, 40, 10);
        string direction = ArenaCitizenConversationAuthorityV01.WhereIsDirection(x, y, 40, 10);
        var far = bridge.ResolveWhereIs(distance, direction, Request(), rng);
        Assert.Equal((260, "east"), (far.Section, direction));
        Assert.Contains("east", far.Text);
        Assert.DoesNotContain("%", far.Text);
        // A short distance of 3 with no direction selects section 261, whose text names the
        // citizen.
        var near = bridge.ResolveWhereIs(3, null!, Request(), rng);
        Assert.Equal(261, near.Section);
        Assert.Contains("Olaf Stone", near.Text);
        Assert.DoesNotContain("%", near.Text);

        // SelectSection with the jester anchor, 21 and true yields section 118, seen in the
        // "[118]" prefix.
        var repeat = bridge.ResolveSection(ArenaCitizenDialogueBridgeV01.SelectSection("CITY_JESTER_NPC_ANCHOR", 21, true), Request(), rng);
        Assert.StartsWith("[118] Hello Ria", repeat.Text);
    }

    [Fact]
    public void GenerateCitizenNameFollowsRaceAndGenderRules()
    {
        var bridge = new ArenaCitizenDialogueBridgeV01(Catalog());
        // Race 2, male, with seed 1234 joins chunks from tables 11 and 12, then 15 and 16, and
        // adds a "sen" suffix. Each test chunk is "a" or "b" followed by its table index, so the
        // regex shows which tables were used.
        string nord = bridge.GenerateCitizenName(2, ArenaCitizenDialogueGenderV01.Male, 1234);
        Assert.Matches("^[ab]11[ab]12 [ab]15[ab]16sen$", nord);
        // The bridge and ArenaCitizenNameRuntimeV01 produce the same name from the same inputs.
        Assert.Equal(nord, ArenaCitizenNameRuntimeV01.GenerateHumanName(2, ArenaCitizenDialogueGenderV01.Male, 1234, Catalog().NameChunks));
        // Over forty seeds for race 1 female, every name uses tables 6, 7, 8 and 10. The asserts
        // require table 9 to appear in some names and not in others.
        var names = Enumerable.Range(0, 40).Select(seed => bridge.GenerateCitizenName(1, ArenaCitizenDialogueGenderV01.Female, (ushort)seed)).ToList();
        Assert.All(names, name => Assert.Matches("^[ab]6[ab]7[ab]8([ab]9)?[ab]10$", name));
        Assert.Contains(names, name => Regex.IsMatch(name, "[ab]9"));
        Assert.Contains(names, name => !Regex.IsMatch(name, "[ab]9"));
    }

    [Fact]
    public void CatalogMissingASectionIsRefused()
    {
        // Removing section 0129 alone is enough to make LoadCanonical throw with this message.
        var error = Assert.Throws<InvalidOperationException>(() => ArenaCitizenDialogueCatalogV01.LoadCanonical(Json(Catalog("0129"))));
        Assert.Equal("CITIZEN_DIALOGUE_TEMPLATE_SECTIONS_INCOMPLETE", error.Message);
    }

    [Fact]
    public void EmptyOccupationTableKeepsTheContextOccupation()
    {
        var catalog = Catalog();
        // With the occupation table emptied, %oc keeps the context's own "smith".
        catalog.Occupations.Clear();
        var line = new ArenaCitizenDialogueBridgeV01(catalog).Resolve(Request(occupation: "smith"), new ArenaCitizenRngV01(5));
        Assert.EndsWith("his trade is smith in Rihad.", line.Text);
    }

    [Fact]
    public void CitizenOrdinalOutsideThePoolIsRefused()
    {
        var bridge = new ArenaCitizenDialogueBridgeV01(Catalog());
        // Ordinal 15 is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => bridge.Resolve(Request(poolOrdinal: 15), new ArenaCitizenRngV01(5)));
    }
}
