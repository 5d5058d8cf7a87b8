using System.Text;
using Foundation.Tests.Synthetic;
using TesArenaRemake.Foundation.GameStart;

namespace Foundation.Tests.Compose;

/// <summary>
/// Synthetic inputs of the composition jobs (never original game data):
///   Mif(width, height, levels)   MHDR, then one LEVL per level with an optional INFO and any set of
///                                Type08 layers (detail and random-dungeon sources lack INFO or MAP2).
///   RandomDungeonSources()       BLANK.MIF (128x128 FLOR+MAP1), RANDOM1.MIF (32 levels of 32x32 FLOR+MAP1
///                                naming RD1.INF) and RD1.INF, as GLOBAL.BSA entries.
///   WriteGlobal(root, entries)   writes root/GLOBAL.BSA holding the entries; returns root.
///   CityData(location)           a CITYDATA.65 of 9 provinces x 48 location records.
/// </summary>
internal static class ComposeFiles
{
    public const string RandomDungeonInf = """
        @FLOORS
        FLOOR.IMG
        @WALLS
        WALL.IMG
        """;

    public static byte[] Mif(int width, int height, params (string? Info, (string Tag, ushort[] Words)[] Layers)[] levels)
    {
        using var stream = new MemoryStream();
        stream.Write(Encoding.ASCII.GetBytes("MHDR"));
        stream.Write(BitConverter.GetBytes((ushort)25));
        var header = new byte[25];
        header[1] = 1;
        BitConverter.GetBytes((ushort)192).CopyTo(header, 2);
        BitConverter.GetBytes((ushort)192).CopyTo(header, 10);
        header[19] = (byte)levels.Length;
        BitConverter.GetBytes((ushort)width).CopyTo(header, 21);
        BitConverter.GetBytes((ushort)height).CopyTo(header, 23);
        stream.Write(header);
        foreach (var level in levels)
        {
            using var body = new MemoryStream();
            if (level.Info is not null) WriteTag(body, "INFO", Encoding.ASCII.GetBytes(level.Info + "\0"));
            foreach (var (tag, words) in level.Layers)
            {
                var raw = new byte[words.Length * 2];
                Buffer.BlockCopy(words, 0, raw, 0, raw.Length);
                var compressed = SyntheticArenaFiles.Type08(raw);
                WriteTag(body, tag, [.. BitConverter.GetBytes((ushort)raw.Length), .. compressed]);
            }
            WriteTag(stream, "LEVL", body.ToArray());
        }
        return stream.ToArray();
    }

    public static (string, byte[])[] RandomDungeonSources()
    {
        var blank = Mif(128, 128, (null, [("FLOR", new ushort[128 * 128]), ("MAP1", new ushort[128 * 128])]));
        var rooms = Mif(32, 32, Enumerable.Range(0, 32)
            .Select(_ => ((string?)"RD1.INF", new[] { ("FLOR", new ushort[32 * 32]), ("MAP1", new ushort[32 * 32]) }))
            .ToArray());
        return [("BLANK.MIF", blank), ("RANDOM1.MIF", rooms), ("RD1.INF", SyntheticArenaFiles.ScrambleInf(RandomDungeonInf))];
    }

    public static string WriteGlobal(string root, params (string Name, byte[] Bytes)[] entries)
    {
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), SyntheticArenaFiles.Bsa(entries));
        return root;
    }

    /// <summary>Province p's record: name "PROVINCE p", extent (10p, 20p, 100, 50); location s: name or empty, x = 10 + s, y = 20 + p, flags.</summary>
    public static byte[] CityData(Func<int, int, (string Name, byte Flags)?> location)
    {
        var bytes = new byte[ArenaCityData65DecoderV01.FileLength];
        for (var province = 0; province < ArenaCityData65DecoderV01.ProvinceCount; province++)
        {
            var offset = province * ArenaCityData65DecoderV01.ProvinceRecordLength;
            Encoding.ASCII.GetBytes("PROVINCE " + province).CopyTo(bytes, offset);
            BitConverter.GetBytes((ushort)(10 * province)).CopyTo(bytes, offset + 20);
            BitConverter.GetBytes((ushort)(20 * province)).CopyTo(bytes, offset + 22);
            BitConverter.GetBytes((ushort)100).CopyTo(bytes, offset + 24);
            BitConverter.GetBytes((ushort)50).CopyTo(bytes, offset + 26);
            for (var slot = 0; slot < ArenaCityData65DecoderV01.LocationsPerProvince; slot++)
            {
                if (location(province, slot) is not { } value) continue;
                var record = offset + 28 + slot * ArenaCityData65DecoderV01.LocationRecordLength;
                Encoding.ASCII.GetBytes(value.Name).CopyTo(bytes, record);
                BitConverter.GetBytes((ushort)(10 + slot)).CopyTo(bytes, record + 20);
                BitConverter.GetBytes((ushort)(20 + province)).CopyTo(bytes, record + 22);
                bytes[record + 24] = value.Flags;
            }
        }
        return bytes;
    }

    private static void WriteTag(Stream stream, string tag, byte[] payload)
    {
        stream.Write(Encoding.ASCII.GetBytes(tag));
        stream.Write(BitConverter.GetBytes((ushort)payload.Length));
        stream.Write(payload);
    }
}
