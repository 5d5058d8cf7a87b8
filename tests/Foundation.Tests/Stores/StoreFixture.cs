/*
 * Writes a synthetic GLOBAL.BSA into Root/arena, builds the world map source catalog from it, and
 * compiles every FIXED_STORY_DUNGEON record with the package compiler under one shared run id.
 * Once built, the record hands out narrowed catalogs and per-test result folders copied from that
 * run's results. It also derives two tavern interior records from the catalog's TAVERN1.MIF
 * record. Compile has to run first, because every other member reads the catalog it returns and
 * the result files it writes under Root.
 */
using System.Text.Json;
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;

namespace Foundation.Tests.Stores;

/// <summary>
/// Compiles synthetic maps (the sample MIF under eight-digit fixed-story names, and TAVERN1.MIF
/// for interiors) with the package compiler, so the stores read real attempt folders and results.
/// </summary>
internal sealed record CompiledMaps(string Root, ArenaWorldMapSourceCatalogV01 Catalog)
{
    /// <summary>
    /// A fixed run id, so every CompileAgain call on any fixture over the same Root writes into the
    /// same ResultsRoot, which ResultsFor copies from.
    /// </summary>
    public const string RunId = "STORE-TEST";
    public string SourceRoot => Path.Combine(Root, "arena");
    public string OutputRoot => Path.Combine(Root, "build");
    public string ResultsRoot => Path.Combine(OutputRoot, "runs", RunId, "results");

    public static CompiledMaps Compile(string root, params string[] mifNames)
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "arena")).FullName;
        // Every named MIF gets identical SampleMif bytes, so the maps differ only by name.
        // TEST.INF is the name SampleMif's INFO tag refers to, and it is scrambled because the
        // archive holds INF text XORed by byte position.
        var entries = mifNames.Select(name => (name, SyntheticArenaFiles.SampleMif()))
            .Append(("TEST.INF", SyntheticArenaFiles.ScrambleInf(SyntheticArenaFiles.SampleInf))).ToArray();
        File.WriteAllBytes(Path.Combine(source, "GLOBAL.BSA"), SyntheticArenaFiles.Bsa(entries));
        var maps = new CompiledMaps(root, ArenaWorldMapSourceCatalogBuilderV01.Build(source));
        // Only records the catalog builder placed in the FIXED_STORY_DUNGEON family are compiled
        // here. Any other record stays in the catalog with no result.
        foreach (var record in maps.Catalog.Records.Where(record => record.MapFamily == "FIXED_STORY_DUNGEON")) maps.CompileAgain(record.MapId);
        return maps;
    }

    /// <summary>
    /// Single throws when the id is missing or appears twice. Normalized output goes to
    /// Root/normalized and build output to OutputRoot.
    /// </summary>
    public ArenaMapBuildResultV01 CompileAgain(string mapId) => ArenaMapPackageCompilerV02.CompileOne(
        Catalog, Catalog.Records.Single(record => record.MapId == mapId),
        new ArenaMapBuildOptionsV01(SourceRoot, Path.Combine(Root, "normalized"), OutputRoot, RunId, "CLASSIC_ORIGINAL", false, true, false));

    /// <summary>
    /// Keeps the catalog's own order and silently drops requested ids that are not in the catalog.
    /// </summary>
    public ArenaWorldMapSourceCatalogV01 Only(params string[] mapIds) => With(Catalog.Records.Where(record => mapIds.Contains(record.MapId)));

    public ArenaWorldMapSourceCatalogV01 With(IEnumerable<ArenaWorldMapSourceRecordV01> records)
    {
        var array = records.ToArray();
        // SourceRecordCount is reset to the new length so it matches Records; for example,
        // Only(one id) gives one record and a count of 1.
        return Catalog with { Records = array, SourceRecordCount = array.Length };
    }

    /// <summary>A results root of its own holding only the named maps' result files.</summary>
    public string ResultsFor(params string[] mapIds)
    {
        // A GUID-named folder, so repeated calls in one test never share or overwrite files.
        var folder = Directory.CreateDirectory(Path.Combine(Root, "results-" + Guid.NewGuid().ToString("N"))).FullName;
        // The id must be followed directly by "--", so asking for ...-TAVERN-A does not also copy
        // a file for an id such as ...-TAVERN-AB.
        foreach (var file in Directory.EnumerateFiles(ResultsRoot, "*.json").Where(file => mapIds.Any(id => Path.GetFileName(file).StartsWith(id + "--"))))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return folder;
    }

    /// <summary>
    /// Two tavern interiors of one parent map, described the way the settlement interior compiler
    /// derives its production records; the first is compiled as the shared template. Writes the
    /// interior-instance catalog and returns its path with the interior records.
    /// </summary>
    public (string InstanceCatalogPath, ArenaWorldMapSourceRecordV01[] Records) CompileTavernInteriors(string parentMapId)
    {
        var parent = Catalog.Records.Single(record => record.MapId == parentMapId);
        var tavern = Catalog.Records.Single(record => record.MifName == "TAVERN1.MIF");
        var instances = new[] { "A", "B" }.Select(suffix =>
        {
            var mapId = "ARENA-MAP-INTERIOR-TAVERN-" + suffix;
            var binding = new ArenaSettlementInteriorReturnBindingV01(mapId + ":L000:transition:interior-exit:00:02", 0, 0, 2, 0x0202, "0202",
                "WALL", "WALL.IMG", parentMapId + ":runtime-return:" + mapId, "CONTACT_INTERACT", "TEST");
            return new ArenaSettlementInteriorInstanceV01("TAVERN-" + suffix, mapId, "ARENA-LOCATION-INTERIOR-TAVERN-" + suffix,
                parent.LocationId, parentMapId, "TAVERN", 1, tavern.MifName, tavern.MifSha256, tavern.SourceRecordId, 0, 1, 1,
                mapId + ":arrival:INTERIOR_ENTRY", [], binding, "TEST", "TEST");
        }).ToArray();
        // Each interior is a copy of the tavern record with its own map and location ids. The
        // ":INSTANCE:" suffix keeps source record ids distinct. The player start anchor is the
        // instance's entry arrival anchor, and the exit rule reuses the return binding's asset,
        // destination and cell.
        var records = instances.Select(instance => tavern with
        {
            SourceRecordId = tavern.SourceRecordId + ":INSTANCE:" + instance.InteriorMapId,
            MapId = instance.InteriorMapId,
            LocationId = instance.InteriorLocationId,
            MapFamily = "LOCATION_OWNED_SERVICE_INTERIOR",
            SourceKind = "FIXED_MAP",
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.InteriorMode4(1),
            TransitionRules = [new ArenaNormalizedTransitionRule(instance.ReturnBinding.SourceAssetId, "INTERIOR_EXIT",
                instance.ReturnBinding.DestinationId, "TEST", 0, instance.ReturnBinding.X, instance.ReturnBinding.Y) { ActivationPolicy = "CONTACT_INTERACT" }],
            RequirePlayerStart = true,
            RequiredTransitionKinds = ["INTERIOR_EXIT"],
            PlayerStartAnchorId = instance.EntryArrivalAnchorId
        }).ToArray();
        // A second fixture over the same Root sees the extended catalog, so CompileAgain can find
        // the new ids. Only interior A is compiled, as the shared template; B gets no result of
        // its own.
        var interiors = new CompiledMaps(Root, With(Catalog.Records.Concat(records)));
        interiors.CompileAgain(records[0].MapId);
        var instanceCatalog = new ArenaSettlementInteriorInstanceCatalogV01("ARENA_SETTLEMENT_INTERIOR_INSTANCE_CATALOG_V01", "PASS",
            "ARENA_SETTLEMENT_INTERIOR_INSTANCE_COMPILER_V01", Catalog.GlobalBsaSha256, 1, 0, 0, 0, 0, 2, 0, 2, [], [], instances);
        var path = Path.Combine(Root, "interiors.json");
        // Snake-case property names, the same style as the result JSON the tests read (map_id,
        // artifact_hashes).
        File.WriteAllText(path, JsonSerializer.Serialize(instanceCatalog, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }));
        return (path, records);
    }
}
