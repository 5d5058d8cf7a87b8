/*
 * Checks two paths through a compiled wilderness window. First, a building's door resolves to an
 * approach cell, a return placement and time-based access. Second, a wilderness entrance maps to
 * an interior that the pinned archive check refuses, while its dungeon seed and random-dungeon
 * composition still work. Each instance works in its own temporary directory, which Dispose
 * removes.
 */
using TesArenaRemake.Foundation;

namespace Foundation.Tests.Compose;

public sealed class AccessAndInteriorTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps tests from sharing files, since xUnit builds one instance
    /// per test.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "compose-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void ResolvesTheAccessAndEntranceApproachOfWildernessBuildings()
    {
        var (window, _, _) = new WildernessFixture(root).CompileWindow(10, 10);

        var resolutions = ArenaBuildingEntranceApproachResolverV01.ResolveAll(window);
        var tavern = window.LevelTransitions.First(transition => transition.SourceAssetId == "TAVERN.IMG");
        var approach = resolutions[tavern.TransitionId].SelectedApproaches.Single();
        // The tavern's transition cell is the facade itself, and its approach lies exactly one
        // cell away.
        Assert.Equal((tavern.X, tavern.Y, 1), (approach.FacadeX, approach.FacadeY, approach.SourceToApproachDistance));
        // The approach cell is the facade moved by the chosen delta, so a facade at (5,5) with
        // delta (0,1) gives (5,6).
        Assert.Equal((approach.FacadeX + approach.DeltaX, approach.FacadeY + approach.DeltaY), (approach.ApproachX, approach.ApproachY));
        Assert.Equal(tavern.TransitionId, ArenaBuildingEntranceApproachResolverV01.Resolve(window, tavern).TransitionId);
        var placement = ArenaBuildingEntranceApproachResolverV01.ResolveReciprocalReturnPlacement(approach);
        // The return placement puts the player at the centre of the approach cell on a 128-unit
        // grid, so cell 6 gives 6*128+64 = 832, facing away from the facade.
        Assert.Equal((approach.ApproachX * 128 + 64, ArenaBuildingEntranceApproachResolverV01.FacingAwayFromFacadeHeading512(approach.Direction)),
            (placement.ArenaX, placement.Heading512));

        // Times are in minutes: 720 is noon, 1200 is 20:00, and the last is noon of the day that
        // begins at minute 199*1440.
        const long noon = 720, night = 1200, equipmentHoliday = 199 * 1440 + 720;
        Assert.True(ArenaBuildingAccessPolicyRuntimeV01.Evaluate(tavern.BuildingAccess!, night).AllowsEntry);
        var smithy = window.LevelTransitions.First(transition => transition.SourceAssetId == "BS.IMG").BuildingAccess!;
        Assert.Equal("ORDINARY_LOCKED", ArenaBuildingAccessPolicyRuntimeV01.Evaluate(smithy, noon).Outcome);
        var equipment = ArenaBuildingAccessPolicyRuntimeV01.CreateExteriorEntryBinding("shop", "EQUIP", 0, "TEST");
        // The equipment shop is open at noon, but its hours close it at night and at noon on that
        // day-199 date.
        Assert.Equal(["OPEN_AND_ENTERABLE", "CLOSED_BY_TIME_POLICY", "CLOSED_BY_TIME_POLICY"],
            new[] { noon, night, equipmentHoliday }.Select(minutes => ArenaBuildingAccessPolicyRuntimeV01.Evaluate(equipment, minutes).Outcome));
        var temple = ArenaBuildingAccessPolicyRuntimeV01.CreateExteriorEntryBinding("temple", "TEMPLE", 3, "TEST");
        // On that same date the temple still lets the player in.
        Assert.True(ArenaBuildingAccessPolicyRuntimeV01.Evaluate(temple, equipmentHoliday).AllowsEntry);
    }

    [Fact]
    public void CompilesAWildernessInteriorBehindThePinnedArchive()
    {
        var fixture = new WildernessFixture(root);
        var (_, entrances, _) = fixture.CompileWindow(10, 10);
        var tavern = entrances.Entrances.First(entrance => entrance.InteriorFamily == "TAVERN");
        // A tavern entrance is a prefab in menu slot 3, and its MIF name carries a variant chosen
        // from its absolute position.
        Assert.Equal(("PREFAB", 3, $"TAVERN{ArenaWildernessInteriorProductRuntimeV01.ResolveOrdinaryVariant(tavern.AbsoluteX, tavern.AbsoluteY)}.MIF"),
            (tavern.InteriorKind, tavern.MenuSlot, tavern.SourceMifName));
        // The archive under the fixture root does not match the pinned GLOBAL.BSA identity, so the
        // interior compile is refused.
        var refusal = Assert.Throws<InvalidDataException>(() => ArenaWildernessInteriorProductRuntimeV01.CompileInterior(fixture.Settlement.Root, tavern, 7));
        Assert.Equal("WILDERNESS_INTERIOR_GLOBAL_BSA_IDENTITY_MISMATCH", refusal.Message);

        // Behind the check, a den at the same spot composes the random dungeon of its block seed.
        var den = tavern with { InteriorKind = "RANDOM_DUNGEON", InteriorFamily = "DUNGEON", SourceMifName = "BLANK.MIF", MenuSlot = null };
        Assert.Throws<InvalidDataException>(() => ArenaWildernessInteriorProductRuntimeV01.CompileInterior(fixture.Settlement.Root, den, 7));
        var seed = ArenaWildernessInteriorProductRuntimeV01.ResolveWildernessDungeonSeed(7, den.AbsoluteX, den.AbsoluteY);
        // The seed adds the 64-cell block index, row times 64 plus column, to the base seed: at
        // (130, 200) that is 7 + (3<<6) + 2 = 201.
        Assert.Equal(7u + (uint)((den.AbsoluteY / 64 << 6) + den.AbsoluteX / 64), seed);
        var files = ComposeFiles.RandomDungeonSources().ToDictionary(file => file.Item1, file => file.Item2);
        // Each source is pinned by the lowercase hex SHA-256 of its bytes.
        string Hash(string name) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(files[name]));
        var request = new ArenaRandomDungeonCompositionRequestV01("ARENA_RANDOM_DUNGEON_COMPOSITION_REQUEST_V01",
            den.DestinationMapId, den.DestinationLocationId, den.DestinationMapId + ":arrival:WORLD_TRAVEL",
            "BLANK.MIF", Hash("BLANK.MIF"), "RANDOM1.MIF", Hash("RANDOM1.MIF"), "RD1.INF", Hash("RD1.INF"), seed, true, false, "NOT_APPLICABLE");
        var composed = ArenaRandomDungeonMapCompositorV01.Compose(fixture.Settlement.Root, request);
        Assert.Equal((64, 64), (composed.Manifest.Width, composed.Manifest.Height));
        // The composed dungeon spans 64x64 cells with one or two levels.
        Assert.InRange(composed.Manifest.LevelCount, 1, 2);
        Assert.NotNull(composed.PreparedImport.LogicalMap);
    }
}
