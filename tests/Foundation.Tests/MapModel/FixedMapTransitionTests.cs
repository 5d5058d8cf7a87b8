/*
 * Checks how level transitions in a fixed map are compiled from a two-level MIF built in memory,
 * and how the resulting registries validate. The marker builder pairs stairs that sit at the same
 * cell on adjacent levels into reciprocal markers. The registry and audit records are then
 * assembled by hand around those markers, to show that pinned source hashes and fixed counts
 * refuse this data with specific messages.
 */
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;

namespace Foundation.Tests.MapModel;

public sealed class FixedMapTransitionTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "mapmodel-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// Two 6x5 levels: a *LEVELDOWN wall (0x0404) at (3,1) on level 0 above a *LEVELUP wall (0x0303)
    /// at (3,1) on level 1, each in a niche whose only approach is (3,2); start at cell (1,1).
    /// </summary>
    private static byte[] TwoLevelMif()
    {
        SyntheticArenaFiles.SyntheticMifLevel Level(ushort stair)
        {
            // 0x0202 fills the border and cells (2,1) and (4,1), leaving (3,1) walled on three
            // sides and open only from (3,2) below.
            var map1 = new ushort[30];
            for (var y = 0; y < 5; y++)
                for (var x = 0; x < 6; x++)
                    if (x == 0 || y == 0 || x == 5 || y == 4 || (y == 1 && x is 2 or 4)) map1[y * 6 + x] = 0x0202;
            map1[1 * 6 + 3] = stair;
            // FLOR and MAP2 are left all zero, so only MAP1 affects the transitions.
            return new("TEST.INF", new ushort[30], map1, new ushort[30]);
        }
        return SyntheticArenaFiles.Mif(6, 5, (192, 192), Level(0x0404), Level(0x0303));
    }

    [Fact]
    public void BuildsReciprocalRuntimeMarkersForOneMap()
    {
        var arena = MapModelSamples.ArenaDirectory(root, TwoLevelMif());
        var record = MapModelSamples.Record(arena, levelCount: 2);
        // Builds the markers for one map from the level record and catalog, without the
        // fixed-location registry the test below feeds to BuildRuntimeRegistry.
        var markers = ArenaFixedMapLevelTransitionCompilerV01.BuildSingleMapRuntimeMarkers(
            arena, MapModelSamples.Catalog(arena, record), record, "ARENA-MAP-FIXED", "ARENA-LOCATION-FIXED", "TEST.MIF");

        Assert.Equal(2, markers.Count);
        // The level-0 LevelDown marker comes first. It targets level 1 and lands on the matching
        // cell (3,1) there.
        var down = markers[0];
        Assert.Equal(("LevelDown", 1, "ARENA-MAP-FIXED:L000:transition:level-down:03:01", "ARENA-MAP-FIXED:L001:cell:03:01"),
            (down.Kind, down.TargetLevelIndex, down.TransitionId, down.DestinationId));
        // It is reached from (3,2) facing S, triggers on forward collision with the special wall,
        // and carries a heading delta of 256.
        Assert.Equal((3, 2, "S", "FORWARD_COLLISION_SPECIAL_WALL", 256), (down.SourceApproachX, down.SourceApproachY,
            down.SourceApproachDirection, down.ActivationPolicy, down.HeadingDelta512));
        Assert.All(markers, marker => Assert.Equal("RECIPROCAL_MARKER_REQUIRED", marker.ReciprocityPolicy));
        // Each marker names the other as its reciprocal, so the pair links both ways.
        Assert.Equal(markers[1].SourceMarkerId, down.ReciprocalSourceMarkerId);
        Assert.Equal(down.SourceMarkerId, markers[1].ReciprocalSourceMarkerId);
    }

    [Fact]
    public void PinnedHashesAndFixedCountsRefuseSyntheticData()
    {
        var arena = MapModelSamples.ArenaDirectory(root, TwoLevelMif());
        var record = MapModelSamples.Record(arena, levelCount: 2);
        var catalog = MapModelSamples.Catalog(arena, record);
        var bsaSha = MapModelSamples.Sha256(File.ReadAllBytes(Path.Combine(arena, "GLOBAL.BSA")));
        // The same BSA hash is used for all three hash fields, and BuildRuntimeRegistry refuses it
        // as a source identity mismatch.
        var bindings = new ArenaFixedStoryLocationBindingRegistryV01("ARENA_FIXED_STORY_LOCATION_BINDING_REGISTRY_V01", "PASS",
            "ARENA_WORLD_DUNGEON_LOCATION_COMPILER_V02", bsaSha, bsaSha, bsaSha, 0, []);
        Assert.Contains("source identity", Assert.Throws<InvalidDataException>(
            () => ArenaFixedMapLevelTransitionCompilerV01.BuildRuntimeRegistry(arena, catalog, bindings)).Message);
        var markers = ArenaFixedMapLevelTransitionCompilerV01.BuildSingleMapRuntimeMarkers(
            arena, catalog, record, "ARENA-MAP-FIXED", "ARENA-LOCATION-FIXED", "TEST.MIF");

        // The registry is built by hand from the compiler's constants and the markers. Validate
        // rejects its counts with a denominator error.
        var runtime = new ArenaFixedMapLevelTransitionRuntimeRegistryV01(
            ArenaFixedMapLevelTransitionCompilerV01.RuntimeSchema, "PASS", ArenaFixedMapLevelTransitionCompilerV01.CompilerId, bsaSha,
            ArenaFixedMapLevelTransitionCompilerV01.OriginalExecutableSha256, "0x1F76F", "0x0FDAA",
            ArenaFixedMapLevelTransitionCompilerV01.SourceActivationContract, 256, 1, 1, 2, 2, 2, 0, 1, 0,
            [new("ARENA-MAP-FIXED", "ARENA-LOCATION-FIXED", "TEST.MIF", "TEST.MIF", 2, 2, 2, 0, 2, 0)], markers);
        Assert.Contains("denominator", Assert.Throws<InvalidDataException>(runtime.Validate).Message);
        // Replacing the executable hash with the BSA hash moves the failure to an identity error
        // instead.
        Assert.Contains("identity", Assert.Throws<InvalidDataException>((runtime with { OriginalExecutableSha256 = bsaSha }).Validate).Message);

        // An audit registry with pairing still pending fails validation on its denominator as
        // well.
        var audit = new ArenaFixedMapLevelTransitionAuditRegistryV01(
            ArenaFixedMapLevelTransitionCompilerV01.AuditSchema, "PASS", ArenaFixedMapLevelTransitionCompilerV01.CompilerId, bsaSha,
            1, 1, 2, 1, 1, 2, ArenaFixedMapLevelTransitionCompilerV01.PairingPending,
            [new("ARENA-MAP-FIXED", "ARENA-LOCATION-FIXED", "TEST.MIF", "TEST.MIF", 2, 1, 1, 2, ArenaFixedMapLevelTransitionCompilerV01.PairingPending)], []);
        Assert.Contains("denominator", Assert.Throws<InvalidDataException>(audit.Validate).Message);
    }
}
