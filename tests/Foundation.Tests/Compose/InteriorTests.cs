/*
 * Builds a settlement tavern interior from its production map record, checks its exit approach,
 * and rewrites one settlement's interior package for another settlement that uses the same MIF.
 * The Instance helper derives every map, location, anchor and return id from the parent slot, so
 * template and target differ only in those ids. Each test runs under a fresh temporary path, which
 * Dispose deletes.
 */
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;

namespace Foundation.Tests.Compose;

public sealed class InteriorTests : IDisposable
{
    /// <summary>
    /// SettlementFixture scrambles this into TAVERN.INF, where the door image named by the return
    /// binding is the second wall entry.
    /// </summary>
    private const string TavernInf = """
        @FLOORS
        FLOOR.IMG
        @WALLS
        WALL.IMG
        TAV_DOOR.IMG
        """;

    private readonly string root = Path.Combine(Path.GetTempPath(), "compose-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>An 8x8 tavern: walls around, its return door (TAV_DOOR.IMG) at (0,3), entry at cell (1,1).</summary>
    private static byte[] Tavern()
    {
        var map1 = new ushort[64];
        for (var i = 0; i < 8; i++)
            map1[i] = map1[56 + i] = map1[i * 8] = map1[i * 8 + 7] = 0x0202;
        // Index 24 is (0,3), so the door word replaces the left wall there, matching what the
        // return binding expects.
        map1[3 * 8] = 0x0303;
        // The level's INFO names TAVERN.INF, which the test adds to the archive beside
        // TAVERN1.MIF.
        return ComposeFiles.Mif(8, 8, ("TAVERN.INF", [("FLOR", new ushort[64]), ("MAP1", map1), ("MAP2", new ushort[64])]));
    }

    private static ArenaSettlementInteriorInstanceV01 Instance(string parentSlot, ArenaWorldMapSourceRecordV01 source)
    {
        var parentMapId = "ARENA-MAP-LOCATION-P01-S" + parentSlot;
        var mapId = parentMapId + ":interior:macro:00:00";
        // The return binding sits at (0,3) with word 0x0303, the door that Tavern() places.
        return new ArenaSettlementInteriorInstanceV01(
            mapId + ":instance", mapId, "ARENA-LOCATION-P01-S" + parentSlot + ":interior:macro:00:00",
            "ARENA-LOCATION-P01-S" + parentSlot, parentMapId, "TAVERN", 1, source.MifName, source.MifSha256, source.SourceRecordId,
            0, 1, 1, mapId + ":arrival:INTERIOR_ENTRY", [parentMapId + ":L000:transition:interior-enter:05:05"],
            new ArenaSettlementInteriorReturnBindingV01(mapId + ":L000:transition:interior-exit:00:03", 0, 0, 3, 0x0303, "0x0303", "Wall",
                "TAV_DOOR.IMG", parentMapId + ":runtime-return:" + mapId, "CONTACT_INTERACT", "TEST"),
            "ARENA_WORLD_MAP_PERSISTENT_STATE_BY_LOCATION_OWNED_INTERIOR_MAP_ID", "TEST");
    }

    [Fact]
    public void BuildsASettlementInteriorInstanceBehindTheSettlementDenominatorAndMaterializesAnother()
    {
        var settlement = new SettlementFixture(root, ("TAVERN1.MIF", Tavern()), ("TAVERN.INF", SyntheticArenaFiles.ScrambleInf(TavernInf)));
        // A catalog that holds only the fixture's single settlement, which BuildCatalog refuses
        // with InvalidDataException.
        var oneSettlement = new ArenaSettlementLocationCatalogV01(ArenaSettlementLocationCompilerV01.CatalogSchema, "PASS",
            ArenaSettlementLocationCompilerV01.CompilerId, "", "", settlement.Catalog.GlobalBsaSha256, 1, 1, 0, [settlement.Plan], []);
        Assert.Throws<InvalidDataException>(() => ArenaSettlementInteriorInstanceCompilerV01.BuildCatalog(settlement.Root, oneSettlement, settlement.Catalog));

        // Behind the denominator: two settlements' instances of TAVERN1.MIF, one a template of the other.
        var source = settlement.Catalog.Records.Single(record => record.MifName == "TAVERN1.MIF");
        var template = Instance("02", source);
        var target = Instance("03", source);
        // The instance catalog is built by hand with the two instances and 16 menu slots, all
        // mapped to no-op rules.
        var interiors = new ArenaSettlementInteriorInstanceCatalogV01("ARENA_SETTLEMENT_INTERIOR_INSTANCE_CATALOG_V01", "PASS",
            ArenaSettlementInteriorInstanceCompilerV01.CompilerId, settlement.Catalog.GlobalBsaSha256, 2, 0, 0, 0, 0, 2, 0, 2,
            Enumerable.Range(0, 16).Select(slot => new ArenaSettlementMenuDispatchRuleV01(slot, "", "SOURCE_NO_OP", "", "", "")).ToArray(), [], [template, target]);
        var production = ArenaSettlementInteriorInstanceCompilerV01.BuildProductionMapCatalog(interiors, settlement.Catalog);
        var record = production.Records.Single(value => value.MapId == template.InteriorMapId);
        // The template's production record is a service interior whose only transition is its
        // exit.
        Assert.Equal(("LOCATION_OWNED_SERVICE_INTERIOR", "INTERIOR_EXIT"), (record.MapFamily, record.TransitionRules.Single().Kind));

        var package = ArenaNormalizedMapImporterV02.Import(ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(production, record, settlement.Root));
        // Inside, the return door's approach is the floor cell in front of it.
        var exit = ArenaBuildingEntranceApproachResolverV01.ResolveAll(package).Values.Single().SelectedApproaches.Single();
        // The door at (0,3) faces east onto floor cell (1,3).
        Assert.Equal((0, 3, 1, 3, "E"), (exit.FacadeX, exit.FacadeY, exit.ApproachX, exit.ApproachY, exit.Direction));
        var manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(record, package);
        // The descriptor pairs template and target with the primary source record id taken from
        // the imported package.
        var descriptor = ArenaSettlementInteriorPackageMaterializerV01.Describe(template, target,
            package.SourceRecords.Single(value => value.Role == "PRIMARY_MAP").SourceId);
        var payload = ArenaSettlementInteriorPackageMaterializerV01.Materialize(
            ArenaNormalizedMapImporterV02.SerializeCanonical(package), ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(manifest), descriptor);

        // No id from the template's parent slot survives in the rewritten package.
        Assert.DoesNotContain("P01-S02", payload.PackageJson);
        // The only arrival anchor is the target's entry anchor.
        Assert.Equal([target.EntryArrivalAnchorId], payload.ArrivalAnchorIds);
        Assert.Contains(target.ReturnBinding.DestinationId, payload.PackageJson);
        // A target whose return door sits at x = 1 instead of 0 no longer agrees with the
        // template, and Describe refuses it.
        Assert.Throws<InvalidDataException>(() => ArenaSettlementInteriorPackageMaterializerV01.Describe(template,
            target with { ReturnBinding = target.ReturnBinding with { X = 1 } }, descriptor.SourcePrimaryRecordId));
    }
}
