/*
 * Checks the readers for the map archive and level files: the BSA container, MIF levels and their
 * layers, INF texture and flat tables, wilderness RMD files, and the Type08 decompressor. Most
 * tests either build a GLOBAL.BSA from SyntheticArenaFiles helpers in a per-instance temp folder,
 * or use the sample directory through ReadSample. The parsed results then feed the resolvers, the
 * structure builder and the navigation planner, so later tests depend on the sample layout: a 6×5
 * level with one INF. The malformed-input tests pin down which failures throw which exception and
 * which are reported as error strings.
 */
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation;

namespace Foundation.Tests.MapCore;

public sealed class MapCoreTests : IDisposable
{
    /// <summary>
    /// A unique temp folder per instance, deleted on Dispose.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "mapcore-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
            Directory.Delete(root, true);
    }

    /// <summary>
    /// Returns the MIF's raw bytes alongside its parsed metadata, because the grid and interaction
    /// extractors work on the bytes directly.
    /// </summary>
    private (MifMetadata Mif, byte[] MifBytes, InfMetadata Inf) ReadSample()
    {
        var provider = ArenaFileProvider.Open(SyntheticArenaFiles.SampleArenaDirectory(root));
        var mifBytes = provider.ReadAllBytes("TEST.MIF").Bytes;
        return (MifParser.Parse("TEST.MIF", mifBytes), mifBytes, InfParser.Parse("TEST.INF", provider.ReadAllBytes("TEST.INF")));
    }

    [Fact]
    public void ReadsBsaAndTheMifInfAndRmdInIt()
    {
        // 12288 words fill an uncompressed RMD, which is 24576 bytes; the malformed-input test
        // uses a file two bytes short of that.
        var raw = Enumerable.Range(0, 12288).Select(i => (ushort)i).ToArray();
        // Two runs: the first 6000 words hold one value and the remaining 6288 another, so the RLE
        // stream stays short.
        var runs = Enumerable.Range(0, 12288).Select(i => (ushort)(i < 6000 ? 0x1234 : 0xABCD)).ToArray();
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), SyntheticArenaFiles.Bsa(
            ("TEST.MIF", SyntheticArenaFiles.SampleMif()),
            ("TEST.INF", SyntheticArenaFiles.ScrambleInf(SyntheticArenaFiles.SampleInf)),
            ("WILD001.RMD", SyntheticArenaFiles.RawRmd(raw)),
            ("WILD005.RMD", SyntheticArenaFiles.RleRmd(runs))));
        var provider = ArenaFileProvider.Open(root);

        var bsa = provider.GlobalBsa!.ToMetadata();
        // There are four entries. Only the scrambled TEST.INF counts as an INF entry, and the
        // footer offset must match the end of the payload.
        Assert.Equal((4, 1, true), (bsa.EntryCount, bsa.InfEntryCount, bsa.FooterMatchesPayloadEnd));
        // Entries are enumerated in the order they were written.
        Assert.Equal(["TEST.MIF", "TEST.INF", "WILD001.RMD", "WILD005.RMD"], provider.GlobalBsa.EnumerateEntries().Select(entry => entry.Name));

        // Looking up the name in lower case still finds TEST.MIF.
        var mif = MifParser.Parse("TEST.MIF", provider.ReadAllBytes("test.mif").Bytes);
        Assert.Empty(mif.Errors);
        Assert.Equal(("MHDR", 6, 5, 1), (mif.Header.Tag, mif.Header.MapWidth, mif.Header.MapHeight, mif.ParsedLevelCount));
        // Start point X 192 is expected as a Unity X of 1.5, which is 192/128.
        Assert.Equal((192, 1.5), (mif.Header.StartPoints[0].X, mif.Header.StartPoints[0].UnityX));
        Assert.Equal(["TEST.INF"], mif.Levels[0].InfoReferences);
        var map1 = mif.Levels[0].Tags.Single(tag => tag.Tag == "MAP1").Layer!;
        // The class counts add up to 30, one for each cell of the 6×5 MAP1 layer.
        Assert.Equal(new Dictionary<string, int> { ["Door"] = 1, ["Empty"] = 9, ["EntityOrFlat"] = 1, ["Wall"] = 19 }, map1.ClassCounts);

        var inf = InfParser.Parse("TEST.INF", provider.ReadAllBytes("TEST.INF"));
        Assert.Equal(["FLOOR.IMG", "WALL.IMG", "STAIRUP.IMG", "STAIRDN.IMG"], inf.VoxelTextureEntries.Select(entry => entry.Filename));
        Assert.Equal((2, 3), (inf.SpecialTextureIds["*LEVELUP"], inf.SpecialTextureIds["*LEVELDOWN"]));
        Assert.Equal(("RAT.DFA", 32), (inf.FlatEntries[0].Filename, inf.FlatEntries[0].ItemId));
        Assert.Equal(new InfKeyMetadata(0, 1, 0), inf.KeyDefinitions.Single());

        // The raw file decodes to the same 12288 words. The RLE file consumes 10 bytes and leaves
        // none trailing.
        var rawDecoded = ArenaWildernessRmdCodecV01.Decode(provider.ReadAllBytes("WILD001.RMD"));
        var rleDecoded = ArenaWildernessRmdCodecV01.Decode(provider.ReadAllBytes("WILD005.RMD"));
        Assert.Equal(raw.Select(word => (int)word), rawDecoded.Planes.SelectMany(plane => plane.Words));
        Assert.Equal(("SOURCE_SIGNED_WORD_RUN_RLE", 10, 0), (rleDecoded.Encoding, rleDecoded.ConsumedByteCount, rleDecoded.TrailingByteCount));
        Assert.Equal(runs.Select(word => (int)word), rleDecoded.Planes.SelectMany(plane => plane.Words));
    }

    [Fact]
    public void ResolvesLayersCellsAndInteractions()
    {
        var (mif, mifBytes, inf) = ReadSample();

        var references = LayerReferenceResolver.Resolve(mif, [inf]);
        // The MAP1 value 0x0303 resolves to a wall textured with STAIRUP.IMG, matching the
        // *LEVELUP special texture id 2 in the INF.
        var stair = references.Single(reference => reference.LayerTag == "MAP1" && reference.Value == 0x0303);
        Assert.Equal(("Wall", "STAIRUP.IMG"), (stair.Kind, stair.Textures.Single().Entry!.Filename));
        var door = references.Single(reference => reference.HexValue == "0xB002");
        Assert.Equal(("Door", "Swinging", "WALL.IMG"), (door.Kind, door.DoorType, door.Textures.Single().Entry!.Filename));

        // The layers come back in file order: FLOR, MAP1, MAP2.
        var grids = MifLayerGridExtractor.Extract(mifBytes);
        Assert.Equal(["FLOR", "MAP1", "MAP2"], grids.Select(grid => grid.LayerTag));
        var map1 = grids.Single(grid => grid.LayerTag == "MAP1");
        var cells = LayerCellResolver.ResolveCells(0, "MAP1", map1.Width, map1.Height, map1.Words, inf);
        // Cell (2,2) of MAP1 holds the RAT.DFA flat with item id 32, while cell 0 is a wall.
        var flat = cells.Single(cell => cell.X == 2 && cell.Y == 2).Reference.Flat!;
        Assert.Equal(("RAT.DFA", 32), (flat.Entry.Filename, flat.Entry.ItemId));
        Assert.Equal("Wall", cells[0].Reference.Kind);

        // The sample has one level, so it yields a single interaction set with one lock, one
        // trigger and one target record.
        var interactions = MifInteractionExtractor.Extract(mifBytes).Single();
        Assert.Equal(new MifLockRecordMetadata(1, 2, 5), interactions.Locks.Single());
        Assert.Equal(new MifTriggerRecordMetadata(2, 1, 3, -1), interactions.Triggers.Single());
        Assert.Equal(new MifTargetRecordMetadata(4, 3), interactions.Targets.Single());
    }

    [Fact]
    public void BuildsLevelStructureAndNavigationPlan()
    {
        var (mif, mifBytes, inf) = ReadSample();

        // Every one of the three layers has a cell for each of the 6×5 positions.
        var structure = ArenaLevelStructureBuilder.Build(mif, MifLayerGridExtractor.Extract(mifBytes), [inf]).Single();
        Assert.Equal((6, 5, 30, 30, 30), (structure.Width, structure.Height, structure.FlorCells.Count, structure.Map1Cells.Count, structure.Map2Cells.Count));

        var plan = ArenaNavigationPlanner.Build(mif, [structure], [inf]).Single();
        // The planner finds the level-up stair at (3,1) and the door at (1,2), in that order.
        Assert.Equal([("LevelUp", 3, 1), ("Door", 1, 2)], plan.TransitionMarkers.Select(marker => (marker.Kind, marker.X, marker.Y)));
        Assert.Equal(new ArenaItemMarkerMetadata(0, 2, 2, 0, 32), plan.ItemMarkers.Single());
        var spawn = plan.SpawnMarkers.Single(marker => marker.IsPrimarySpawn);
        Assert.Equal((192, 192, true), (spawn.X, spawn.Y, spawn.WithinStructureBounds));
        // Only start point 0 may be marked as the primary spawn.
        Assert.DoesNotContain(plan.SpawnMarkers, marker => marker.IsPrimarySpawn && marker.StartPointIndex != 0);
    }

    [Fact]
    public void MifReaderReportsABadLevelSignature()
    {
        var bytes = SyntheticArenaFiles.SampleMif();
        "LEVX"u8.CopyTo(bytes.AsSpan(31));

        // A bad signature does not throw here. The parser drops the level and records the error,
        // while the grid extractor returns nothing.
        var mif = MifParser.Parse("TEST.MIF", bytes);

        Assert.Empty(mif.Levels);
        Assert.Equal("Expected LEVL at offset 31, found LEVX.", mif.Errors.Single());
        Assert.Empty(MifLayerGridExtractor.Extract(bytes));
    }

    [Fact]
    public void CompressedBsaEntryIsRefused()
    {
        Directory.CreateDirectory(root);
        // The third tuple element marks the entry as compressed. Its metadata is still readable,
        // but reading its bytes is refused with NotSupportedException.
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), SyntheticArenaFiles.Bsa(("TEST.INF", new byte[] { 1, 2, 3 }, true)));
        var provider = ArenaFileProvider.Open(root);

        Assert.True(provider.TryGetFileMetadata("TEST.INF", out var metadata) && metadata.Compressed == true);
        Assert.Throws<NotSupportedException>(() => provider.ReadAllBytes("TEST.INF"));
    }

    [Fact]
    public void TruncatedLayerIsRefused()
    {
        var words = new ushort[6 * 5];
        // MAP1 gets 29 words where a 6×5 layer needs 30. Grid extraction throws, naming the
        // decoded count.
        var bytes = SyntheticArenaFiles.Mif(6, 5, (192, 192), new SyntheticArenaFiles.SyntheticMifLevel("TEST.INF", words, words[..29], words));

        var error = Assert.Throws<InvalidDataException>(() => MifLayerGridExtractor.Extract(bytes));
        Assert.Contains("decoded words 29", error.Message);
    }

    [Fact]
    public void Type08MatchesCopyFromTheSpaceFilledWindowAndNeverOverrun()
    {
        // Seventy literal symbols with values 0 to 69 give the back-reference below a long
        // history.
        var history = Enumerable.Range(0, 70).Select(value => (value, "")).ToList();
        // Prefix 0x02 plus bit 1 is distance 5; prefix 0x20 plus bits 00 is distance 64.
        Assert.Equal("ABCDEFABC"u8.ToArray(), Type08Decompressor.Decode(SyntheticArenaFiles.Type08Stream(
            [.. "ABCDEF".Select(letter => ((int)letter, "")), (256, "000000101")]), 9));
        Assert.Equal(new byte[] { 5, 6, 7, 8 }, Type08Decompressor.Decode(SyntheticArenaFiles.Type08Stream(
            [.. history, (257, "0010000000")]), 74)[70..]);
        // With no prior output, a copy reads from the initial window and yields three spaces.
        Assert.Equal("   "u8.ToArray(), Type08Decompressor.Decode(SyntheticArenaFiles.Type08Stream((256, "000000000")), 3));
        // One literal followed by a 3-byte copy would produce 4 bytes where 3 are expected, so the
        // decoder throws instead of writing past the requested length.
        Assert.Throws<InvalidDataException>(() => Type08Decompressor.Decode(SyntheticArenaFiles.Type08Stream((65, ""), (256, "000000000")), 3));
    }

    [Fact]
    public void Type08KeepsDecodingOnceTheRootCountReachesTheLimitAndTheTreeIsRebuilt()
    {
        // 314 leaves start at count 1, so the root reaches 0x8000 after 32454 symbols.
        var data = Enumerable.Range(0, 33000).Select(index => (byte)(index * 7)).ToArray();
        Assert.Equal(data, Type08Decompressor.Decode(SyntheticArenaFiles.Type08(data), data.Length));
    }

    [Fact]
    public void ReadersRefuseMalformedInfRmdAndBsa()
    {
        // Local helpers wrap bytes as a loose blob and parse ASCII text as an INF.
        ArenaFileBlob Loose(string name, byte[] bytes) => new(name, "loose", bytes);
        InfMetadata Inf(string text) => InfParser.Parse("BAD.INF", Loose("BAD.INF", System.Text.Encoding.ASCII.GetBytes(text)));

        // Refused: an @FLATS line with S:-1, a *TEXT entry followed by two + lines, and a + line
        // with no *TEXT header.
        Assert.Throws<InvalidDataException>(() => Inf("@FLATS\nRAT.DFA S:-1"));
        Assert.Throws<InvalidDataException>(() => Inf("@TEXT\n*TEXT 1\n+1\n+2"));
        Assert.Throws<InvalidDataException>(() => Inf("@TEXT\n+1"));
        // Refused RMDs: a 6-byte WILD071, a WILD001 two bytes short of the raw size, and two
        // 6-byte WILD005 streams that fail RLE decoding.
        Assert.Throws<InvalidDataException>(() => ArenaWildernessRmdCodecV01.Decode(Loose("WILD071.RMD", new byte[6])));
        Assert.Throws<InvalidDataException>(() => ArenaWildernessRmdCodecV01.Decode(Loose("WILD001.RMD", new byte[24574])));
        Assert.Throws<InvalidDataException>(() => ArenaWildernessRmdCodecV01.Decode(Loose("WILD005.RMD", [0x00, 0x30, 0x00, 0x00, 0x00, 0x00])));
        Assert.Throws<InvalidDataException>(() => ArenaWildernessRmdCodecV01.Decode(Loose("WILD005.RMD", [0x00, 0x30, 0x01, 0xD0, 0x00, 0x00])));

        Directory.CreateDirectory(root);
        // A 4-byte GLOBAL.BSA fails as soon as the provider opens the directory.
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), [3, 0, 0, 0]);
        Assert.Throws<InvalidDataException>(() => ArenaFileProvider.Open(root));
    }
}
