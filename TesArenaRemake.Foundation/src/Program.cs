/*
 * Main takes the command from the first word when that word is self-test and from the first two
 * words otherwise. It parses the remaining arguments into an OptionSet and dispatches on an exact
 * match to one builder, then serializes that builder's result to standard output. Each map builder
 * first checks phase switches and gathers paths through BuildOptions. It then writes its catalogs
 * and registries as it goes, and passes an atlas summary through Passed so that a partial failure
 * becomes an exception. Files are written through WriteText as UTF-8 without a byte order mark.
 */
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The foundation tool: the commands that the map compiler's MapPipeline runs through its
/// snapshot runtime, and "self-test --output DIR". Each command hands its options to the foundation
/// classes that do the work and prints their result as JSON. Any failure, a map that fails to
/// compile included, prints its message on standard error and exits 1.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Returns 0 after printing a result and 1 after any exception; files written before a failure
    /// stay on disk.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            // Only self-test is a one-word command. "self-test --output D" gives words 1, while
            // "catalog build --source-root S" gives words 2 and takes options from the third
            // argument on. With no arguments FirstOrDefault is null, words is 2, and the usage
            // error follows.
            int words = args.FirstOrDefault() == "self-test" ? 1 : 2;
            if (args.Length < words)
                throw new ArgumentException("Usage: <command> <subcommand> --name value ... | self-test --output DIR");
            string command = string.Join(' ', args[..words]);
            OptionSet o = OptionSet.Parse(args[words..]);
            // Matching is exact and case-sensitive on the joined words, so "Catalog build" is
            // unknown. The package-store arms write their result to --result-output, and that
            // result is printed again below.
            object result = command switch
            {
                "catalog build" => CatalogBuild(o),
                "settlement build" => SettlementBuild(o),
                "procedural-dungeons build" => ProceduralDungeonsBuild(o),
                "fixed-dungeons build" => FixedDungeonsBuild(o),
                "import map" => ImportMap(o),
                "quest-palace build" => QuestPalaceBuild(o),
                "package-store build" => WriteResult(o.Required("--result-output"), ArenaProductionMapPackageStoreCompilerV01.Build(
                    o.Required("--results-root"), Load(o, "--expected-catalog"), o.Required("--output"))),
                "package-store build-shared-settlement-interiors" => WriteResult(o.Required("--result-output"),
                    ArenaProductionMapPackageStoreCompilerV02.BuildSharedSettlementInteriors(o.Required("--direct-results-root"),
                        Load(o, "--direct-expected-catalog"), o.Required("--interior-results-root"), o.Required("--interior-instance-catalog"),
                        o.Required("--combined-expected-catalog"), o.Required("--output"))),
                "package-store extend-direct" => WriteResult(o.Required("--result-output"), ArenaProductionMapPackageStoreCompilerV03.ExtendWithDirectMaps(
                    o.Required("--base-store"), o.Required("--direct-results-root"), Load(o, "--direct-expected-catalog"), o.Required("--output"))),
                "package-store replace-direct" => WriteResult(o.Required("--result-output"), ArenaProductionMapPackageStoreCompilerV03.ReplaceDirectMaps(
                    o.Required("--base-store"), o.Required("--direct-results-root"), Load(o, "--direct-expected-catalog"), o.Required("--output"))),
                "package-store upgrade-encounter-profiles" => WriteResult(o.Required("--result-output"),
                    ArenaProductionMapPackageStoreCompilerV04.UpgradeEncounterProfiles(o.Required("--base-store"), o.Required("--output"))),
                "self-test" => ArenaProductionCompactSelfTestV01.Run(o.Required("--output")),
                _ => throw new ArgumentException("Unknown command: " + command),
            };
            // Every result, anonymous summaries included, goes through the catalog builder's
            // serializer. Standard output gets nothing when an exception was thrown first.
            Console.Out.Write(ArenaWorldMapSourceCatalogBuilderV01.Serialize(result));
            return 0;
        }
        catch (Exception error)
        {
            // Wrapped causes are printed too: a store build reports its staging folder outside and
            // the failing check inside.
            for (Exception? current = error; current is not null; current = current.InnerException)
                Console.Error.WriteLine(current.GetType().Name + ": " + current.Message);
            return 1;
        }
    }

    /// <summary>
    /// Prints only the schema, result and record count; the full catalog goes to the --output file.
    /// </summary>
    private static object CatalogBuild(OptionSet o)
    {
        var catalog = ArenaWorldMapSourceCatalogBuilderV01.Build(o.Required("--source-root"));
        ArenaWorldMapSourceCatalogBuilderV01.Write(catalog, o.Required("--output"));
        return new { catalog.Schema, catalog.Result, catalog.SourceRecordCount };
    }

    private static object SettlementBuild(OptionSet o)
    {
        var options = BuildOptions(o);
        var source = Load(o, "--catalog");
        // CITYDATA.65 is read from the source root, and its SHA-256 hex is handed to the decoder
        // together with the same bytes.
        var cityData = ArenaFileProvider.Open(options.SourceRoot).ReadAllBytes("CITYDATA.65").Bytes;
        var settlements = ArenaSettlementLocationCompilerV01.BuildCatalog(
            options.SourceRoot, ArenaCityData65DecoderV01.Decode(cityData, Hashing.Sha256Hex(cityData)), source);
        WriteText(o.Required("--settlement-catalog-output"), ArenaSettlementLocationCompilerV01.SerializeCanonical(settlements));
        var production = ArenaSettlementLocationCompilerV01.BuildProductionMapCatalog(settlements, source);
        ArenaWorldMapSourceCatalogBuilderV01.Write(production, o.Required("--production-catalog-output"));
        // Without --compile-interiors the interior output options are never read, so they need not
        // be given.
        if (!o.Switches.Contains("--compile-interiors"))
            return Passed(ArenaMapPackageCompilerV02.CompileSettlementAtlas(production, settlements, options));

        var interiors = ArenaSettlementInteriorInstanceCompilerV01.BuildCatalog(options.SourceRoot, settlements, source);
        WriteText(o.Required("--interior-catalog-output"), ArenaSettlementInteriorInstanceCompilerV01.SerializeCanonical(interiors));
        var interiorProduction = ArenaSettlementInteriorInstanceCompilerV01.BuildProductionMapCatalog(interiors, source);
        ArenaWorldMapSourceCatalogBuilderV01.Write(interiorProduction, o.Required("--interior-production-catalog-output"));
        ArenaWorldMapSourceCatalogBuilderV01.Write(
            ArenaSettlementInteriorInstanceCompilerV01.BuildCombinedProductionMapCatalog(production, interiorProduction),
            o.Required("--combined-production-catalog-output"));
        // Settlements compile before interiors and are now given the interior catalog. If any
        // settlement fails, Passed throws and the interior atlas is never compiled, although the
        // interior catalogs are already written.
        var settlementSummary = Passed(ArenaMapPackageCompilerV02.CompileSettlementAtlas(production, settlements, options, null, interiors));
        // The pilot sample compiles one template per source MIF, the first instance in ordinal map-id
        // order: the template that build-shared-settlement-interiors shares across its instances.
        string[]? templates = o.Switches.Contains("--pilot-interior-sample-by-source-template")
            ? interiors.InteriorInstances.GroupBy(value => value.SourceMifName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Select(value => value.InteriorMapId).Min(StringComparer.Ordinal)!).ToArray()
            : null;
        // Without the pilot switch, templates is null and the interior atlas gets no template
        // list.
        return new { Settlements = settlementSummary, Interiors = Passed(ArenaMapPackageCompilerV02.CompileAtlas(interiorProduction, options, templates)) };
    }

    private static object ProceduralDungeonsBuild(OptionSet o)
    {
        var options = BuildOptions(o);
        var source = Load(o, "--catalog");
        // The binding registry is built and written before the production catalog, which is
        // derived from it. The atlas then compiles from the --catalog source plus the registry,
        // not from the production catalog written just before.
        var registry = ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonBindingRegistry(options.SourceRoot, source);
        ArenaWorldDungeonLocationCompilerV01.WriteProceduralBindingRegistry(registry, o.Required("--binding-output"));
        ArenaWorldMapSourceCatalogBuilderV01.Write(
            ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonProductionCatalog(registry, source), o.Required("--production-catalog-output"));
        return Passed(ArenaMapPackageCompilerV02.CompileProceduralDungeonAtlas(source, registry, options));
    }

    private static object FixedDungeonsBuild(OptionSet o)
    {
        var options = BuildOptions(o);
        var source = Load(o, "--catalog");
        var bindings = ArenaWorldDungeonLocationCompilerV01.BuildFixedStoryBindingRegistry(options.SourceRoot, source);
        ArenaWorldDungeonLocationCompilerV01.WriteBindingRegistry(bindings, o.Required("--binding-output"));
        // The order matters: transitions need the bindings, and the production catalog needs both.
        var transitions = ArenaFixedMapLevelTransitionCompilerV01.BuildRuntimeRegistry(options.SourceRoot, source, bindings);
        ArenaFixedMapLevelTransitionCompilerV01.WriteRuntimeRegistry(transitions, o.Required("--transition-registry-output"));
        var production = ArenaWorldDungeonLocationCompilerV01.BuildFixedStoryProductionCatalog(bindings, source, transitions);
        ArenaWorldMapSourceCatalogBuilderV01.Write(production, o.Required("--production-catalog-output"));
        return Passed(ArenaMapPackageCompilerV02.CompileAtlas(production, options));
    }

    private static object ImportMap(OptionSet o)
    {
        var options = BuildOptions(o);
        var catalog = Load(o, "--catalog");
        string mapId = o.Required("--map-id");
        // SingleOrDefault also throws when two records share the map id, so a duplicate fails
        // instead of one being picked.
        var record = catalog.Records.SingleOrDefault(value => value.MapId == mapId)
            ?? throw new InvalidDataException("The catalog holds no map " + mapId);
        // The single map's result is printed as returned and does not go through Passed.
        return ArenaMapPackageCompilerV02.CompileOne(catalog, record, options);
    }

    private static object QuestPalaceBuild(OptionSet o)
    {
        var options = BuildOptions(o);
        var production = ArenaQuestPalaceMapCompilerV01.BuildProductionCatalog(options.SourceRoot, Load(o, "--catalog"));
        ArenaWorldMapSourceCatalogBuilderV01.Write(production, o.Required("--production-catalog-output"));
        // Single requires the palace production catalog to hold exactly one record.
        var result = ArenaMapPackageCompilerV02.CompileOne(production, production.Records.Single(), options);
        // The compiled package is read back (gzip in compact mode) and held to the palace's anchors.
        string name = result.ArtifactHashes.Keys.Single(value =>
            value.Contains("_NORMALIZED_MAP_", StringComparison.Ordinal) && !value.Contains("_SCHEMA_", StringComparison.Ordinal));
        var package = ArenaProductionMapPackageStoreCompilerV01.DecodeCanonicalPackageArtifact(
            name, File.ReadAllBytes(Path.Combine(result.ArtifactDirectory, name)), result.PackageBytes);
        // The package JSON uses snake_case names, so the naming policy maps them onto
        // ArenaNormalizedMapPackage's properties before validation.
        ArenaQuestPalaceMapCompilerV01.ValidateCompiledPackage(JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(
            package, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!);
        return result;
    }

    /// <summary>
    /// The --compile-population/-loot/-automap/-transitions switches name atlas phases; an unknown
    /// phase fails closed before any map is built.
    /// </summary>
    private static ArenaMapBuildOptionsV01 BuildOptions(OptionSet o)
    {
        // Each remaining --compile- switch is passed as its upper-case suffix, so --compile-loot
        // becomes LOOT. --compile-interiors is dropped here because SettlementBuild reads it
        // itself. Every builder calls this first, so an unsupported phase stops the command before
        // anything is written.
        ArenaMapPackageCompilerV02.RequireSupportedPhaseFlags(o.Switches
            .Where(value => value.StartsWith("--compile-", StringComparison.OrdinalIgnoreCase)
                && !value.Equals("--compile-interiors", StringComparison.OrdinalIgnoreCase))
            .Select(value => value["--compile-".Length..].ToUpperInvariant()));
        // Resume and CreateReview are always false here. Validate and ProductionCompact come from
        // switches, and the five paths and ids are required.
        return new ArenaMapBuildOptionsV01(o.Required("--source-root"), o.Required("--normalized-root"), o.Required("--output"),
            o.Required("--run-id"), o.Required("--profile"), Resume: false, Validate: o.Switches.Contains("--validate"), CreateReview: false)
        { ProductionCompact = o.Switches.Contains("--production-compact") };
    }

    private static ArenaWorldMapSourceCatalogV01 Load(OptionSet o, string name) =>
        ArenaWorldMapSourceCatalogBuilderV01.Load(o.Required(name));

    /// <summary>An atlas journals a failing map and goes on; the command then fails with those maps' errors.</summary>
    private static ArenaMapAtlasBuildSummaryV01 Passed(ArenaMapAtlasBuildSummaryV01 summary) => summary.Result == "PASS" ? summary
        : throw new InvalidDataException($"{summary.FailedMapCount} of {summary.SelectedMapCount} maps failed to compile:\n" + string.Join('\n',
            File.ReadLines(summary.ProgressJournalPath).Where(line => line.Contains("_COMPILE_FAIL", StringComparison.Ordinal)).TakeLast(summary.FailedMapCount)));

    /// <summary>
    /// Writes the store compiler's canonical form, then returns the same object so that Main also
    /// prints it with its own serializer.
    /// </summary>
    private static T WriteResult<T>(string path, T result)
    {
        WriteText(path, ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(result));
        return result;
    }

    private static void WriteText(string path, string text)
    {
        // A relative path resolves against the current directory, and the parent folder is created
        // when missing so outputs can go into new folders; UTF8Encoding(false) writes no byte
        // order mark.
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text, new UTF8Encoding(false));
    }
}
