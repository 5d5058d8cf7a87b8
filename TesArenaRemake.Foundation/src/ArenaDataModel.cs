/*
 * Reads Arena game data from a game directory. Little-endian readers and SHA-256 hex helpers
 * support BsaArchive, which loads all of GLOBAL.BSA into memory, parses its trailing entry table
 * and serves uncompressed entries by case-insensitive name. ArenaFileProvider opens the directory,
 * loads that archive when it is present, and resolves each request to a loose file first and the
 * archive second. Each result is an ArenaFileBlob or FileMetadata record that says where the data
 * came from. Type08Decompressor is a self-contained LZ-style decoder whose literal and length
 * symbols come from an adaptive Huffman tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TesArenaRemake.Foundation;

public sealed record FlatReferenceMetadata(
    int FlatIndex,
    FlatEntryMetadata Entry,
    string Note);

public sealed record LayerCellReferenceMetadata(
    int LevelIndex,
    string LayerTag,
    int X,
    int Y,
    LayerReferenceMetadata Reference);

/// <summary>
/// Bytes are little-endian, lowest address least significant, so bytes 34 12 give U16 = 0x1234; an
/// offset past the end throws from the span indexer.
/// </summary>
internal static class Endian
{
    public static ushort U16(ReadOnlySpan<byte> bytes, int offset)
    {
        return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
    }

    public static uint U32(ReadOnlySpan<byte> bytes, int offset)
    {
        return (uint)(bytes[offset]
            | (bytes[offset + 1] << 8)
            | (bytes[offset + 2] << 16)
            | (bytes[offset + 3] << 24));
    }
}

internal static class Hashing
{
    /// <summary>
    /// Copies the span to an array because ComputeHash takes an array; the result is uppercase hex.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
    {
        var owned = bytes.ToArray();
        using var sha = SHA256.Create();
        return ToHexString(sha.ComputeHash(owned));
    }

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it whole.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return ToHexString(sha.ComputeHash(stream));
    }

    public static string Sha256FileLower(string path)
    {
        return Sha256File(path).ToLowerInvariant();
    }

    /// <summary>
    /// Writes two characters per byte, high nibble first, so byte 0x3C becomes "3C".
    /// </summary>
    private static string ToHexString(byte[] bytes)
    {
        var chars = new char[bytes.Length * 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            var value = bytes[i];
            chars[i * 2] = GetHexChar(value >> 4);
            chars[i * 2 + 1] = GetHexChar(value & 0xF);
        }
        return new string(chars);
    }

    private static char GetHexChar(int value)
    {
        // Maps 0–9 to '0'–'9' and 10–15 to 'A'–'F'.
        return (char)(value < 10 ? '0' + value : 'A' + (value - 10));
    }
}

internal static class Type08Decompressor
{
    /// <summary>
    /// WindowMask wraps every window index, negative ones included, into 0..4095.
    /// </summary>
    private const int WindowSize = 0x1000;
    private const int WindowMask = WindowSize - 1;
    /// <summary>
    /// Symbols 0..255 are literal bytes and 256..313 are match lengths.
    /// </summary>
    private const int SymbolCount = 314;

    /// <summary>
    /// Produces exactly outputLength bytes. A symbol below 256 is a literal written to both output
    /// and window. Any other symbol is a match of length symbol - 0xFD, so 256 gives 3 and 313
    /// gives 60, followed by a distance from ReadDistance. Leftover input is ignored, and a short
    /// input keeps supplying zero bits.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> source, int outputLength)
    {
        if (outputLength < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outputLength));
        }

        var output = new byte[outputLength];
        var window = new byte[WindowSize];
        // Matches that reach back before the first written byte copy this fill value.
        Array.Fill(window, (byte)0x20);

        var bits = new MsbBitReader(source);
        var symbols = new AdaptiveSymbolTree();
        var outputCursor = 0;
        var windowCursor = 0;

        while (outputCursor < output.Length)
        {
            var symbol = symbols.ReadAndUpdate(ref bits);
            if (symbol < 0x100)
            {
                var value = (byte)symbol;
                output[outputCursor++] = value;
                window[windowCursor++ & WindowMask] = value;
                continue;
            }

            var length = symbol - 0xFD;
            // An overlong match is rejected instead of truncated; literals need no check because
            // the loop condition already guards them.
            if (outputCursor > output.Length - length)
            {
                throw new InvalidDataException("Type08 decode would exceed expected output length.");
            }

            var distance = ReadDistance(ref bits);
            // Distance 0 means the byte written just before, hence the extra -1. Early negative
            // cursors wrap into the prefilled window. Copying one byte at a time lets a match
            // overlap its own output and repeat a short run.
            var copyCursor = windowCursor - distance - 1;
            for (var i = 0; i < length; i++)
            {
                var value = window[copyCursor++ & WindowMask];
                output[outputCursor++] = value;
                window[windowCursor++ & WindowMask] = value;
            }
        }

        return output;
    }

    /// <summary>
    /// Builds a distance of 0..4095. The 8-bit prefix picks the high 6 bits through ranges with
    /// finer steps, and 1 to 6 extra bits complete the low 6 bits. Example: prefix 0x25 lies in
    /// 0x20..0x4F, so high = 1 + (0x05 &gt;&gt; 4) = 1 and 2 bits b are read. Then (0x25 &lt;&lt; 2
    /// | b) &amp; 0x3F = 0x14 | b, and the result is 64 + 20 + b.
    /// </summary>
    private static int ReadDistance(ref MsbBitReader bits)
    {
        var prefix = bits.ReadBits(8);
        int high;
        int extraBits;

        if (prefix < 0x20)
        {
            high = 0;
            extraBits = 3;
        }
        else if (prefix < 0x50)
        {
            high = 1 + ((prefix - 0x20) >> 4);
            extraBits = 4;
        }
        else if (prefix < 0x90)
        {
            high = 4 + ((prefix - 0x50) >> 3);
            extraBits = 5;
        }
        else if (prefix < 0xC0)
        {
            high = 12 + ((prefix - 0x90) >> 2);
            extraBits = 6;
        }
        else if (prefix < 0xF0)
        {
            high = 24 + ((prefix - 0xC0) >> 1);
            extraBits = 7;
        }
        else
        {
            // Prefixes 0xF0..0xFF map one to one onto high values 48..63.
            high = 48 + (prefix - 0xF0);
            extraBits = 8;
        }

        var distance = prefix;
        var extraCount = extraBits - 2;
        if (extraCount > 0)
        {
            distance = (distance << extraCount) | bits.ReadBits(extraCount);
        }

        return (high << 6) | (distance & 0x3F);
    }

    /// <summary>
    /// Slots 0..626 hold nodes in non-decreasing frequency order, with the root in the last slot.
    /// An internal node's firstChild is its left child's slot, and the right child is the next
    /// slot. A leaf's firstChild is LeafBase + symbol. parent maps child slots to their owner, and
    /// at LeafBase + symbol it records where that symbol's leaf sits.
    /// </summary>
    private sealed class AdaptiveSymbolTree
    {
        private const int NodeCount = SymbolCount * 2 - 1;
        private const int LeafBase = NodeCount;
        private const int Root = NodeCount - 1;
        private const int MaxFrequency = 0x8000;

        private readonly int[] frequency = new int[NodeCount];
        private readonly int[] firstChild = new int[NodeCount];
        private readonly int[] parent = new int[NodeCount + SymbolCount];

        /// <summary>
        /// Every symbol starts at count 1 in slots 0..313. Slot pairs (0,1), (2,3) and so on become
        /// internal nodes 314..626, which keeps the order sorted. Root's parent is 0, which Promote
        /// treats as its stop value.
        /// </summary>
        public AdaptiveSymbolTree()
        {
            for (var symbol = 0; symbol < SymbolCount; symbol++)
            {
                frequency[symbol] = 1;
                firstChild[symbol] = LeafBase + symbol;
                parent[LeafBase + symbol] = symbol;
            }

            var child = 0;
            for (var node = SymbolCount; node < NodeCount; node++)
            {
                frequency[node] = frequency[child] + frequency[child + 1];
                firstChild[node] = child;
                parent[child] = node;
                parent[child + 1] = node;
                child += 2;
            }
            parent[Root] = 0;
        }

        /// <summary>
        /// Each bit picks the left (0) or right (1) child until a leaf code of NodeCount or more
        /// appears. The symbol is counted before it is returned, so the next read uses the updated
        /// tree.
        /// </summary>
        public int ReadAndUpdate(ref MsbBitReader bits)
        {
            var node = firstChild[Root];
            while (node < NodeCount)
            {
                node += bits.ReadBit();
                node = firstChild[node];
            }

            var symbol = node - NodeCount;
            Promote(symbol);
            return symbol;
        }

        /// <summary>
        /// Increments the leaf and then each ancestor. Each node first slides past every following
        /// slot with a smaller count and swaps subtrees with the last such slot, which keeps the
        /// order sorted. Example: counts 1,1,2 with the first incremented to 2. The scan moves to
        /// slot 1 (1 &lt; 2) and stops at slot 2 (2 is not below 2), giving 1,2,2.
        /// </summary>
        private void Promote(int symbol)
        {
            // Rescaling runs before the increment, so the leaf is then located through the
            // relinked parent table.
            if (frequency[Root] >= MaxFrequency)
            {
                Rebuild();
            }

            var node = parent[LeafBase + symbol];
            do
            {
                var updatedFrequency = frequency[node] + 1;
                frequency[node] = updatedFrequency;

                var moveTarget = node;
                while (moveTarget + 1 < NodeCount && frequency[moveTarget + 1] < updatedFrequency)
                {
                    moveTarget++;
                }

                if (moveTarget != node)
                {
                    frequency[node] = frequency[moveTarget];
                    frequency[moveTarget] = updatedFrequency;
                    ExchangeBranches(node, moveTarget);
                    node = moveTarget;
                }

                // The climb continues from the node's new slot and ends at the root's stored
                // parent, 0.
                node = parent[node];
            }
            while (node != 0);
        }

        /// <summary>
        /// Gathers the leaves into the low slots with halved counts (rounded up), then rebuilds the
        /// internal nodes in frequency order and relinks every parent.
        /// </summary>
        private void Rebuild()
        {
            // Leaves are found by a firstChild of NodeCount or more. With (f + 1) / 2, a count of
            // 1 stays 1 and 5 becomes 3, so no count reaches 0.
            var leafCursor = 0;
            for (var node = 0; node < NodeCount; node++)
            {
                if (firstChild[node] >= NodeCount)
                {
                    frequency[leafCursor] = (frequency[node] + 1) / 2;
                    firstChild[leafCursor] = firstChild[node];
                    leafCursor++;
                }
            }

            var child = 0;
            // Each internal node sums the next pair of slots and is inserted after any equal or
            // smaller counts, shifting larger slots right so the order stays sorted.
            for (var node = SymbolCount; node < NodeCount; node++)
            {
                var sum = frequency[child] + frequency[child + 1];
                var insertAt = node;
                while (insertAt > 0 && frequency[insertAt - 1] > sum)
                {
                    insertAt--;
                }

                Array.Copy(frequency, insertAt, frequency, insertAt + 1, node - insertAt);
                Array.Copy(firstChild, insertAt, firstChild, insertAt + 1, node - insertAt);
                frequency[insertAt] = sum;
                firstChild[insertAt] = child;
                child += 2;
            }

            // Parents are relinked only at the end because the insertions shifted slots that older
            // parent entries pointed at.
            for (var node = 0; node < NodeCount; node++)
            {
                AssignParent(firstChild[node], node);
            }
        }

        /// <summary>
        /// Swaps the subtrees under two slots; the caller swaps the frequencies.
        /// </summary>
        private void ExchangeBranches(int first, int second)
        {
            var firstEdge = firstChild[first];
            var secondEdge = firstChild[second];
            firstChild[first] = secondEdge;
            firstChild[second] = firstEdge;
            AssignParent(secondEdge, first);
            AssignParent(firstEdge, second);
        }

        /// <summary>
        /// An internal edge gives both children, edge and edge + 1, the same owner. A leaf edge is
        /// LeafBase + symbol, so it records the leaf's new slot.
        /// </summary>
        private void AssignParent(int edge, int owner)
        {
            parent[edge] = owner;
            if (edge < NodeCount)
            {
                parent[edge + 1] = owner;
            }
        }
    }

    /// <summary>
    /// Reads the most significant bit of each byte first. Past the end it returns 0 and keeps
    /// advancing instead of throwing.
    /// </summary>
    private ref struct MsbBitReader
    {
        private readonly ReadOnlySpan<byte> source;
        private int bitCursor;

        public MsbBitReader(ReadOnlySpan<byte> source)
        {
            this.source = source;
            bitCursor = 0;
        }

        public int ReadBit()
        {
            if ((uint)bitCursor >= (uint)(source.Length * 8))
            {
                bitCursor++;
                return 0;
            }

            var value = (source[bitCursor >> 3] >> (7 - (bitCursor & 7))) & 1;
            bitCursor++;
            return value;
        }

        /// <summary>
        /// The first bit read ends up most significant, so bits 1, 0, 1 with count 3 give 5.
        /// </summary>
        public int ReadBits(int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                value = (value << 1) | ReadBit();
            }
            return value;
        }
    }
}

/// <summary>
/// Load parses a 2-byte entry count, then payloads packed back to back from offset 2. A trailing
/// table follows with one 18-byte row per entry: a 12-byte zero-terminated name, a 2-byte
/// compressed flag and a 4-byte length.
/// </summary>
public sealed class BsaArchive
{
    private readonly byte[] bytes;
    private readonly Dictionary<string, BsaEntry> entries;

    private BsaArchive(
        string path,
        byte[] bytes,
        Dictionary<string, BsaEntry> entries,
        long footerStart,
        long parsedPayloadEnd)
    {
        Path = path;
        this.bytes = bytes;
        this.entries = entries;
        FooterStart = footerStart;
        ParsedPayloadEnd = parsedPayloadEnd;
    }

    public string Path { get; }
    public int EntryCount => entries.Count;
    /// <summary>
    /// Counts names ending in .INF regardless of case, recomputed on each call.
    /// </summary>
    public int InfEntryCount => entries.Keys.Count(name => name.EndsWith(".INF", StringComparison.OrdinalIgnoreCase));
    public long FooterStart { get; }
    public long ParsedPayloadEnd { get; }

    /// <summary>
    /// Offsets are running totals of earlier lengths, starting at 2. Example: 3 entries in a
    /// 1000-byte file put the table at 1000 - 54 = 946. Lengths 100, 200 and 300 then give offsets
    /// 2, 102 and 302, and ParsedPayloadEnd is 602.
    /// </summary>
    public static BsaArchive Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 2)
        {
            throw new InvalidDataException("GLOBAL.BSA is too short.");
        }

        var fileCount = Endian.U16(bytes, 0);
        var footerStart = bytes.Length - (fileCount * 18L);
        // A count too large for the file puts footerStart inside the 2-byte header, so the file is
        // rejected before any row is read.
        if (footerStart < 2)
        {
            throw new InvalidDataException("GLOBAL.BSA footer is outside file bounds.");
        }

        var entries = new Dictionary<string, BsaEntry>(StringComparer.OrdinalIgnoreCase);
        long cursor = 2;
        for (var i = 0; i < fileCount; i++)
        {
            var rowOffset = checked((int)footerStart + (i * 18));
            var name = ReadDosName(bytes.AsSpan(rowOffset, 12));
            var compressed = Endian.U16(bytes, rowOffset + 12) != 0;
            // The checked cast throws OverflowException for a length above int.MaxValue rather
            // than wrapping.
            var length = checked((int)Endian.U32(bytes, rowOffset + 14));
            // A later row with the same name, compared case-insensitively, replaces the earlier
            // one, while cursor still advances past both payloads.
            entries[name] = new BsaEntry(name, i, cursor, length, compressed);
            cursor += length;
        }

        return new BsaArchive(path, bytes, entries, footerStart, cursor);
    }

    /// <summary>
    /// Sorts by table index; names lost to duplicates leave gaps in the indices.
    /// </summary>
    public IReadOnlyList<ArenaBsaEntryMetadata> EnumerateEntries()
    {
        return entries.Values
            .OrderBy(entry => entry.Index)
            .Select(entry => new ArenaBsaEntryMetadata(
                entry.Name,
                entry.Index,
                entry.Offset,
                entry.Length,
                entry.Compressed))
            .ToArray();
    }

    /// <summary>
    /// Accepts either slash style, matching the forward slashes ReadDosName stores. An unknown name
    /// returns false, while a known compressed entry throws. The payload is copied into a new
    /// array.
    /// </summary>
    public bool TryRead(string relativePath, out ArenaFileBlob? blob)
    {
        var normalized = relativePath.Replace('\\', '/').Replace(System.IO.Path.DirectorySeparatorChar, '/');
        if (!entries.TryGetValue(normalized, out var entry))
        {
            blob = null;
            return false;
        }

        if (entry.Compressed)
        {
            throw new NotSupportedException("Compressed BSA entries are not supported yet: " + entry.Name);
        }

        var data = new byte[entry.Length];
        // Table values are not range-checked here, so an entry running past the buffer makes
        // BlockCopy throw.
        Buffer.BlockCopy(bytes, checked((int)entry.Offset), data, 0, entry.Length);
        blob = new ArenaFileBlob(entry.Name, "GLOBAL.BSA", data, entry.Offset, entry.Compressed, entry.Index);
        return true;
    }

    /// <summary>
    /// Reads no payload and does not reject compressed entries; the hash is left null.
    /// </summary>
    public bool TryGetFileMetadata(string relativePath, out FileMetadata metadata)
    {
        var normalized = relativePath.Replace('\\', '/').Replace(System.IO.Path.DirectorySeparatorChar, '/');
        if (!entries.TryGetValue(normalized, out var entry))
        {
            metadata = FileMetadata.Missing(relativePath);
            return false;
        }

        metadata = new FileMetadata(entry.Name, "GLOBAL.BSA", true, entry.Length, null, entry.Offset, entry.Compressed);
        return true;
    }

    /// <summary>
    /// Hashes the in-memory bytes and reports whether the summed payload lengths end exactly where
    /// the table begins.
    /// </summary>
    public BsaMetadata ToMetadata()
    {
        var file = new FileInfo(Path);
        return new BsaMetadata(
            file.Name,
            file.Length,
            Hashing.Sha256Hex(bytes),
            EntryCount,
            InfEntryCount,
            FooterStart,
            ParsedPayloadEnd,
            FooterStart == ParsedPayloadEnd);
    }

    /// <summary>
    /// Stops at the first zero byte or after 12 bytes, then decodes ASCII with backslashes turned
    /// into '/'.
    /// </summary>
    private static string ReadDosName(ReadOnlySpan<byte> bytes)
    {
        var end = 0;
        while (end < bytes.Length && bytes[end] != 0)
        {
            end++;
        }
        return Encoding.ASCII.GetString(bytes[..end]).Replace('\\', '/');
    }

    private sealed record BsaEntry(string Name, int Index, long Offset, int Length, bool Compressed);
}

/// <summary>
/// Loose files take precedence over GLOBAL.BSA entries of the same name.
/// </summary>
public sealed class ArenaFileProvider
{
    private readonly string arenaDirectory;

    private ArenaFileProvider(string arenaDirectory, BsaArchive? globalBsa)
    {
        this.arenaDirectory = arenaDirectory;
        GlobalBsa = globalBsa;
    }

    public BsaArchive? GlobalBsa { get; }

    /// <summary>
    /// Loads GLOBAL.BSA eagerly, so a malformed archive makes Open throw. If the archive is absent,
    /// GlobalBsa stays null and only loose files resolve.
    /// </summary>
    public static ArenaFileProvider Open(string arenaDirectory)
    {
        var full = Path.GetFullPath(arenaDirectory);
        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException(full);
        }

        var globalPath = Path.Combine(full, "GLOBAL.BSA");
        var archive = File.Exists(globalPath) ? BsaArchive.Load(globalPath) : null;
        return new ArenaFileProvider(full, archive);
    }

    public ArenaFileBlob ReadAllBytes(string relativePath)
    {
        if (TryReadAllBytes(relativePath, out var blob))
        {
            return blob!;
        }

        throw new FileNotFoundException("Arena file not found in loose files or GLOBAL.BSA.", relativePath);
    }

    /// <summary>
    /// A loose blob has no offset, compression flag or index. Path.Combine needs platform
    /// separators, and BsaArchive.TryRead turns them back into '/'.
    /// </summary>
    public bool TryReadAllBytes(string relativePath, out ArenaFileBlob? blob)
    {
        var normalized = Normalize(relativePath);
        var loosePath = Path.Combine(arenaDirectory, normalized);
        if (File.Exists(loosePath))
        {
            blob = new ArenaFileBlob(normalized, "loose", File.ReadAllBytes(loosePath), null, null, null);
            return true;
        }

        if (GlobalBsa is not null && GlobalBsa.TryRead(normalized, out blob))
        {
            return true;
        }

        blob = null;
        return false;
    }

    /// <summary>
    /// Follows TryReadAllBytes' order without reading content; a miss yields FileMetadata.Missing
    /// for the normalized path.
    /// </summary>
    public bool TryGetFileMetadata(string relativePath, out FileMetadata metadata)
    {
        var normalized = Normalize(relativePath);
        var loosePath = Path.Combine(arenaDirectory, normalized);
        if (File.Exists(loosePath))
        {
            var file = new FileInfo(loosePath);
            metadata = new FileMetadata(normalized, "loose", true, file.Length, null, null, null);
            return true;
        }

        if (GlobalBsa is not null && GlobalBsa.TryGetFileMetadata(normalized, out metadata))
        {
            return true;
        }

        metadata = FileMetadata.Missing(normalized);
        return false;
    }

    /// <summary>
    /// Only slash styles are converted; no other cleanup of the path is done.
    /// </summary>
    private static string Normalize(string path)
    {
        return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
    }
}
