/*
 * Builds a throwaway Arena data folder and the import inputs that the map-model tests share.
 * ArenaDirectory writes a GLOBAL.BSA holding a MIF and a scrambled INF. Record then opens that
 * folder and takes its hashes from the files as ArenaFileProvider reads them back, so the
 * expectations always agree with whatever bytes were written, a tampered MIF included. Catalog
 * wraps one record with the hash of the whole archive. Import chains Record, Catalog,
 * ToImportRequest and the importer, so ArenaDirectory must run first on the same root.
 */
using System.Security.Cryptography;
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;

namespace Foundation.Tests.MapModel;

/// <summary>
/// Import requests and source catalogs over the synthetic GLOBAL.BSA, with the hashes of the
/// synthetic files (the importer checks the request's own expectations, not pinned originals).
/// </summary>
internal static class MapModelSamples
{
    public const string MapId = "ARENA-MAP-TEST";

    /// <summary>
    /// Every hash that this class places in a record or catalog goes through this method, so all of
    /// them share one form: 64 lowercase hex characters.
    /// </summary>
    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Writes root/GLOBAL.BSA with TEST.MIF (the given MIF, or the 6x5 sample) and TEST.INF.</summary>
    public static string ArenaDirectory(string root, byte[]? mif = null)
    {
        Directory.CreateDirectory(root);
        // The entries are named as the record later refers to them. The INF goes in through
        // ScrambleInf, and the record hashes whatever bytes the provider returns for it.
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), SyntheticArenaFiles.Bsa(
            ("TEST.MIF", mif ?? SyntheticArenaFiles.SampleMif()),
            ("TEST.INF", SyntheticArenaFiles.ScrambleInf(SyntheticArenaFiles.SampleInf))));
        return root;
    }

    public static ArenaWorldMapSourceRecordV01 Record(string root, int levelCount = 1)
    {
        var provider = ArenaFileProvider.Open(root);
        // Each level index from 0 to levelCount - 1 gets the same 6x5 grid and TEST.INF, matching
        // the 6x5 sample MIF. With the default of one level, the map has 30 cells.
        var levels = Enumerable.Range(0, levelCount).Select(index => new ArenaWorldMapSourceLevelV01(index, 6, 5, ["TEST.INF"])).ToArray();
        // The MIF and INF hashes come from the files just written, not from constants. A MIF
        // passed to ArenaDirectory therefore still matches its record, and any refusal must come
        // from the MIF's content.
        return new ArenaWorldMapSourceRecordV01(
            "ARENA-SOURCE-MIF-BSA-TEST", MapId, "ARENA-LOCATION-TEST", "Test Map", "TEST.MIF",
            Sha256(provider.ReadAllBytes("TEST.MIF").Bytes), "GLOBAL.BSA", 0, 2, "FIXED_STORY_DUNGEON", "FIXED_MAP",
            "SOURCE_ACTIVE_REQUIRED", "CLASSIC_ORIGINAL", "1", "SOURCE_LOCATION_BOUND",
            [new ArenaNormalizedSourceExpectation("TEST.INF", Sha256(provider.ReadAllBytes("TEST.INF").Bytes), "LEVEL_INF")],
            levels, [],
            new ArenaNormalizedEntityClassificationProfile(["RAT.DFA"], [], [], [], ["RAT.DFA"]),
            [], true, [], "NOT_PRESENT")
        {
            // These are set in the initializer after construction. The loot table id is resolved
            // from the same MIF name and map family that the record carries.
            LootTableReference = ArenaLootTableIdentityV02.ResolveMapLootTableId("TEST.MIF", "FIXED_STORY_DUNGEON"),
            EncounterEnvironmentProfile = ArenaNormalizedEncounterEnvironmentProfilesV01.DungeonMode3(),
            PreservePlayerStartSubcell = true
        };
    }

    /// <summary>
    /// The counts 1, 1, 0, 1 describe a single record. The atlas test raises SourceRecordCount when
    /// it puts two records in.
    /// </summary>
    public static ArenaWorldMapSourceCatalogV01 Catalog(string root, ArenaWorldMapSourceRecordV01 record) =>
        new("ARENA_WORLD_MAP_SOURCE_CATALOG_V01", "PASS", "TEST_CATALOG_BUILDER",
            Sha256(File.ReadAllBytes(Path.Combine(root, "GLOBAL.BSA"))), 1, 1, 0, 1, [record]);

    public static ArenaNormalizedMapPackage Import(string root)
    {
        var record = Record(root);
        // Record, Catalog and the request all read from root, so root must already hold the
        // archive that ArenaDirectory writes.
        return ArenaNormalizedMapImporterV02.Import(ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(Catalog(root, record), record, root));
    }
}
