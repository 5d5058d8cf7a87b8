using System.Text;

namespace Foundation.Tests.Synthetic;

/// <summary>
/// Writes small synthetic Arena files for tests (never original game data).
///   Bsa(entries)                   GLOBAL.BSA bytes: u16 count, payloads, 18-byte footer rows
///                                  (12-byte name, u16 compressed flag, u32 length).
///   Type08(bytes)                  literal-only Type08 (adaptive Huffman) stream that the MIF reader decodes;
///                                  Type08Stream(tokens) also writes match symbols with their distance bits.
///   Mif(width, height, start, levels)  MHDR header (start point in Arena units, 128 per cell), then one
///                                  LEVL per SyntheticMifLevel: INFO, FLOR/MAP1/MAP2 (Type08), LOCK/TARG/TRIG.
///   ScrambleInf(text)              INF text as GLOBAL.BSA stores it (byte i XOR i); loose INF files are plain ASCII.
///   RawRmd(words) / RleRmd(words)  WILD001-004 raw planes / WILD005+ signed word runs (12288 words = 3 x 64x64).
///   SampleMif() / SampleInf        a 6x5 one-level map: border walls 0x0202 (WALL.IMG), *LEVELUP wall 0x0303 at
///                                  (3,1), door 0xB002 at (1,2) locked at level 5, flat 0x8000 (RAT.DFA, *ITEM 32)
///                                  at (2,2), trigger at (2,1), target at (4,3), start at cell (1,1) = units 192,192.
///   SampleArenaDirectory(root)     writes root/GLOBAL.BSA holding TEST.MIF and the scrambled TEST.INF; returns root.
/// </summary>
public static class SyntheticArenaFiles
{
    public sealed record SyntheticMifLevel(
        string InfName,
        ushort[] Flor,
        ushort[] Map1,
        ushort[] Map2,
        byte[]? Lock = null,
        byte[]? Targ = null,
        byte[]? Trig = null);

    public const string SampleInf = """
        @FLOORS
        FLOOR.IMG
        @WALLS
        WALL.IMG
        *LEVELUP
        STAIRUP.IMG
        *LEVELDOWN
        STAIRDN.IMG
        @FLATS
        *ITEM 32
        RAT.DFA
        @TEXT
        *TEXT 0
        +1
        ^A riddle.
        """;

    public static byte[] Bsa(params (string Name, byte[] Bytes)[] entries) =>
        Bsa(entries.Select(entry => (entry.Name, entry.Bytes, false)).ToArray());

    public static byte[] Bsa(params (string Name, byte[] Bytes, bool Compressed)[] entries)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)entries.Length);
        foreach (var entry in entries)
            writer.Write(entry.Bytes);
        foreach (var entry in entries)
        {
            var name = new byte[12];
            Encoding.ASCII.GetBytes(entry.Name).CopyTo(name, 0);
            writer.Write(name);
            writer.Write((ushort)(entry.Compressed ? 1 : 0));
            writer.Write((uint)entry.Bytes.Length);
        }
        writer.Flush();
        return stream.ToArray();
    }

    public static byte[] Mif(int width, int height, (int X, int Y) startUnits, params SyntheticMifLevel[] levels)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("MHDR"));
        writer.Write((ushort)25);
        writer.Write((byte)0);
        writer.Write((byte)1);
        for (var i = 0; i < 4; i++)
            writer.Write((ushort)(i == 0 ? startUnits.X : 0));
        for (var i = 0; i < 4; i++)
            writer.Write((ushort)(i == 0 ? startUnits.Y : 0));
        writer.Write((byte)0);
        writer.Write((byte)levels.Length);
        writer.Write((byte)0);
        writer.Write((ushort)width);
        writer.Write((ushort)height);
        foreach (var level in levels)
        {
            var body = new MemoryStream();
            WriteTag(body, "INFO", Encoding.ASCII.GetBytes(level.InfName + "\0"));
            WriteLayer(body, "FLOR", level.Flor);
            WriteLayer(body, "MAP1", level.Map1);
            WriteLayer(body, "MAP2", level.Map2);
            if (level.Lock is not null) WriteTag(body, "LOCK", level.Lock);
            if (level.Targ is not null) WriteTag(body, "TARG", level.Targ);
            if (level.Trig is not null) WriteTag(body, "TRIG", level.Trig);
            WriteTag(stream, "LEVL", body.ToArray());
        }
        return stream.ToArray();
    }

    public static byte[] SampleMif()
    {
        const int width = 6, height = 5;
        var map1 = new ushort[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (x == 0 || y == 0 || x == width - 1 || y == height - 1)
                    map1[y * width + x] = 0x0202;
        map1[1 * width + 3] = 0x0303;
        map1[2 * width + 1] = 0xB002;
        map1[2 * width + 2] = 0x8000;
        return Mif(width, height, (192, 192), new SyntheticMifLevel(
            "TEST.INF", new ushort[width * height], map1, new ushort[width * height],
            Lock: [1, 2, 5], Targ: [4, 3], Trig: [2, 1, 3, 0xFF]));
    }

    public static string SampleArenaDirectory(string root)
    {
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), Bsa(("TEST.MIF", SampleMif()), ("TEST.INF", ScrambleInf(SampleInf))));
        return root;
    }

    public static byte[] ScrambleInf(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text.Replace("\r", ""));
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] ^= (byte)i;
        return bytes;
    }

    public static byte[] RawRmd(ushort[] words)
    {
        var bytes = new byte[words.Length * 2];
        Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>Each run of equal words becomes one repeat record (negative count, word).</summary>
    public static byte[] RleRmd(ushort[] words)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)words.Length);
        for (var i = 0; i < words.Length;)
        {
            var run = 1;
            while (i + run < words.Length && words[i + run] == words[i] && run < short.MaxValue)
                run++;
            writer.Write((short)-run);
            writer.Write(words[i]);
            i += run;
        }
        writer.Flush();
        return stream.ToArray();
    }

    private static void WriteTag(Stream stream, string tag, byte[] payload)
    {
        stream.Write(Encoding.ASCII.GetBytes(tag));
        stream.Write(BitConverter.GetBytes((ushort)payload.Length));
        stream.Write(payload);
    }

    private static void WriteLayer(Stream stream, string tag, ushort[] words)
    {
        var raw = new byte[words.Length * 2];
        Buffer.BlockCopy(words, 0, raw, 0, raw.Length);
        var compressed = Type08(raw);
        stream.Write(Encoding.ASCII.GetBytes(tag));
        stream.Write(BitConverter.GetBytes((ushort)(compressed.Length + 2)));
        stream.Write(BitConverter.GetBytes((ushort)raw.Length));
        stream.Write(compressed);
    }

    public static byte[] Type08(byte[] data) => Type08Stream(data.Select(value => ((int)value, "")).ToArray());

    /// <summary>
    /// Encodes symbols over the same adaptive tree as the reader: each symbol's code is the path from
    /// the root to its leaf, emitted MSB-first, after which the tree is updated the same way.
    /// Symbols 0-255 are literals, 256-313 matches of length symbol - 253; RawBits ("0"/"1", e.g. the
    /// 9 bits "000000000" for match distance 0) are written as they are after the symbol.
    /// </summary>
    public static byte[] Type08Stream(params (int Symbol, string RawBits)[] tokens)
    {
        const int symbols = 314, nodes = symbols * 2 - 1, leafBase = nodes, root = nodes - 1;
        var frequency = new int[nodes];
        var firstChild = new int[nodes];
        var parent = new int[nodes + symbols];
        for (var s = 0; s < symbols; s++)
        {
            frequency[s] = 1;
            firstChild[s] = leafBase + s;
            parent[leafBase + s] = s;
        }
        for (int node = symbols, child = 0; node < nodes; node++, child += 2)
        {
            frequency[node] = frequency[child] + frequency[child + 1];
            firstChild[node] = child;
            parent[child] = parent[child + 1] = node;
        }
        parent[root] = 0;

        var bits = new List<int>();
        var path = new Stack<int>();
        foreach (var (value, rawBits) in tokens)
        {
            for (var slot = parent[leafBase + value]; slot != root; slot = parent[slot])
                path.Push(slot - firstChild[parent[slot]]);
            while (path.Count > 0)
                bits.Add(path.Pop());
            bits.AddRange(rawBits.Select(bit => bit - '0'));

            if (frequency[root] >= 0x8000)
            {
                // At the frequency limit the leaves keep half their counts and the tree is rebuilt.
                var leaf = 0;
                for (var node = 0; node < nodes; node++)
                    if (firstChild[node] >= nodes)
                        (frequency[leaf], firstChild[leaf++]) = ((frequency[node] + 1) / 2, firstChild[node]);
                for (int node = symbols, child = 0; node < nodes; node++, child += 2)
                {
                    var sum = frequency[child] + frequency[child + 1];
                    var at = node;
                    while (at > 0 && frequency[at - 1] > sum)
                        at--;
                    Array.Copy(frequency, at, frequency, at + 1, node - at);
                    Array.Copy(firstChild, at, firstChild, at + 1, node - at);
                    (frequency[at], firstChild[at]) = (sum, child);
                }
                for (var node = 0; node < nodes; node++)
                {
                    parent[firstChild[node]] = node;
                    if (firstChild[node] < nodes) parent[firstChild[node] + 1] = node;
                }
            }

            var current = parent[leafBase + value];
            do
            {
                var updated = ++frequency[current];
                var target = current;
                while (target + 1 < nodes && frequency[target + 1] < updated)
                    target++;
                if (target != current)
                {
                    frequency[current] = frequency[target];
                    frequency[target] = updated;
                    var first = firstChild[current];
                    var second = firstChild[target];
                    firstChild[current] = second;
                    firstChild[target] = first;
                    parent[second] = current;
                    if (second < nodes) parent[second + 1] = current;
                    parent[first] = target;
                    if (first < nodes) parent[first + 1] = target;
                    current = target;
                }
                current = parent[current];
            }
            while (current != 0);
        }

        var output = new byte[(bits.Count + 7) / 8];
        for (var i = 0; i < bits.Count; i++)
            output[i >> 3] |= (byte)(bits[i] << (7 - (i & 7)));
        return output;
    }
}
