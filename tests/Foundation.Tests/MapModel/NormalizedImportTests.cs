/*
 * Checks the normalized importer on the synthetic map. The first test checks the counts of levels,
 * cells, doors, spawns and player starts. It then checks that canonical serialization opens with
 * the identity object, that WriteArtifacts writes ten hashed files, and that the written map JSON
 * equals the canonical text and produces it again after a snake_case round trip. The second test
 * overwrites the MIF header tag and expects the importer to refuse it with an exact message. Each
 * instance works in its own temporary folder, which Dispose removes.
 */
using System.Text.Json;
using TesArenaRemake.Foundation;

namespace Foundation.Tests.MapModel;

public sealed class NormalizedImportTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "mapmodel-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void ImportsAMapWritesItsArtifactsAndReadsThemBackCanonicallyIdentical()
    {
        var package = MapModelSamples.Import(MapModelSamples.ArenaDirectory(Path.Combine(root, "arena")));

        Assert.Equal((1, 30, 1, 1), (package.Levels.Count, package.CellRegistry.Count, package.DoorDescriptors.Count, package.MonsterSpawnAnchors.Count));
        var start = Assert.Single(package.PlayerStartAnchors);
        // The start lands on cell (1,1) with its X subcell kept at 0.5; the sample record sets
        // PreservePlayerStartSubcell.
        Assert.Equal((1, 1, 0.5f), (start.X, start.Y, start.SubcellX));
        var canonical = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        // The canonical text begins with a newline after the opening brace, a two-space indent and
        // identity as the first key.
        Assert.StartsWith("{\n  \"identity\"", canonical);

        var full = ArenaNormalizedMapImporterV02.WriteArtifacts(package, Path.Combine(root, "full"));
        // Ten artifacts are written, each keyed by file name with its SHA-256.
        Assert.Equal(10, full.Sha256ByFilename.Count);
        var written = File.ReadAllText(Path.Combine(root, "full", "ARENA_MAP_TEST_NORMALIZED_MAP_V02.json"));
        // Snake_case naming matches the property names in the canonical JSON, so the file reads
        // back into the package type.
        var readBack = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(written,
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        Assert.Equal(canonical, written);
        // Serializing the read-back package reproduces the same text, so the round trip neither
        // drops nor reorders anything.
        Assert.Equal(canonical, ArenaNormalizedMapImporterV02.SerializeCanonical(readBack));
    }

    [Fact]
    public void ImporterRefusesABadMifSignature()
    {
        var mif = Foundation.Tests.Synthetic.SyntheticArenaFiles.SampleMif();
        "MHDX"u8.CopyTo(mif);

        var error = Assert.Throws<InvalidDataException>(() => MapModelSamples.Import(MapModelSamples.ArenaDirectory(root, mif)));
        Assert.Equal("MIF header tag is not MHDR.", error.Message);
    }
}
